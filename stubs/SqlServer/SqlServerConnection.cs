// Stand-in for SQL Server: opens the SQLite database and lets it run the given SQL Server SQL
// (getutcdate, DATEADD, DATEDIFF, DATEPART, CONVERT(date, ...) and SELECT TOP n).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public static class SqlServerConnection
    {
        /// <summary>The text form of stored dates (UTC), and of every date these functions return.</summary>
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

        private static readonly string[] InputFormats =
        {
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-dd HH:mm", "yyyy-MM-dd"
        };

        // The bare first argument of the date functions and of CONVERT: DATEADD(day, ...), CONVERT(date, ...).
        private static readonly Regex BareFirstArgument = new Regex(
            @"\b(?:DATEADD|DATEDIFF|DATEPART|CONVERT)\s*\(\s*([A-Za-z_]\w*)\s*,", RegexOptions.IgnoreCase);

        // SELECT TOP n.
        private static readonly Regex SelectTop = new Regex(
            @"\bSELECT\s+(?<top>TOP\s*(?<n>\d+)\b\s*)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Creates and opens a connection, with the SQL Server functions the given SQL uses registered on it.
        /// </summary>
        public static SqliteConnection Open(string connectionString)
        {
            SqliteConnection connection = new SqliteConnection(connectionString);
            connection.Open();
            connection.CreateFunction("getutcdate", () => Format(DateTime.UtcNow), isDeterministic: false);
            connection.CreateFunction<string, double?, string, string>("DATEADD", DateAdd, isDeterministic: true);
            connection.CreateFunction<string, string, string, long?>("DATEDIFF", DateDiff, isDeterministic: true);
            connection.CreateFunction<string, string, long?>("DATEPART", DatePart, isDeterministic: true);
            connection.CreateFunction<string, string, string>("CONVERT", Convert, isDeterministic: true);
            return connection;
        }

        /// <summary>
        /// Rewrites what SQLite cannot parse: quotes the bare first argument of DATEADD, DATEDIFF, DATEPART
        /// and CONVERT ('day', 'date'), and turns SELECT TOP n ... into SELECT ... LIMIT n at the end of its
        /// own (sub-)select. String literals, [identifiers] and comments are left untouched.
        /// </summary>
        public static string Translate(string sql)
        {
            string code = Mask(sql);
            List<(int Index, int Length, string Text)> edits = new List<(int Index, int Length, string Text)>();
            foreach (Match match in BareFirstArgument.Matches(code))
            {
                Group word = match.Groups[1];
                edits.Add((word.Index, word.Length, "'" + word.Value.ToLowerInvariant() + "'"));
            }
            foreach (Match match in SelectTop.Matches(code))
            {
                Group top = match.Groups["top"];
                edits.Add((top.Index, top.Length, string.Empty));
                edits.Add((EndOfSelect(code, top.Index), 0, " LIMIT " + match.Groups["n"].Value));
            }
            StringBuilder result = new StringBuilder(sql);
            foreach (var edit in edits.OrderByDescending(e => e.Index))
            {
                result.Remove(edit.Index, edit.Length).Insert(edit.Index, edit.Text);
            }
            return result.ToString();
        }

        /// <summary>The SQL with string literals, quoted identifiers and comments blanked out ('#'), same length.</summary>
        private static string Mask(string sql)
        {
            char[] code = sql.ToCharArray();
            int i = 0;
            while (i < code.Length)
            {
                int end;
                if (code[i] == '\'' || code[i] == '"' || code[i] == '[')
                {
                    char close = code[i] == '[' ? ']' : code[i];
                    end = i + 1;
                    // Stop at the closing character; a doubled one ('' or ]]) is an escaped one and is skipped.
                    while (end < code.Length && !(code[end] == close && (end + 1 == code.Length || code[end + 1] != close)))
                    {
                        end += code[end] == close ? 2 : 1;
                    }
                    end++;
                }
                else if (code[i] == '-' && i + 1 < code.Length && code[i + 1] == '-')
                {
                    end = sql.IndexOf('\n', i);
                    end = end < 0 ? code.Length : end;
                }
                else if (code[i] == '/' && i + 1 < code.Length && code[i + 1] == '*')
                {
                    end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? code.Length : end + 2;
                }
                else
                {
                    i++;
                    continue;
                }
                end = Math.Min(end, code.Length);
                for (; i < end; i++)
                {
                    code[i] = '#';
                }
            }
            return new string(code);
        }

        /// <summary>Where the select starting at the given index ends: its closing parenthesis, a ';' or the end.</summary>
        private static int EndOfSelect(string code, int start)
        {
            int depth = 0;
            for (int i = start; i < code.Length; i++)
            {
                if (code[i] == '(')
                {
                    depth++;
                }
                else if (code[i] == ')' && depth-- == 0)
                {
                    return i;
                }
                else if (code[i] == ';' && depth == 0)
                {
                    return i;
                }
            }
            return code.Length;
        }

        private static string DateAdd(string part, double? number, string date)
        {
            if (number == null || !TryParse(date, out DateTime value))
            {
                return null;
            }
            // SQL Server truncates a fractional number: DATEADD(day, -1.5, d) adds -1 day.
            int n = (int)Math.Truncate(number.Value);
            switch (part?.ToLowerInvariant())
            {
                case "day": return Format(value.AddDays(n));
                default: throw new NotSupportedException("DATEADD(" + part + ", ...) is not supported.");
            }
        }

        /// <summary>The number of part boundaries crossed from start to end, as SQL Server counts them.</summary>
        private static long? DateDiff(string part, string start, string end)
        {
            if (!TryParse(start, out DateTime a) || !TryParse(end, out DateTime b))
            {
                return null;
            }
            switch (part?.ToLowerInvariant())
            {
                case "minute": return b.Ticks / TimeSpan.TicksPerMinute - a.Ticks / TimeSpan.TicksPerMinute;
                default: throw new NotSupportedException("DATEDIFF(" + part + ", ...) is not supported.");
            }
        }

        private static long? DatePart(string part, string date)
        {
            if (!TryParse(date, out DateTime value))
            {
                return null;
            }
            switch (part?.ToLowerInvariant())
            {
                case "dayofyear": return value.DayOfYear;
                case "day": return value.Day;
                // Sunday is 1, as with SQL Server's default DATEFIRST 7.
                case "weekday": return (int)value.DayOfWeek + 1;
                default: throw new NotSupportedException("DATEPART(" + part + ", ...) is not supported.");
            }
        }

        /// <summary>CONVERT(date, d): the day of d at midnight.</summary>
        private static string Convert(string type, string value)
        {
            if (!TryParse(value, out DateTime date))
            {
                return null;
            }
            switch (type?.ToLowerInvariant())
            {
                case "date": return Format(date.Date);
                default: throw new NotSupportedException("CONVERT(" + type + ", ...) is not supported.");
            }
        }

        private static bool TryParse(string text, out DateTime value)
        {
            return DateTime.TryParseExact(text, InputFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);
        }

        private static string Format(DateTime value)
        {
            return value.ToString(DateFormat, CultureInfo.InvariantCulture);
        }
    }
}
