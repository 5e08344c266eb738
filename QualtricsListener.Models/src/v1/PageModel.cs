using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace QualtricsListener.Models.v1
{
    /// <summary>
    ///  Standard Paging model for pagination used in returning List of reusable Data Objects
    /// </summary>
    public class PageModel
    {
        /// <summary>
        /// This xml column list applies when its used as an xml element returned from a stored procedure
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public string XmlDef = "\r\n        method VARCHAR2(32) PATH 'Method',\r\n        pagesize NUMBER PATH 'PageSize',\r\n        page NUMBER PATH 'Page',\r\n        pages VARCHAR2(4) PATH 'Pages',\r\n        counttotal NUMBER PATH 'CountTotal'\r\n        ";

        /// <summary>
        /// A value of -1 marks page, page count and total as not yet computed, distinguishing them
        /// from a genuine zero.
        /// </summary>
        public PageModel()
        {
            Page = -1;
            Pages = -1;
            CountTotal = -1;
        }
        public string Method { get; set; }
        /// <summary>
        /// Prev and Next are left out of XML output, matching the column list in XmlDef which has
        /// no navigation links.
        /// </summary>
        [XmlIgnore]
        public string Prev { get; set; }
        [XmlIgnore]
        public string Next { get; set; }
        public int PageSize { get; set; }
        public int Page { get; set; }
        public int Pages { get; set; }
        /// <summary>
        /// CountPage is not in the XML column list, so it is not filled when paging arrives from
        /// the stored procedure.
        /// </summary>
        public int CountPage { get; set; }
        public int CountTotal { get; set; }
        public string CountDesc { get; set; }

    }
}
