// Stand-in for the column options of the Serilog Oracle sink, which NuGet does not serve.
using System.Data;

namespace Serilog.Sinks.Oracle.Columns
{
    /// <summary>
    /// The standard columns a log row can hold besides the additional data columns.
    /// </summary>
    public enum StandardColumn
    {
        Id,
        TimeStamp,
        Level,
        Message,
        MessageTemplate,
        Exception,
        Properties,
        LogEvent
    }

    /// <summary>
    /// The name one standard column has in the log table.
    /// </summary>
    public class ColumnConfig
    {
        public ColumnConfig(string columnName)
        {
            ColumnName = columnName;
        }

        public string ColumnName { get; set; }
    }

    /// <summary>
    /// Which standard columns are written, under which names, and the additional columns filled
    /// from the event property of the same name.
    /// </summary>
    public class ColumnOptions
    {
        public ICollection<StandardColumn> Store { get; } = new List<StandardColumn>(Enum.GetValues<StandardColumn>());
        public ICollection<DataColumn> AdditionalDataColumns { get; set; } = new List<DataColumn>();
        public ColumnConfig Id { get; } = new ColumnConfig("Id");
        public ColumnConfig TimeStamp { get; } = new ColumnConfig("TimeStamp");
        public ColumnConfig Message { get; } = new ColumnConfig("Message");
        public ColumnConfig Exception { get; } = new ColumnConfig("Exception");
    }
}
