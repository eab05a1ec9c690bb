/*
 * Supplies the pieces of SQL text that each report retriever splices into its query: paging
 * numbers, a checked sort column and direction, a LIKE search clause, member and role joins, and
 * date buckets. Each helper reads only the first value of its query-string key. When a key is
 * absent or malformed, the helper falls back to a default instead of throwing. Subclasses build
 * column, join, where and order fragments from these helpers and pass them to the entity service
 * in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Lms;
using Garmerio.API.Models.Lxp;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Files;
using Garmerio.Core.Models.System;
using Garmerio.Core.Services;
using Halide;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Garmerio.API.Models.Payment;
using Garmerio.API.Models.User;
using Garmerio.API.Models.User.Role;

namespace Garmerio.API.Services.Reports
{
    public abstract class ReportRetriever<T>
    {
        /// <summary>
        /// Each subclass builds its own SQL from the query string and returns the rows the entity
        /// service produces.
        /// </summary>
        public abstract Task<ListResult<T>> Retrieve(IControllerServiceCollection services, IQueryCollection query);

        /// <summary>
        /// Gives the row offset for paging. A missing key, or text such as 'abc', gives 0.
        /// </summary>
        protected int Start(IQueryCollection query)
        {
            return query.ContainsKey("start") &&
                   int.TryParse(query["start"].First(), out var start) ? start : 0;
        }
        
        /// <summary>
        /// Gives the page size. It is null when the key is absent or not an integer, and subclasses
        /// pass it through unchanged.
        /// </summary>
        protected int? Total(IQueryCollection query)
        {
            return query.ContainsKey("total") &&
                   int.TryParse(query["total"].First(), out var total) ? total : (int?)null;
        }

        protected string SortField(IQueryCollection query)
        {
            if (!query.ContainsKey("sort"))
                return null;

            var sort = query["sort"].First();
            // Only word characters, dots and square brackets pass. So 'member.[LastName]' is kept,
            // while 'name desc' or text with quotes or semicolons becomes null and the caller uses
            // its default order.
            return sort != null && Regex.IsMatch(sort, @"^[\w\.\[\]]+$") ? sort : null;
        }

        protected string SortDir(IQueryCollection query)
        {
            var dir = query.ContainsKey("sortdir") ? query["sortdir"].First() : "asc";
            // Any value other than 'desc', in any letter case, gives 'asc'. A missing key also
            // gives 'asc'.
            return string.Equals(dir, "desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";
        }

        /// <summary>
        /// Builds an AND clause that ORs one LIKE test for every column against every
        /// space-separated word. For search 'red car' and columns A and B it yields A LIKE '%red%'
        /// OR A LIKE '%car%' OR B LIKE '%red%' OR B LIKE '%car%'. Without a search key it returns
        /// an empty string.
        /// </summary>
        protected string SearchFilter(IQueryCollection query, params string[] columns)
        {
            if (query.ContainsKey("search"))
            {
                var search = query["search"].First();
                // Runs of spaces give no empty tokens; a blank search stays one empty token, which matches all.
                var tokens = search.Split(' ', StringSplitOptions.RemoveEmptyEntries).DefaultIfEmpty(string.Empty);

                var result = "AND (";
                var first = true;
                foreach (var column in columns)
                {
                    foreach (var token in tokens)
                    {
                        // Backslashes are doubled first, so the escapes added later for % and _
                        // are not doubled again. With ESCAPE '\' the wildcards then match
                        // literally, and doubled quotes keep the word inside the literal. For
                        // example, 50%_off becomes '%50\%\_off%'.
                        result += $@"
                            {(first ? string.Empty : "OR")} {column} LIKE '%{token.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("'", "''")}%' ESCAPE '\'
                            ";

                        first = false;
                    }
                }

                return result + ")";
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns joins that bind the alias member to memberIdField and leave out deleted members.
        /// When roles holds at least one valid GUID, the member must also hold one of those roles
        /// through a non-deleted relation. Entries that fail to parse are skipped, so roles=abc
        /// acts as no filter. A member holding two listed roles matches twice, which repeats each
        /// joined row.
        /// </summary>
        protected string GetRoleSql(IControllerServiceCollection services, IQueryCollection query, string memberIdField)
        {
            var sql = string.Empty;

            if (query.ContainsKey("roles"))
            {
                var ids = query["roles"].First().Split(',');

                var guids = new List<Guid>();
                foreach (var id in ids)
                    if (Guid.TryParse(id, out var guid))
                        guids.Add(guid);

                if (guids.Any())
                {
                    sql = $@"
                        INNER JOIN {services.ReportService.TableFromType(typeof(Member))} member ON member.[Id] = {memberIdField}
                        INNER JOIN {services.ReportService.TableFromType(typeof(Status))} memberstatus ON memberstatus.[EntityId] = member.[Id] AND memberstatus.[Deleted] = 0
                        INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} memberrelation ON memberrelation.[ParentId] = member.[Id]
                        INNER JOIN {services.ReportService.TableFromType(typeof(MemberRole))} memberrole ON 
                            memberrole.[Id] = memberrelation.[ChildId] AND
                            memberrole.[Id] IN ({string.Join(',', guids.Select(r => "'" + r.ToString() + "'").ToArray())})
                        INNER JOIN {services.ReportService.TableFromType(typeof(Status))} memberrolestatus ON 
                            memberrolestatus.[EntityId] = memberrole.[Id] AND 
                            memberrolestatus.[Deleted] = 0
                        ";
                }
            }


            if (!sql.HasValue())
            {
                sql = $@"
                    INNER JOIN {services.ReportService.TableFromType(typeof(Member))} member ON member.[Id] = {memberIdField}
                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} memberstatus ON memberstatus.[EntityId] = member.[Id] AND memberstatus.[Deleted] = 0
                    ";
            }

            return sql;
        }

        protected string GetIntervalString(IQueryCollection query)
        {
            return query.ContainsKey("interval") ? query["interval"].First() : "daily";
        }

        /// <summary>
        /// Returns a SQL expression that moves dateField back to the first day of its bucket. On
        /// day 17 the monthly form subtracts 16 days, and the weekly form steps back to the day SQL
        /// Server counts as weekday 1. An unknown interval is treated as daily.
        /// </summary>
        protected string GetInterval(IQueryCollection query, string dateField)
        {
            switch (GetIntervalString(query))
            {
                case "daily":
                    return "CONVERT(date, " + dateField + ")";
                case "weekly":
                    return "DATEADD(day, 1 - DATEPART(weekday, " + dateField + "), CONVERT(date, " + dateField + "))";
                case "monthly":
                    return "DATEADD(day, 1 - DATEPART(day, " + dateField + "), CONVERT(date, " + dateField + "))";
                case "yearly":
                    return "DATEADD(day, 1 - DATEPART(dayofyear, " + dateField + "), CONVERT(date, " + dateField + "))";
                default:
                    return "CONVERT(date, " + dateField + ")";
            }
        }

        /// <summary>
        /// Gives the start of the first bucket. Daily goes one month back. Weekly goes to the
        /// Sunday seven weeks before this week's Sunday, giving eight buckets. Monthly goes to the
        /// first of the month eleven months back, giving twelve buckets. Yearly goes to January 1
        /// nine years back, giving ten buckets.
        /// </summary>
        protected DateTime GetStartDate(IQueryCollection query)
        {
            switch (GetIntervalString(query))
            {
                case "daily":
                    return DateTime.UtcNow.Date.AddMonths(-1);
                case "weekly":
                    return DateTime.UtcNow.Date.AddDays(-(int)DateTime.UtcNow.DayOfWeek).AddDays(-49);
                case "monthly":
                    return DateTime.UtcNow.Date.AddDays(1 - DateTime.UtcNow.Day).AddMonths(-11);
                case "yearly":
                    return DateTime.UtcNow.Date.AddDays(1 - DateTime.UtcNow.DayOfYear).AddYears(-9);
                default:
                    return DateTime.UtcNow.Date.AddMonths(-1);
            }
        }

        /// <summary>
        /// Gives the start of the last bucket: yesterday for daily, otherwise the first day of the
        /// current week, month or year. So the daily window ends before today, while the others
        /// include the current bucket.
        /// </summary>
        protected DateTime GetEndDate(IQueryCollection query)
        {
            switch (GetIntervalString(query))
            {
                case "daily":
                    return DateTime.UtcNow.Date.AddDays(-1);
                case "weekly":
                    return DateTime.UtcNow.Date.AddDays(-(int)DateTime.UtcNow.DayOfWeek);
                case "monthly":
                    return DateTime.UtcNow.Date.AddDays(1 - DateTime.UtcNow.Day);
                case "yearly":
                    return DateTime.UtcNow.Date.AddDays(1 - DateTime.UtcNow.DayOfYear);
                default:
                    return DateTime.UtcNow.Date.AddDays(-1);
            }
        }
    }
}
