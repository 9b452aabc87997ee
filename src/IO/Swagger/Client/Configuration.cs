using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using RestSharp;
using Newtonsoft.Json;

namespace IO.Swagger.Client {
    /// <summary>
    /// Represents a set of configuration settings
    /// </summary>
    public class Configuration{

        #region Properties

        /// <summary>
        /// Seeded by the constructor with a JSON Content-Type entry, so it is never empty on a new
        /// instance.
        /// </summary>
        private IDictionary<string, string> _defaultHeaderMap = new Dictionary<string, string>();

		/// <summary>
        /// Gets or sets the default header.
        /// </summary>
        public IDictionary<string, string> DefaultHeader
        {
            get { return this._defaultHeaderMap; }
            // Replacing the map drops the Content-Type header added by the constructor unless the
            // new map carries it.
            set { this._defaultHeaderMap = value; }
        }

        /// <summary>
        /// Both maps are keyed by the same identifier; a prefix without a matching key still yields
        /// the prefix followed by a space.
        /// </summary>
        public Dictionary<string, string> ApiKey = new Dictionary<string, string>();
        public Dictionary<string, string> ApiKeyPrefix = new Dictionary<string, string>();
        
        /// <summary>
        /// Gets or sets the HTTP timeout (milliseconds) of ApiClient. Default to 100 seconds.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Gets or sets the HTTP user agent.
        /// </summary>
        public string UserAgent { get; set; }

        /// <summary>
        /// Gets or sets the username (HTTP basic authentication).
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the password (HTTP basic authentication).
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the access token for OAuth2 authentication.
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// Gets or sets the temporary folder path to store the files downloaded from the server.
        /// </summary>
        public string TempFolderPath { get; set; }

        /// <summary>
        /// Gets or sets the base path for API access.
        /// </summary>
        public virtual string BasePath { get; set; }

        /// <summary>
        /// Gets or sets the date time format used when serializing in the ApiClient
        /// By default, it's set to ISO 8601 - "o", for others see:
        /// https://msdn.microsoft.com/en-us/library/system.globalization.datetimeformatinfo.aspx
        /// No validation is done to ensure that the string you're providing is valid
        /// </summary>
        public string DateTimeFormat { get; set; }
        #endregion Properties

		#region Static Members
        /// <summary>
        /// Gets the default Configuration.
        /// </summary>
        /// <value>Default configuration.</value>
        public static Configuration Default = new Configuration();
		#endregion Static Members

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Configuration" /> class.
		/// </summary>
		public Configuration(){
            // 100000 ms is the 100 second default stated on the Timeout property.
            this.Timeout = 100000;
            // Add throws if this constructor ever runs twice against the same map, so the map must
            // stay per-instance.
            this.DefaultHeader.Add("Content-Type", "application/json");
            this.DateTimeFormat = "o"; // ISO_8601
            this.UserAgent = "Swagger-Codegen/1.0.0/csharp";
            this.BasePath = "http://localhost:8786";
		}
		#endregion Constructors

		#region Methods
		/// <summary>
		/// Gets an API key with prefix.
		/// </summary>
		/// <returns>API key with prefix.</returns>
		/// <param name="apiKeyIdentifier">API key identifier (authentication scheme).</param>
        public string GetApiKeyWithPrefix (string apiKeyIdentifier)
        {
            string apiKeyValue;
            // A missing key leaves apiKeyValue null rather than throwing.
            ApiKey.TryGetValue (apiKeyIdentifier, out apiKeyValue);
            string apiKeyPrefix;
            if (ApiKeyPrefix.TryGetValue (apiKeyIdentifier, out apiKeyPrefix))
            {
                // Example: prefix "Bearer" and key "abc" give "Bearer abc".
                return apiKeyPrefix + " " + apiKeyValue; 
            }
            
            // Null when no key is stored for the identifier.
            return apiKeyValue;
        }

        public Boolean DisableXMLValidation = false;
		#endregion Methods
    }
}
