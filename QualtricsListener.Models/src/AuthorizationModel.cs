#nullable disable
namespace QualtricsListener.Models
{
    /// <summary>
    /// Data model class for database auth.authz_user table.
    /// </summary>
    public class AuthorizationModel
    {
        public string AuthUserID { get; set; }
        /// <summary>
        /// AppID together with AuthUserID identifies one authorization row per application.
        /// </summary>
        public int AppID { get; set; }
        public int AppUserID { get; set; }
        /// <summary>
        /// When true the user is recognised but should be refused access regardless of the other
        /// values.
        /// </summary>
        public bool Locked { get; set; }
    }
}
