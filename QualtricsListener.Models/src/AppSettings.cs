namespace QualtricsListener.Models
{
    /// <summary>
    /// Represents the application settings for the appsettings.json file under AppSettings section
    /// </summary>
    public class AppSettings
    {   
        
        public string AccountClaimName { get; set; } = string.Empty;

        /// <summary>
        /// When true the raw response JSON is requested in addition to the parsed fields.
        /// </summary>
        public bool GetResponseJSON { get; set; }

        public string ApplicationName { get; set; } = string.Empty;

        /// <summary>
        /// Reflects which platform value for Repository Pattern (Oracle or SQLServer)
        /// </summary>
        public string DatabasePlatform { get; set; } = string.Empty;

        /// <summary>
        /// Key used for 2-way encryption of data like user and database passwords
        /// </summary>
        public string CryptoKey { get; set; } = string.Empty;
        /// <summary>
        /// Every string setting defaults to empty rather than null, so a missing key in the
        /// configuration section yields an empty string instead of a null reference.
        /// </summary>
        public string OAuthCid { get; set; } = string.Empty;
        public string QualtricsBaseURI { get; set; } = string.Empty;
        public string QualtricsApiKey { get; set; } = string.Empty;
        public string LicenseKey { get; set; } = string.Empty;
        public string LogDirectory { get; set; } = string.Empty;
    }

}
