/*
 * Holds paging and message text as strings, plus an array of license records.
 */
namespace QualtricsListener.Models.v1
{
    public class QualtricsLicenseWithWrapperModel
    {
        public string paging { get; set; }
        public string message { get; set; }

        public QualtricsLicenseModel[] data { get; set; }

    }
}
