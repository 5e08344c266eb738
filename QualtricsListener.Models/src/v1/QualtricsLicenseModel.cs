namespace QualtricsListener.Models.v1
{
    /// <summary>
    /// Licence state for one key: isValid above 0 means licensed, otherwise validationError says
    /// why not.
    /// </summary>
    public class QualtricsLicenseModel
    {
        public int isValid { get; set; }
        public string validationError { get; set; } = string.Empty;
    }
}
