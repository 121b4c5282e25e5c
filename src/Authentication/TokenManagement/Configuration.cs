/*
 * Reads the token URL and the anonymous username and password from an app-settings collection. It
 * throws SettingsPropertyNotFoundException on the first read of any key that is missing or blank.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace ProxyService.Authentication.TokenManagement
{
    public sealed class Configuration
    {
        NameValueCollection _appSettings;

        public Configuration(NameValueCollection appSettings)
        {
            // The collection is not checked here, so a null one fails with NullReferenceException
            // on the first property read.
            this._appSettings = appSettings;
        }

        public string TokenServerURL
        {
            get { return this.getProperty("token_url", false); }
        }
        public string Username
        {
            get { return this.getProperty("anonymous_username", false); }
        }
        public string Password
        {
            get { return this.getProperty("anonymous_password", false); }
        }

        /// <summary>
        /// Same lookup rule as the OAuth Configuration: whitespace counts as missing for a required
        /// key.
        /// </summary>
        private string getProperty(string name, bool isOptional)
        {
            var property = _appSettings.Get(name);

            //Throw error if the required property. 
            if (!isOptional && string.IsNullOrWhiteSpace(property))
            {
                throw new SettingsPropertyNotFoundException("Property '" + name + "' not found");
            }
            return property;
        }
    }
}
