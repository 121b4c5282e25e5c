/*
 * Read-only description of a validated token: scope, type, expiry and client id. It also holds a
 * nested AccessToken with the user's identity: subject, names, e-mail, roles and uuid. All values
 * are fixed at construction.
 */
using System;

namespace ProxyService.Authentication.OAuth
{
    [Serializable]
    public class AccessTokenValidation
    {
        private readonly string _scope;
        /// <summary>
        /// Expiry is kept as the raw string, as in the grant token.
        /// </summary>
        private readonly string _expire;
        private readonly string _clientID;
        private readonly string _type; 
        /// <summary>
        /// Holds the user identity and may be null, since the constructor does not check it.
        /// </summary>
        private readonly AccessToken _accessToken;

        /// <summary>
        /// Initialize access token from json.
        /// </summary>
        /// <param name="scope"></param>
        /// <param name="expires"></param>
        /// <param name="clientId"></param>
        /// <param name="accessToken"></param>
        public AccessTokenValidation(string scope, string expires, string clientId, string type, AccessToken accessToken)
        {
            _scope = scope;
            _expire = expires;
            _clientID = clientId;
            _type = type;
            _accessToken = accessToken;
        }

        public string Scope
        {
            get { return _scope; }
        }

        public string TokenType
        {
            get { return _type; }
        }

        public string ExpiresIn
        {
            get { return _expire; }
        }

        public string ClientId
        {
            get { return _clientID; }
        }

        public AccessToken Access_Token
        {
            get { return _accessToken; }
        }

        /// <summary>
        /// Identity claims of the user behind the token. It is unrelated to the grant token class
        /// of the same name, so code outside this class must qualify it as
        /// AccessTokenValidation.AccessToken.
        /// </summary>
        [Serializable]
        public class AccessToken
        {
            /// <summary>
            /// RoleList returns this same array instance rather than a copy.
            /// </summary>
            private readonly string[] _roleList;
            private readonly string _subject;
            private readonly string _surname;
            private readonly string _emailAddress;
            private readonly string _givenName;
            private readonly string _displayName;
            private readonly string _userUuid;

            public AccessToken(string[] roleList, string subject, string surname, string emailAddress, string givenName, string displayName, string userUuid)
            {
                _roleList = roleList;
                _subject = subject;
                _surname = surname;
                _emailAddress = emailAddress;
                _givenName = givenName;
                _displayName = displayName;
                _userUuid = userUuid;
            }

            public string[] RoleList
            {
                get { return _roleList; }
            }

            public string Subject
            {
                get { return _subject; }
            }

            public string Surname
            {
                get { return _surname; }
            }

            public string EmailAddress
            {
                get { return _emailAddress; }
            }

            public string GivenName
            {
                get { return _givenName; }
            }

            public string DisplayName
            {
                get { return _displayName; }
            }
            public string UserUuid
            {
                get { return _userUuid; }
            }
        }
    }
}
