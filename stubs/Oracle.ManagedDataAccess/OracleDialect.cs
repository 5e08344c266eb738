// Stand-in for the Oracle server: rewrites the Oracle dialect that SQLite lacks into SQLite, by
// general rules for each construct.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SqliteStandIn;

namespace Oracle.ManagedDataAccess.Client
{
    public static class OracleDialect
    {
        private static readonly Regex CreateSequence = new Regex(@"^\s*CREATE\s+SEQUENCE\s+(\w+)(?:\s+START\s+WITH\s+(-?\d+))?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex NextValue = new Regex(@"\b(\w+)\.NEXTVAL\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns the SQLite text for an Oracle statement; sequence values and the values of a
        /// new sequence are bound through <paramref name="bind"/>.
        /// </summary>
        public static string Rewrite(string sql, StandInConnection connection, Action<string, object> bind)
        {
            Match sequence = CreateSequence.Match(sql);
            if (sequence.Success)
            {
                bind(":stand_in_sequence", sequence.Groups[1].Value.ToUpperInvariant());
                bind(":stand_in_start", sequence.Groups[2].Success ? long.Parse(sequence.Groups[2].Value, CultureInfo.InvariantCulture) : 1L);
                return "INSERT INTO USER_SEQUENCES (SEQUENCE_NAME, LAST_NUMBER) VALUES (:stand_in_sequence, :stand_in_start - 1)";
            }
            sql = NextValue.Replace(sql, m =>
            {
                string name = m.Groups[1].Value.ToUpperInvariant();
                bind(":stand_in_" + name + "_nextval", Next(connection, name));
                return ":stand_in_" + name + "_nextval";
            });
            sql = Regex.Replace(sql, @"\bSYSDATE\b", Dialect.Now, RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\s+(ENABLE|USING\s+INDEX)\b", "", RegexOptions.IgnoreCase);
            sql = Dialect.Calls(sql, "JSON_TABLE", JsonTable);
            return Dialect.Rewrite(sql);
        }

        private static object Next(StandInConnection connection, string name)
        {
            using SqliteCommand next = connection.CreateCommand();
            next.CommandText = "UPDATE USER_SEQUENCES SET LAST_NUMBER = LAST_NUMBER + 1 WHERE SEQUENCE_NAME = :name RETURNING LAST_NUMBER";
            next.Parameters.AddWithValue(":name", name);
            return next.ExecuteScalar() ?? throw new SqliteException("ORA-02289: sequence does not exist", 1);
        }

        /// <summary>
        /// JSON_TABLE(json, 'row path' COLUMNS name type PATH 'path', …) as a subquery with one
        /// row for the row path, or one for each element where the path ends in [*].
        /// </summary>
        private static string JsonTable(string inner)
        {
            List<string> parts = Dialect.Split(inner, ',');
            Match head = Regex.Match(string.Join(",", parts.Skip(1)), @"^\s*'([^']*)'\s+COLUMNS\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!head.Success) throw new SqliteException("ORA-40480: invalid JSON_TABLE", 1);
            string columns = head.Groups[2].Value.Trim();
            if (columns.StartsWith("(") && Dialect.Close(columns, 0) == columns.Length - 1) columns = columns.Substring(1, columns.Length - 2);
            string path = head.Groups[1].Value;
            string rows = path.EndsWith("[*]")
                ? "json_each(" + parts[0] + ", '" + path.Substring(0, path.Length - 3) + "')"
                : "(SELECT json_extract(" + parts[0] + ", '" + path + "') AS value)";
            IEnumerable<string> selected = Dialect.JsonColumns(columns).Select(c => "CAST(json_extract(value, '" + c.Path + "') AS " + c.Type + ") AS " + c.Name);
            return "(SELECT " + string.Join(", ", selected) + " FROM " + rows + ")";
        }

        /// <summary>
        /// to_timestamp(text, format) with the format's YYYY, MM, DD, HH24, HH, MI, SS and AM.
        /// </summary>
        public static string? ToTimestamp(string? text, string format)
        {
            if (text == null) return null;
            string pattern = Regex.Replace(format, "YYYY|MM|DD|HH24|HH12|HH|MI|SS|AM|PM", m => m.Value.ToUpperInvariant() switch
            {
                "MM" => "MM",
                "YYYY" => "yyyy",
                "DD" => "dd",
                "HH24" => "HH",
                "HH12" or "HH" => "hh",
                "MI" => "mm",
                "SS" => "ss",
                _ => "tt"
            }, RegexOptions.IgnoreCase);
            if (!DateTime.TryParseExact(text, pattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value))
            {
                throw new SqliteException("ORA-01861: literal does not match format string", 1);
            }
            return value.ToString(Dialect.LocalFormat, CultureInfo.InvariantCulture);
        }
    }
}
