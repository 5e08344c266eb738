namespace QualtricsListener.Models
{
    /// <summary>
    /// Data Model class for database audit table auth.app_log
    /// </summary>
    public class AuditLoginModel
    {
        public string? AppName { get; set; }
        public string? UserName { get; set; }
        public string? IP { get; set; }
        /// <summary>
        /// Stored as an int flag rather than a bool, so the audit row carries whatever numeric
        /// success code the caller assigns.
        /// </summary>
        public int SuccessInd { get; set; }
        public string? FailReason { get; set; }
        public string? Comments { get; set; }
        public string? SessionID { get; set; }
    }
}
