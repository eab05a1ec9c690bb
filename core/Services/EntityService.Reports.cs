using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Garmerio.Core.Data;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Microsoft.Data.Sqlite;
using SqlServer;

namespace Garmerio.Core.Services
{
    public partial class EntityService
    {
        // A string literal or [identifier] (left as they are), a {TypeName} placeholder, or a number run into a word ("1=1AND",
        // which SQL Server reads as "1=1 AND").
        private static readonly Regex Placeholder = new Regex(@"'(?:[^']|'')*'|\[[^\]]*\]|\{(\w+)\}|(?<![\w.@$])\d+(?:\.\d+)?(?=[A-Za-z_])(?![eE][+-]?\d)");

        /// <summary>
        /// Counts ActivityLog rows per interval (a day, a week from Sunday, a month, a year: Date is its first day) and
        /// activity type. Filters: the types (none: all), from (inclusive), to (exclusive; a date without a time includes
        /// that day), the acting user, and the subject entity's concrete type (the type or its subtypes).
        /// </summary>
        public async Task<ActivityResult> GetActivity(List<int> types, Type entityType, DateTime? dateFrom, DateTime? dateTo,
            ActivityInterval interval, Guid? userId)
        {
            string bucket = interval switch
            {
                ActivityInterval.Week => "date(a.[ActivityDate], '-' || strftime('%w', a.[ActivityDate]) || ' days')",
                ActivityInterval.Month => "strftime('%Y-%m-01', a.[ActivityDate])",
                ActivityInterval.Year => "strftime('%Y-01-01', a.[ActivityDate])",
                _ => "date(a.[ActivityDate])"
            };
            List<string> where = new List<string> { "1 = 1" };
            List<(string Name, object Value)> parameters = new List<(string, object)>();
            void Filter(string condition, string name, IEnumerable<object> values)
            {
                List<string> names = values.Select((value, i) => { parameters.Add((name + i, value)); return name + i; }).ToList();
                where.Add(string.Format(condition, string.Join(", ", names)));
            }
            if (types?.Count > 0)
            {
                Filter("a.[ActivityType] IN ({0})", "@type", types.Cast<object>());
            }
            if (dateFrom != null)
            {
                Filter("a.[ActivityDate] >= {0}", "@from", new object[] { dateFrom.Value });
            }
            if (dateTo != null)
            {
                Filter("a.[ActivityDate] < {0}", "@to", new object[] { dateTo.Value.TimeOfDay == TimeSpan.Zero ? dateTo.Value.AddDays(1) : dateTo.Value });
            }
            if (userId != null)
            {
                Filter("a.[UserId] = {0}", "@user", new object[] { userId.Value });
            }
            string join = "";
            if (entityType != null)
            {
                join = $@"INNER JOIN {Sql.Table(typeof(Status))} s ON s.[EntityId] = a.[EntityId]
                    INNER JOIN {Sql.Table(typeof(EntityType))} t ON t.[EntityTypeId] = s.[EntityTypeId]";
                Filter("t.[EntityClass] IN ({0})", "@class", Database.Persisted(entityType).Append(entityType).Select(t => t.Name).Distinct());
            }
            List<ActivityCount> counts = await Sql.Query($@"SELECT {bucket} [Date], a.[ActivityType], COUNT(*) FROM {Sql.Table(typeof(ActivityLog))} a {join}
                WHERE {string.Join(" AND ", where)} GROUP BY 1, 2 ORDER BY 1, 2",
                r => new ActivityCount { Date = Sql.Value<DateTime>(r, 0), ActivityType = Sql.Value<int>(r, 1), Count = Sql.Value<int>(r, 2) },
                parameters.ToArray());
            return new ActivityResult { Interval = interval, Counts = counts };
        }

