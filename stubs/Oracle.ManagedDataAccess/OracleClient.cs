// Stand-in for the Oracle client and server (Oracle.ManagedDataAccess.Client and .Types): the
// connection string's Data Source names the SQLite file that plays the database, and its User Id
// the connecting user. The project's SQL runs as given; only the Oracle dialect that SQLite lacks
// is rewritten, by the general rules in OracleDialect.
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Oracle.ManagedDataAccess.Types;
using SqliteStandIn;

namespace Oracle.ManagedDataAccess.Types
{
    /// <summary>
    /// A character large object, as a stored procedure hands it back.
    /// </summary>
    public class OracleClob
    {
        public OracleClob(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType
    {
        Clob,
        Date,
        Decimal,
        Varchar2
    }

    /// <summary>
    /// Each session has DUAL, ALL_USERS (the connecting user) and the functions of the dialect;
    /// the schema keeps its sequences in USER_SEQUENCES.
    /// </summary>
    public class OracleConnection : StandInConnection
    {
        public OracleConnection()
        {
        }

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        protected override string[] FileKeys => new[] { "Data Source" };
        protected override string[] DatabaseKeys => new[] { "User Id" };

        protected override void OnOpen()
        {
            CreateFunction("to_timestamp", (string? text, string format) => OracleDialect.ToTimestamp(text, format));
            CreateFunction("from_tz", (string? value, string zone) => Dialect.AtTimeZone(value, zone));
            Run("CREATE TABLE IF NOT EXISTS USER_SEQUENCES (SEQUENCE_NAME TEXT PRIMARY KEY, LAST_NUMBER INTEGER NOT NULL)");
            Run("CREATE TEMP TABLE DUAL (DUMMY TEXT); INSERT INTO DUAL VALUES ('X')");
            Run("CREATE TEMP TABLE ALL_USERS (USERNAME TEXT); INSERT INTO ALL_USERS VALUES (:user)", (":user", Database.ToUpperInvariant()));
        }

        protected override DbCommand NewCommand() => new OracleCommand();
    }

    public class OracleCommand : StandInCommand
    {
        /// <summary>
        /// The licence look-up of the vendor's licensing database, the one procedure that is
        /// declared here.
        /// </summary>
        private const string LicenseProcedure = "ELDATO_APP_DWAPI_V1_QUAL_LICENSE.GET_LICENSE_INFO";

        public OracleCommand()
        {
            Parameters = new StandInParameters<OracleDbType>(Inner.Parameters);
        }

        /// <summary>
        /// Binds are always matched by name.
        /// </summary>
        public bool BindByName { get; set; }

        public new StandInParameters<OracleDbType> Parameters { get; }

        /// <summary>
        /// Oracle keeps a zero-length string as NULL.
        /// </summary>
        protected override object BindValue(object? value) => value is "" ? DBNull.Value : base.BindValue(value);

        protected override string Rewrite(string sql) => OracleDialect.Rewrite(sql, StandInConnection, Bind);

        /// <summary>
        /// The licensing database stands in for a licence server, and so refuses every key.
        /// </summary>
        protected override void Call(string name)
        {
            if (!string.Equals(name, LicenseProcedure, StringComparison.OrdinalIgnoreCase))
            {
                throw new SqliteException("ORA-06550: line 1, column 7:\nPLS-00201: identifier '" + name + "' must be declared", 1);
            }
            string key = Convert.ToString(Parameters["p_license_key"].Value, CultureInfo.InvariantCulture) ?? string.Empty;
            string refusal = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["isValid"] = 0,
                ["validationError"] = "License key " + key + " is not licensed: no licence server is available to this stand-in."
            });
            Parameters["p_data"].Value = new OracleClob(refusal);
        }
    }
}
