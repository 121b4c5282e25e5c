<%@ Application Language="C#" Inherits="ProxyService.Global" %>
