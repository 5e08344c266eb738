// Shared part of the Oracle and SQL Server stand-ins (stubs/Oracle.ManagedDataAccess and
// stubs/System.Data.SqlClient): each plays both the database client and the server by handing
// storage and queries to a SQLite file. This file holds the connection and command that both
// dialects use, the rewrites of the SQL that both dialects share and SQLite lacks, and the
// functions that carry those rewrites out.
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqliteStandIn
{
    /// <summary>
    /// A SQLite connection opened from a client connection string: the file is named by one of
    /// FileKeys, and Database reports the value of one of DatabaseKeys.
    /// </summary>
    public abstract class StandInConnection : SqliteConnection
    {
        private string _connectionString = string.Empty;
        private DbConnectionStringBuilder _settings = new DbConnectionStringBuilder();

        protected abstract string[] FileKeys { get; }
        protected abstract string[] DatabaseKeys { get; }

        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                _settings = new DbConnectionStringBuilder { ConnectionString = value };
                base.ConnectionString = new SqliteConnectionStringBuilder { DataSource = Setting(FileKeys), Pooling = false }.ToString();
                _connectionString = value;
            }
        }

        public override string DataSource => Setting(FileKeys);
        public override string Database => Setting(DatabaseKeys);

        protected string Setting(string[] keys)
        {
            foreach (string key in keys)
            {
                if (_settings.TryGetValue(key, out object? value)) return value?.ToString() ?? string.Empty;
            }
            return string.Empty;
        }

        public override void Open()
        {
            base.Open();
            CreateFunction("at_time_zone", (string? value, string zone) => Dialect.AtTimeZone(value, zone));
            CreateFunction("cast_datetime", (string? value) => Dialect.CastDateTime(value));
            OnOpen();
        }

        /// <summary>
        /// Adds what the dialect's server has in every session: functions and catalog tables.
        /// </summary>
        protected abstract void OnOpen();

        protected void Run(string sql, params (string Name, object Value)[] parameters)
        {
            using SqliteCommand command = base.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
            command.ExecuteNonQuery();
        }

        protected abstract DbCommand NewCommand();

        protected override DbCommand CreateDbCommand()
        {
            DbCommand command = NewCommand();
            command.Connection = this;
            return command;
        }
    }

    /// <summary>
    /// A parameter that also takes the output direction, which a stored procedure fills.
    /// </summary>
    public class StandInParameter : SqliteParameter
    {
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    }

    /// <summary>
    /// The client's Parameters: Add(name, type) and lookup by name, over the SQLite parameters.
    /// The type is not kept: SQLite binds each value by its own type.
    /// </summary>
    public class StandInParameters<TType>
    {
        private readonly SqliteParameterCollection _parameters;

        public StandInParameters(SqliteParameterCollection parameters)
        {
            _parameters = parameters;
        }

        public StandInParameter Add(string name, TType type)
        {
            var parameter = new StandInParameter { ParameterName = name };
            _parameters.Add(parameter);
            return parameter;
        }

        public SqliteParameter this[string name] => _parameters[name];
    }

    /// <summary>
    /// A command whose text is rewritten from the dialect into SQLite just before it runs.
    /// </summary>
    public abstract class StandInCommand : DbCommand
    {
        protected readonly SqliteCommand Inner = new SqliteCommand();

        public override string CommandText { get; set; } = string.Empty;
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection? DbConnection { get; set; }
        protected override DbTransaction? DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection => Inner.Parameters;

        protected StandInConnection StandInConnection => (StandInConnection)(Connection ?? throw new InvalidOperationException("Connection property has not been initialized."));

        /// <summary>
        /// Returns the SQLite text for the dialect's text, binding any value it needs.
        /// </summary>
        protected abstract string Rewrite(string sql);

        /// <summary>
        /// Runs a stored procedure; the dialect's server knows none unless it says so.
        /// </summary>
        protected abstract void Call(string name);

        protected void Bind(string name, object value)
        {
            if (Inner.Parameters.Contains(name)) Inner.Parameters[name].Value = value;
            else Inner.Parameters.AddWithValue(name, value);
        }

        protected virtual object BindValue(object? value) => value ?? DBNull.Value;

        private SqliteCommand Ready()
        {
            Inner.Connection = StandInConnection;
            Inner.Transaction = (SqliteTransaction?)Transaction;
            foreach (SqliteParameter parameter in Inner.Parameters) parameter.Value = BindValue(parameter.Value);
            Inner.CommandText = Rewrite(CommandText);
            return Inner;
        }

        public override int ExecuteNonQuery()
        {
            if (CommandType == CommandType.StoredProcedure)
            {
                Call(CommandText.Trim());
                return -1;
            }
            return Ready().ExecuteNonQuery();
        }

        public override object? ExecuteScalar() => Ready().ExecuteScalar();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Ready().ExecuteReader(behavior);
        public override void Cancel() => Inner.Cancel();
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new StandInParameter();

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Rewrites and functions that both dialects need. Timestamps travel as text: without a zone
    /// as "yyyy-MM-dd HH:mm:ss", with one as "yyyy-MM-dd HH:mm:ss zzz".
    /// </summary>
    public static class Dialect
    {
        public const string LocalFormat = "yyyy-MM-dd HH:mm:ss";
        private const string ZonedFormat = "yyyy-MM-dd HH:mm:ss zzz";
        public const string Now = "(datetime('now','localtime'))";

        /// <summary>
        /// Gives a time with no zone the zone named (its clock unchanged); moves a time that has
        /// one into the zone named (its instant unchanged). Zone names are IANA or Windows ones.
        /// </summary>
        public static string? AtTimeZone(string? value, string zone)
        {
            if (value == null) return null;
            TimeZoneInfo target = TimeZoneInfo.FindSystemTimeZoneById(zone);
            DateTimeOffset instant;
            if (!DateTimeOffset.TryParseExact(value, ZonedFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out instant))
            {
                DateTime local = DateTime.Parse(value, CultureInfo.InvariantCulture);
                instant = new DateTimeOffset(local, target.GetUtcOffset(local));
            }
            return TimeZoneInfo.ConvertTime(instant, target).ToString(ZonedFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A date and time without a zone, as a DATE or DATETIME2 keeps it: a zoned time keeps its
        /// clock and drops the zone.
        /// </summary>
        public static string? CastDateTime(string? value)
        {
            if (value == null) return null;
            DateTime clock = DateTimeOffset.TryParseExact(value, ZonedFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset zoned)
                ? zoned.DateTime
                : DateTime.Parse(value, CultureInfo.InvariantCulture);
            return clock.ToString(LocalFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The shared rewrites: CAST(… AS a date type) and … AT TIME ZONE '…' become the functions
        /// above.
        /// </summary>
        public static string Rewrite(string sql)
        {
            sql = Calls(sql, "CAST", inner =>
            {
                Match type = Regex.Match(inner, @"^(.*)\s+AS\s+(DATE|DATETIME2?|TIMESTAMP)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return type.Success ? "cast_datetime(" + type.Groups[1].Value + ")" : null;
            });
            var zone = new Regex(@"\s+AT\s+TIME\s+ZONE\s+('[^']*')", RegexOptions.IgnoreCase);
            for (Match m = zone.Match(sql); m.Success; m = zone.Match(sql))
            {
                int start = OperandStart(sql, m.Index);
                sql = sql.Substring(0, start) + "at_time_zone(" + sql.Substring(start, m.Index - start) + ", " + m.Groups[1].Value + ")" + sql.Substring(m.Index + m.Length);
            }
            return sql;
        }

        /// <summary>
        /// Where the operand that ends at <paramref name="end"/> starts: a call or parenthesised
        /// expression, or a name such as x.column.
        /// </summary>
        private static int OperandStart(string sql, int end)
        {
            int i = end - 1;
            if (sql[i] == ')')
            {
                for (int depth = 0; i >= 0; i--)
                {
                    if (sql[i] == ')') depth++;
                    else if (sql[i] == '(' && --depth == 0) break;
                }
            }
            while (i > 0 && (char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] == '_' || sql[i - 1] == '.' || sql[i - 1] == '@' || sql[i - 1] == ':')) i--;
            return i;
        }

        /// <summary>
        /// The index of the parenthesis that closes the one at <paramref name="open"/>, skipping
        /// quoted text.
        /// </summary>
        public static int Close(string sql, int open)
        {
            int depth = 0;
            for (int i = open; i < sql.Length; i++)
            {
                if (sql[i] == '\'' && (i = sql.IndexOf('\'', i + 1)) < 0) break;
                if (sql[i] == '(') depth++;
                else if (sql[i] == ')' && --depth == 0) return i;
            }
            throw new SqliteException("missing right parenthesis", 1);
        }

        /// <summary>
        /// Replaces each call NAME(…) whose inner text <paramref name="replace"/> rewrites; a null
        /// answer leaves the call as it is.
        /// </summary>
        public static string Calls(string sql, string name, Func<string, string?> replace)
        {
            var call = new Regex(@"\b" + name + @"\s*\(", RegexOptions.IgnoreCase);
            var result = new StringBuilder();
            int from = 0;
            for (Match m = call.Match(sql); m.Success; m = call.Match(sql, from))
            {
                int open = m.Index + m.Length - 1;
                int close = Close(sql, open);
                string inner = sql.Substring(open + 1, close - open - 1);
                string? replaced = replace(inner);
                result.Append(sql, from, m.Index - from).Append(replaced ?? sql.Substring(m.Index, close + 1 - m.Index));
                from = close + 1;
            }
            return result.Append(sql, from, sql.Length - from).ToString();
        }

        /// <summary>
        /// Splits at the separators that stand outside parentheses and quoted text.
        /// </summary>
        public static List<string> Split(string text, char separator)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\'' && (i = text.IndexOf('\'', i + 1)) < 0) break;
                if (text[i] == '(') depth++;
                else if (text[i] == ')') depth--;
                else if (text[i] == separator && depth == 0)
                {
                    parts.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start).Trim());
            return parts;
        }

        /// <summary>
        /// The column list of JSON_TABLE or OPENJSON … WITH: one (name, SQLite type, path) for each
        /// "name type [PATH] 'path'", comment lines left out.
        /// </summary>
        public static List<(string Name, string Type, string Path)> JsonColumns(string columns)
        {
            columns = Regex.Replace(columns, @"--[^\n]*", "");
            var result = new List<(string, string, string)>();
            foreach (string column in Split(columns, ','))
            {
                Match m = Regex.Match(column, @"^(\w+)\s+(\w+).*?\s+(?:PATH\s+)?'([^']*)'$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!m.Success) throw new SqliteException("invalid JSON column: " + column, 1);
                string type = Regex.IsMatch(m.Groups[2].Value, "^(NUMBER|INT|BIGINT|SMALLINT|DECIMAL|FLOAT|NUMERIC)$", RegexOptions.IgnoreCase) ? "NUMERIC" : "TEXT";
                result.Add((m.Groups[1].Value, type, m.Groups[3].Value));
            }
            return result;
        }
    }
}
