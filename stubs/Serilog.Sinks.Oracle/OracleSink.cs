// Stand-in for the Serilog Oracle sink, which NuGet does not serve: writes one row per log event
// into an Oracle table through the Oracle client, buffered by Serilog's own batching.
using System.Data;
using Oracle.ManagedDataAccess.Client;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.Oracle;
using Serilog.Sinks.Oracle.Columns;

namespace Serilog
{
    public static class OracleLoggerConfigurationExtensions
    {
        public static LoggerConfiguration Oracle(this LoggerSinkConfiguration sinkConfiguration, Func<OracleSinkBuilder, ILogEventSink> configure)
        {
            return sinkConfiguration.Sink(configure(new OracleSinkBuilder()));
        }
    }
}

namespace Serilog.Sinks.Oracle
{
    /// <summary>
    /// Collects the sink's settings; CreateSink builds the sink, wrapped in a batching sink when
    /// burst batching is on.
    /// </summary>
    public class OracleSinkBuilder
    {
        private string _connectionString = string.Empty;
        private string _tableName = string.Empty;
        private ColumnOptions _columnOptions = new ColumnOptions();
        private BatchingOptions? _batching;

        /// <summary>
        /// The third argument, the table for log event properties, is not used: the Properties
        /// column is not written.
        /// </summary>
        public OracleSinkBuilder WithSettings(string connectionString, string tableName, string? propertiesTableName, ColumnOptions columnOptions)
        {
            _connectionString = connectionString;
            _tableName = tableName;
            _columnOptions = columnOptions;
            return this;
        }

        public OracleSinkBuilder UseBurstBatch(bool useBurstBatching, int batchLimit, bool eagerlyEmitFirstEvent, int timeLimitMilliseconds)
        {
            _batching = useBurstBatching ? new BatchingOptions
            {
                BatchSizeLimit = batchLimit,
                EagerlyEmitFirstEvent = eagerlyEmitFirstEvent,
                BufferingTimeLimit = TimeSpan.FromMilliseconds(timeLimitMilliseconds)
            } : null;
            return this;
        }

        public ILogEventSink CreateSink()
        {
            var sink = new OracleSink(_connectionString, _tableName, _columnOptions);
            if (_batching == null)
            {
                return sink;
            }
            BatchingOptions batching = _batching;
            return LoggerSinkConfiguration.CreateSink(lc => lc.Sink(sink, batching));
        }
    }

    /// <summary>
    /// Inserts each event as one row: the Id column from the sequence of the same name, the time
    /// stamp, message and exception, and every additional column from the event property of
    /// that name. Only the four named standard columns are written, and only while in Store.
    /// </summary>
    public class OracleSink : ILogEventSink, IBatchedLogEventSink
    {
        private readonly string _connectionString;
        private readonly string _sql;
        private readonly List<(string Name, OracleDbType Type, Func<LogEvent, object?> Value)> _bound = new();

        public OracleSink(string connectionString, string tableName, ColumnOptions columns)
        {
            _connectionString = connectionString;
            if (columns.Store.Contains(StandardColumn.TimeStamp))
                _bound.Add((columns.TimeStamp.ColumnName, OracleDbType.Date, e => e.Timestamp.LocalDateTime));
            if (columns.Store.Contains(StandardColumn.Message))
                _bound.Add((columns.Message.ColumnName, OracleDbType.Clob, e => e.RenderMessage()));
            if (columns.Store.Contains(StandardColumn.Exception))
                _bound.Add((columns.Exception.ColumnName, OracleDbType.Clob, e => e.Exception?.ToString()));
            foreach (DataColumn column in columns.AdditionalDataColumns)
            {
                string name = column.ColumnName;
                _bound.Add((name, OracleDbType.Varchar2, e => e.Properties.TryGetValue(name, out LogEventPropertyValue? value)
                    ? (value is ScalarValue scalar ? scalar.Value?.ToString() : value.ToString())
                    : null));
            }
            var names = _bound.Select(c => c.Name).ToList();
            var values = names.Select(n => ":" + n).ToList();
            if (columns.Store.Contains(StandardColumn.Id))
            {
                names.Insert(0, columns.Id.ColumnName);
                values.Insert(0, columns.Id.ColumnName + ".NEXTVAL");
            }
            _sql = "INSERT INTO " + tableName + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", values) + ")";
        }

        public void Emit(LogEvent logEvent)
        {
            EmitBatchAsync(new[] { logEvent }).GetAwaiter().GetResult();
        }

        public Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            using (var conn = new OracleConnection())
            {
                conn.ConnectionString = _connectionString;
                conn.Open();
                foreach (LogEvent logEvent in batch)
                {
                    using (var command = new OracleCommand())
                    {
                        command.CommandText = _sql;
                        command.CommandType = CommandType.Text;
                        command.BindByName = true;
                        command.Connection = conn;
                        foreach (var column in _bound)
                        {
                            command.Parameters.Add(column.Name, column.Type).Value = column.Value(logEvent) ?? DBNull.Value;
                        }
                        command.ExecuteNonQuery();
                    }
                }
                conn.Close();
            }
            return Task.CompletedTask;
        }
    }
}
