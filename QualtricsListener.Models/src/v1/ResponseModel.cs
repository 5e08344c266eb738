using System.ComponentModel;
using System.Xml.Serialization;

namespace QualtricsListener.Models.v1
{
    /// <summary>
    /// Standard API end point response model for all response types, paging 
    /// along with a type ref varibale for list responses.
    /// If a pattern isnt followed for lists, then you hav to manipulate the Data results
    /// in the end User Interface
    /// </summary>
    [DisplayName("Response")]
    public class ResponseModel<T>
    {
        /// <summary>
        /// Leaves Paging, Message and Data null for serializers that need a parameterless
        /// constructor.
        /// </summary>
        public ResponseModel()
        {

        }
        /// <summary>
        /// Message is set to empty so a successful reply carries no null message; Paging stays null
        /// until the caller sets it.
        /// </summary>
        public ResponseModel(IEnumerable<T> data)
        {
            Message = string.Empty;
            Data = data;
        }
        public PageModel? Paging { get; set; }

        public string? Message { get; set; }


        /// <summary>
        /// Data is left out of XML output, so only Paging and Message appear in an XML reply.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<T>? Data { get; set; }

    }
}
