namespace QualtricsListener.Models.v1
{
    /// <summary>
    /// Result of checking the installed database objects on one platform; elements stays null
    /// when the connection itself fails.
    /// </summary>
    public class QualtricsDatabaseValidationModel
    {
        public string databasePlatform { get; set; } = string.Empty;
        public string server { get; set; } = string.Empty;
        public string database { get; set; } = string.Empty;
        public string comment { get; set; } = string.Empty;
        public bool isValid { get; set; }
        public DatabaseElement[]? elements { get; set; }
    }
}
