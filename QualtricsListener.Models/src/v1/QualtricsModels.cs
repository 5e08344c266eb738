#nullable disable
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace QualtricsListener.Models.v1
{
    /// <summary>
    /// Sample class used to validate API 
    /// API Task:  Receive Qualtrics notification listener, parse received and log qualtrics data to 
    /// a database  
    /// </summary>
    [DataContract]
    public class QualtricsModel
    {
        /// <summary>
        /// DataMember and JsonPropertyName carry the same names so both serializers produce
        /// identical field names.
        /// </summary>
        [DataMember(Name = "id")]
        [JsonPropertyName("id")]
        public int id { get; set; }

        [DataMember(Name = "surveyID")]
        [JsonPropertyName("surveyID")]
        public string surveyID { get; set; }

        [DataMember(Name = "responseID")]
        [JsonPropertyName("responseID")]
        public string responseID { get; set; }

    }

    /// <summary>
    /// new Qualtrics response model class for listener demo
    /// </summary>
    public class QualtricsResponseModel
    {
        /// <summary>
        /// CompletedDate is kept as text, so no date parsing or time-zone conversion happens in
        /// this model.
        /// </summary>
        public string CompletedDate { get; set; }
        public string Status { get; set; }
        public string ResponseID { get; set; }
        public string BrandID { get; set; }
        public string Topic { get; set; }
        public string SurveyID { get; set; }
        public string RecipientID { get; set; }
        /// <summary>
        /// All fields are strings and bound by property name, so a notification field that does not
        /// match a name is left null.
        /// </summary>
        public string ResponseEventContext { get; set; }
        public string DistributionID { get; set; }

    }
}
