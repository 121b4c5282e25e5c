/*
 * Lets JavaScriptSerializer build the constructor-only token types from a parsed JSON dictionary.
 * AccessTokenManager registers it and calls Deserialize<AccessToken>, and the serializer then
 * hands the dictionary to Deserialize here for each type listed in SupportedTypes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Web.Script.Serialization;

namespace ProxyService.Authentication.OAuth
{
    /// <summary>
    /// Custom JSON converter to handle token response from authentication server.
    /// </summary>
    public class TokenJSConverter : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                return new ReadOnlyCollection<Type>(new List<Type>(new[]{typeof(AccessToken),
                    typeof(AccessTokenError),
                    typeof(AccessTokenValidation)}));
            }
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            throw new NotImplementedException("No need to serialize");
        }

        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            if (dictionary == null)
                throw new ArgumentNullException("dictionary");

            if (type == typeof(AccessToken) && dictionary.ContainsKey("access_token"))
            {
                // Once access_token is present, expires_in and token_type must be present too,
                // otherwise the indexer throws KeyNotFoundException. refresh_token is optional and
                // becomes null. A numeric expires_in of 3600 is stored as the string "3600".
                return new AccessToken(dictionary["access_token"].ToString(),dictionary["expires_in"].ToString(),dictionary.ContainsKey("refresh_token") ? dictionary["refresh_token"].ToString() : null,dictionary["token_type"].ToString());
            }
            if (type == typeof(AccessTokenError) && dictionary.ContainsKey("error"))
            {
                // error_description is optional and becomes null when absent.
                return new AccessTokenError(dictionary["error"].ToString(), dictionary.ContainsKey("error_description") ? dictionary["error_description"].ToString() : null);
            }
            if (type == typeof(AccessTokenValidation))
            {
                return null;
            }
            return null;
        }
    }
}