        /// <summary>
        /// Runs report SQL (SQL Server dialect, through the SQL Server stand-in) with every {TypeName} replaced by that type's
        /// rows. loadAllData: SELECT fields FROM the report table of T as main, then joins; otherwise joins is the whole FROM
        /// clause (none: SELECT fields alone). filters, groupby and sortby are the WHERE, GROUP BY and ORDER BY bodies; start and
        /// total page the rows. Columns map by alias onto T's properties. TotalResults counts all rows (groups, when grouped); a
        /// countField without groupby counts its distinct values instead.
        /// </summary>
        public async Task<ListResult<T>> GetData<T>(bool loadAllData, string fields, string joins = null, string filters = null, string groupby = null,
            string countField = null, string sortby = null, int start = 0, int? total = null)
        {
            start = Math.Max(start, 0);
            string from = loadAllData ? $" FROM {Database.Source(typeof(T))} main {joins}" : string.IsNullOrWhiteSpace(joins) ? "" : " FROM " + joins;
            string where = string.IsNullOrWhiteSpace(filters) ? "" : " WHERE " + filters;
            string query = "SELECT " + fields + from + where + (string.IsNullOrWhiteSpace(groupby) ? "" : " GROUP BY " + groupby);
            string sql = query + (string.IsNullOrWhiteSpace(sortby) ? "" : " ORDER BY " + sortby)
                + (total != null || start > 0 ? " LIMIT @total OFFSET @start" : "");
            List<T> rows = await Sql.Query(Prepare(sql), r => (T)Database.Read(r, typeof(T)), ("@total", total ?? -1), ("@start", start));
            int count = (start == 0 || rows.Count > 0) && (total == null || rows.Count < total) ? start + rows.Count
                : (await Sql.Query(Prepare(!string.IsNullOrWhiteSpace(countField) && string.IsNullOrWhiteSpace(groupby)
                    ? "SELECT COUNT(DISTINCT " + countField + ")" + from + where : "SELECT COUNT(*) FROM (" + query + ")"), r => Sql.Value<int>(r, 0))).First();
            return new ListResult<T> { Content = new EntityList<T>(rows), TotalResults = count };
        }

        /// <summary>Replaces all stored rows of T's report table with the given rows, in one transaction.</summary>
        public async Task UpdateReport<T>(List<T> rows)
        {
            PropertyInfo[] columns = Database.Columns(typeof(T));
            using (SqliteConnection connection = Database.Open())
            using (SqliteTransaction transaction = connection.BeginTransaction())
            {
                using (SqliteCommand delete = connection.Command("DELETE FROM " + Sql.Table(typeof(T))))
                {
                    await delete.ExecuteNonQueryAsync();
                }
                using (SqliteCommand insert = connection.Command($"INSERT INTO {Sql.Table(typeof(T))} "
                    + $"({string.Join(", ", columns.Select(c => "[" + c.Name + "]"))}) "
                    + $"VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})"))
                {
                    foreach (T row in rows ?? new List<T>())
                    {
                        insert.Parameters.Clear();
                        for (int i = 0; i < columns.Length; i++)
                        {
                            insert.Parameter("@p" + i, columns[i].GetValue(row));
                        }
                        await insert.ExecuteNonQueryAsync();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>Records now (UTC) as the last refresh of a report type (by short name).</summary>
        public Task UpdateLastReportTime(Type reportType)
        {
            string table = Sql.Table(typeof(ReportTime));
            return Sql.Execute($"BEGIN IMMEDIATE; DELETE FROM {table} WHERE [ReportType] = @type; "
                + $"INSERT INTO {table} ([ReportType], [LastRefresh]) VALUES (@type, @now); COMMIT;",
                ("@type", reportType.Name), ("@now", DateTime.UtcNow));
        }

        public async Task<EntityList<ReportTime>> GetReportGenerationTimes()
        {
            return new EntityList<ReportTime>(await Sql.Query(
                $"SELECT [ReportType], MAX([LastRefresh]) FROM {Sql.Table(typeof(ReportTime))} GROUP BY [ReportType]",
                r => new ReportTime { ReportType = Sql.Value<string>(r, 0), LastRefresh = Sql.Value<DateTime?>(r, 1) }));
        }

        /// <summary>The given SQL Server SQL made runnable: known placeholders outside string literals replaced, numbers parted from words, then translated.</summary>
        private static string Prepare(string sql)
        {
            return SqlServerConnection.Translate(Placeholder.Replace(sql, m => m.Groups[1].Success ? Rows(m.Groups[1].Value) ?? m.Value
                : char.IsDigit(m.Value[0]) ? m.Value + " " : m.Value));
        }

        /// <summary>
        /// The rows a {TypeName} placeholder stands for. A data type keeps a row per saved version, and relationships a row per
        /// saved parent version, while the given SQL joins some of them (progress, assignments, signatures, responses, a member's
        /// roles and manager) without pinning a version: so only the rows of a current (latest or published) version are given,
        /// one per entity or link for the types that are not published separately.
        /// </summary>
        private static string Rows(string shortName)
        {
            Type type = Database.TypeByName(shortName);
            if (type == null)
            {
                return null;
            }

            string version = type == typeof(Relationship) ? "ParentVersion" : typeof(DataEntity).IsAssignableFrom(type) ? "Version" : null;
            return version == null ? Database.Source(type)
                : $"(SELECT * FROM {Database.Source(type)} WHERE [{version}] IN (SELECT [LatestVersion] FROM [Status] "
                    + "UNION SELECT [PublishedVersion] FROM [Status]))";
        }
    }
}
