/*
 * Holds one user's identity, access indicators and organization details as plain settable
 * properties, with no logic or validation of its own.
 */
namespace QualtricsListener.Models
{
    /// <summary>
    /// Data model class for one row of the user profile query in AppUserSvc.GetUserInfo.
    /// </summary>
    public class AppUserModel
    {
        public int UserID { get; set; }
        public string? UserName { get; set; }
        public string? LastName { get; set; }
        public string? FirstName { get; set; }
        public string? DisplayName { get; set; }
        public string? Email { get; set; }
        /// <summary>
        /// These indicators are ints rather than bools, and any left unset stay 0; nothing here
        /// limits them to particular values.
        /// </summary>
        public int SuperUserInd { get; set; }
        public int AdminInd { get; set; }
        public int ReadWriteInd { get; set; }
        public int ReadOnlyInd { get; set; }
        public string? RoleName { get; set; }
        public int OrganizationID { get; set; }
        public string? OrganizationName { get; set; }
        public string? UserRole { get; set; }
    }
}
