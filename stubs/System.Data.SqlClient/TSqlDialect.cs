// Stand-in for the SQL Server server: rewrites the T-SQL that SQLite lacks into SQLite, by
// general rules for each construct.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SqliteStandIn;

namespace System.Data.SqlClient
{
    public static class TSqlDialect
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        /// <summary>
        /// Returns the SQLite text for a T-SQL statement; the seed of a new identity column is
        /// bound through <paramref name="bind"/>.
        /// </summary>
        public static string Rewrite(string sql, Action<string, object> bind)
        {
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", Dialect.Now, Options);
            sql = Regex.Replace(sql, @"@@version\b", "sqlite_version()", Options);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", Options);
            // The increment of IDENTITY(seed, increment) is matched but dropped, so ids here
            // always step by one, where SQL Server steps by the given increment.
            Match identity = Regex.Match(sql, @"\b(\w+)\s+int\s+identity\s*\(\s*(\d+)\s*,\s*\d+\s*\)", Options);
            if (identity.Success)
            {
                bind("@stand_in_table", Regex.Match(sql, @"CREATE\s+TABLE\s+\[?(\w+)", Options).Groups[1].Value);
                bind("@stand_in_seed", long.Parse(identity.Groups[2].Value, CultureInfo.InvariantCulture));
                sql = sql.Substring(0, identity.Index) + identity.Groups[1].Value + " INTEGER PRIMARY KEY AUTOINCREMENT" + sql.Substring(identity.Index + identity.Length)
                    + ";\nINSERT INTO sqlite_sequence (name, seq) VALUES (@stand_in_table, @stand_in_seed - 1)";
            }
            Match output = Regex.Match(sql, @"\s+OUTPUT\s+INSERTED\.(\w+)", Options);
            if (output.Success)
            {
                sql = sql.Remove(output.Index, output.Length).TrimEnd().TrimEnd(';') + "\nRETURNING " + output.Groups[1].Value;
            }
            sql = OpenJson(sql);
            sql = Dialect.Calls(sql, "CONVERT", inner =>
            {
                List<string> args = Dialect.Split(inner, ',');
                return Regex.IsMatch(args[0], @"^(DATE|DATETIME2?|SMALLDATETIME)$", Options)
                    ? "convert_datetime(" + args[1] + ", " + (args.Count > 2 ? args[2] : "0") + ")"
                    : "CAST(" + args[1] + " AS " + args[0] + ")";
            });
            return Dialect.Rewrite(Concatenation(sql));
        }

        /// <summary>
        /// CROSS APPLY OPENJSON(json) WITH (name type 'path', …) alias joins one row for an object,
        /// or one for each element of an array; alias.name reads the path from that row.
        /// </summary>
        private static string OpenJson(string sql)
        {
            var apply = new Regex(@"CROSS\s+APPLY\s+OPENJSON\s*\(", Options);
            for (Match m = apply.Match(sql); m.Success; m = apply.Match(sql))
            {
                int open = m.Index + m.Length - 1;
                int close = Dialect.Close(sql, open);
                string json = sql.Substring(open + 1, close - open - 1);
                string rows = "CROSS JOIN json_each(CASE json_type(" + json + ") WHEN 'array' THEN " + json + " ELSE json_array(json(" + json + ")) END)";
                Match with = Regex.Match(sql.Substring(close + 1), @"^\s*WITH\s*\(", Options);
                if (!with.Success)
                {
                    sql = sql.Substring(0, m.Index) + rows + sql.Substring(close + 1);
                    continue;
                }
                int columnsOpen = close + with.Length;
                int columnsClose = Dialect.Close(sql, columnsOpen);
                Match alias = Regex.Match(sql.Substring(columnsClose + 1), @"^\s*(?:AS\s+)?(\w+)", Options);
                string name = alias.Groups[1].Value;
                var columns = Dialect.JsonColumns(sql.Substring(columnsOpen + 1, columnsClose - columnsOpen - 1));
                sql = sql.Substring(0, m.Index) + rows + " AS " + name + sql.Substring(columnsClose + 1 + alias.Length);
                foreach (var column in columns)
                {
                    sql = Regex.Replace(sql, @"\b" + name + @"\." + column.Name + @"\b", "CAST(json_extract(" + name + ".value, '" + column.Path + "') AS " + column.Type + ")", Options);
                }
            }
            return sql;
        }

        /// <summary>
        /// A + beside a quoted string joins strings, as || does in SQLite.
        /// </summary>
        private static string Concatenation(string sql)
        {
            var result = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '\'')
                {
                    int end = sql.IndexOf('\'', i + 1);
                    end = end < 0 ? sql.Length - 1 : end;
                    result.Append(sql, i, end - i + 1);
                    i = end;
                }
                else if (sql[i] == '+' && (result.ToString().TrimEnd().EndsWith('\'') || sql.Substring(i + 1).TrimStart().StartsWith('\'')))
                {
                    // Only a + with a quoted literal on one side becomes ||, whereas SQL Server
                    // also joins strings with + when both sides are string columns or variables;
                    // those stay + here.
                    result.Append("||");
                }
                else
                {
                    result.Append(sql[i]);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// CONVERT(DATETIME, text, style) for styles 101 (mm/dd/yyyy), 103 (dd/mm/yyyy) and 120 or
        /// 121 (yyyy-mm-dd), each with an optional time; any other style reads the text as it can.
        /// </summary>
        public static string? ConvertDateTime(string? text, long style)
        {
            if (text == null) return null;
            string? date = style switch
            {
                101 => "MM/dd/yyyy",
                103 => "dd/MM/yyyy",
                120 or 121 => "yyyy-MM-dd",
                _ => null
            };
            DateTime value;
            bool read = date == null
                ? DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
                : DateTime.TryParseExact(text.Trim(), new[] { date, date + " HH:mm", date + " HH:mm:ss", date + " HH:mm:ss.fff" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
            if (!read)
            {
                throw new SqliteException("Conversion failed when converting date and/or time from character string.", 241);
            }
            return value.ToString(Dialect.LocalFormat, CultureInfo.InvariantCulture);
        }
    }
}
