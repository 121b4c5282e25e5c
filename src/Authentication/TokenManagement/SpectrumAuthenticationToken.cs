using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;


namespace ProxyService.Authentication.TokenManagement
{
    /// <summary>
    /// Models the spectrum authentication token which is returned from the authentication service.
    /// </summary>
    [DataContract]
    public class SpectrumAuthenticationToken
    {
        /// <summary>
        /// AccessToken used by the Spectrum application cookie.
        /// </summary>
        public string AccessToken
        {
            get { return access_token; }
            set { access_token = value; }
        }

        /// <summary>
        /// Session used by the Spectrum application cookie.
        /// </summary>
        public string Session
        {
            get { return session; }
            set { session = value; }
        }
        
        /// <summary>
        /// Username used by the Spectrum application cookie
        /// </summary>
        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        /// <summary>
        /// The service's JSON keys are the private field names, access_token, session and username,
        /// so renaming a field changes the key it reads.
        /// </summary>
        public static SpectrumAuthenticationToken DeserialiseSpectrumAuthenticationToken(Stream stream)
        {
            // The serialiser doesn't run field initialisers, so a key missing from the JSON leaves
            // its property null, not empty.
            return new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(SpectrumAuthenticationToken)).ReadObject(stream) as SpectrumAuthenticationToken;
        }
        
        [DataMember]
        private string access_token = string.Empty;
        
        [DataMember]
        private string session = string.Empty;
        
        [DataMember]
        private string username = string.Empty;
    }
}
