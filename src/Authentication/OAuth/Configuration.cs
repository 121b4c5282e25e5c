/*
 * Typed, validating view over an app-settings collection for the OAuth flow. Every property reads
 * its key afresh through getProperty, which throws SettingsPropertyNotFoundException for a missing
 * or blank required key and returns null for an absent optional key. Only the login and logout
 * paths have defaults. The constructor checks only the collection and authorization_url, so other
 * required keys fail later, on their first read.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;

namespace ProxyService.Authentication.OAuth
{
    /// <summary>
    /// Cache the configuration settings in web.config.
    /// </summary>
    public sealed class Configuration
    {
        NameValueCollection AppSettings;

        public Configuration(NameValueCollection AppSettings) 
        {
            //Intialize the app setting.
            this.AppSettings = AppSettings;

            //If one of the required setting is null. Throw exception.
            if (AppSettings == null)
            {
                throw new ArgumentNullException("Appsettings cannot be null");
            }            
            // Reading authorization_url here makes a missing or blank value fail at construction
            // rather than at the first login redirect.
            if (AuthorizationServerURL == null)
            {
                throw new SettingsPropertyNotFoundException("Property 'authorization_url' or 'authorization_url_redirect' not found.");
            }
        }

        public string AuthorizationServerURL
        {
            get { return this.getProperty("authorization_url", false); }
        }

        public string AuthorizationRedirectURL
        {
            get { return this.getProperty("authorization_url_redirect", true); }
        }

        public string TokenServerURL
        {
            get { return this.getProperty("token_url", false); }
        }

        public string LoginPath
        {
            get
            {
                // An absent login_path falls back to "/login"; a value that is present but blank
                // is returned as it is.
                var path = this.getProperty("login_path", true);
                if (path == null)
                {
                    path = "/login"; //Default Value
                }
                return path;
            }
        }

        public string LogoutPath
        {
            get
            {
                var path = this.getProperty("logout_path", true);
                if (path == null)
                {
                    path = "/logout"; //Default Value
                }
                return path;
            }
        }
        public string LoginSuccessURL
        {
            get { return this.getProperty("login_success_url", true); }
        }

        public string LoginFailureURL
        {
            get { return this.getProperty("login_failure_url", true); }
        }

        public string LogoutSuccessURL
        {
            get { return this.getProperty("logout_success_url", true); }
        }
        /// <summary>
        /// Required, and read by the password grant, so a missing value throws when the anonymous
        /// token is first fetched.
        /// </summary>
        public string PublicUsername
        {
            get { return this.getProperty("anonymous_username", false); }
        }

        public string PublicPassword
        {
            get { return this.getProperty("anonymous_password", false); }
        }

        public string ClientUsername
        {
            get { return this.getProperty("client_username", false); }
        }

        public string ClientPassword
        {
            get { return this.getProperty("client_password", false); }
        }

        private string getProperty(string name, bool isOptional)
        {
            var property = AppSettings.Get(name);

            //Throw error if the required property. 
            if (!isOptional && string.IsNullOrWhiteSpace(property))
            {
                throw new SettingsPropertyNotFoundException("Property '" + name + "' not found");
            }
            return property;
        }
    }
}
