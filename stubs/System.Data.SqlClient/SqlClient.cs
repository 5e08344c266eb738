// Stand-in for the SQL Server client and server (System.Data.SqlClient): the connection string's
// Data Source (or Server) names the SQLite file that plays the database, and its Database (or
// Initial Catalog) is what Database reports. The project's T-SQL runs as given; only the dialect
// that SQLite lacks is rewritten, by the general rules in TSqlDialect.
using System.Data.Common;
using Microsoft.Data.Sqlite;
using SqliteStandIn;

namespace System.Data.SqlClient
{
    public class SqlConnection : StandInConnection
    {
        public SqlConnection()
        {
        }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        protected override string[] FileKeys => new[] { "Data Source", "Server" };
        protected override string[] DatabaseKeys => new[] { "Database", "Initial Catalog" };

        protected override void OnOpen()
        {
            CreateFunction("convert_datetime", (string? text, long style) => TSqlDialect.ConvertDateTime(text, style));
        }

        protected override DbCommand NewCommand() => new SqlCommand();
    }

    public class SqlCommand : StandInCommand
    {
        public SqlCommand()
        {
            Parameters = new StandInParameters<SqlDbType>(Inner.Parameters);
        }

        public new StandInParameters<SqlDbType> Parameters { get; }

        protected override string Rewrite(string sql) => TSqlDialect.Rewrite(sql, Bind);

        protected override void Call(string name)
        {
            throw new SqliteException("Could not find stored procedure '" + name + "'.", 2812);
        }

        /// <summary>
        /// SQLite hands every integer back as an Int64; SQL Server's int, as the identity column
        /// and COUNT(*) are, comes back as an Int32.
        /// </summary>
        public override object? ExecuteScalar()
        {
            object? value = base.ExecuteScalar();
            return value is long number && number >= int.MinValue && number <= int.MaxValue ? (int)number : value;
        }
    }
}
