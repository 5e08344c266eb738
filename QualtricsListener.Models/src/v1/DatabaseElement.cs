/*
 * Holds the result of checking one named database object: its type, an error text and a validity
 * flag.
 */
namespace QualtricsListener.Models.v1
{
    public class DatabaseElement
    {
        public string name { get; set; } = string.Empty;

        public string objectType { get; set; } = string.Empty;
        public string error { get; set; } = string.Empty;
        public bool isValid { get; set; }
    }
}
