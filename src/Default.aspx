<%@ Page Language="C#" Inherits="ProxyService._Default" %>
