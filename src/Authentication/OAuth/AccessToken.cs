/*
 * Immutable holders for the two shapes a token endpoint can reply with: a successful grant (token,
 * expiry, refresh token, type) and an error (code plus description). Both are built only through
 * constructors, which is how TokenJSConverter creates them from parsed JSON, and both expose
 * read-only properties.
 */
using System;

namespace ProxyService.Authentication.OAuth
{
        [Serializable]
        public class AccessToken
        {
            readonly string _token;
            /// <summary>
            /// Expiry is kept as the raw string from the response and is not parsed into a number
            /// or a time.
            /// </summary>
            readonly string _expire;
            /// <summary>
            /// May be null, because TokenJSConverter passes null when the response carried no
            /// refresh_token.
            /// </summary>
            readonly string _refresh;
            readonly string _type;

            /// <summary>
            /// Initialize access token from json.
            /// </summary>
            /// <param name="token"></param>
            /// <param name="expires"></param>
            /// <param name="refresh"></param>
            public AccessToken(string token, string expires, string refresh, string type)
            {
                _token = token;
                _expire = expires;
                _refresh = refresh;
                _type = type;
            }

            /// <summary>
            /// The three-argument form leaves the token type empty, and OAuthAuthenticator's
            /// Authenticate then falls back to the "OAuth2" scheme.
            /// </summary>
            public AccessToken(string token, string expires, string refresh)
            {
                _token = token;
                _expire = expires;
                _refresh = refresh;
                _type = string.Empty;
            }

            public string Token
            {
                get { return _token; }
            }

            public string ExpiresIn
            {
                get { return _expire; }
            }

            public string RefreshToken
            {
                get { return _refresh; }
            }

            public string TokenType
            {
                get { return _type; }
            }
        }

        [Serializable]
        public class AccessTokenError
        {
            readonly string _error;
            readonly string _errorDescription;

            /// <summary>
            /// Initialize access token from json.
            /// </summary>
            /// <param name="error"></param>
            /// <param name="errorDescription"></param>
            public AccessTokenError(string error, string errorDescription)
            {
                _error = error;
                _errorDescription = errorDescription;
            }

            public string Error
            {
                get { return _error; }
            }

            public string ErrorDescription
            {
                get { return _errorDescription; }
            }
        }
}
