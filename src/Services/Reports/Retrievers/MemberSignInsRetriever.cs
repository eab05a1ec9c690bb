/*
 * Counts member sign-ins per day, week, month or year for a chart. One grouped query buckets login
 * activity of Member entities by GetInterval between GetStartDate and today's UTC midnight. Empty
 * buckets are then added as zero rows by stepping from GetStartDate to GetEndDate, and the list is
 * re-sorted by date because those additions land at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Services.Reports.Retrievers
{
    public class MemberSignInsRetriever : ReportRetriever<MemberSignInsReport>
    {
        public override async Task<ListResult<MemberSignInsReport>> Retrieve(
            IControllerServiceCollection services,
            IQueryCollection query)
        {
            // Selection, grouping and ordering share the same GetInterval expression over
            // activity.[ActivityDate], so each Date returned is a bucket value. The upper bound is
            // exclusive, so today's sign-ins are not counted.
            var report = await services.EntityService.GetData<MemberSignInsReport>(
                false,
                $@"
                        COUNT(*) [NumSignins], 
                        {GetInterval(query, "activity.[ActivityDate]")} [Date]
                        ",
                $@"
                        {services.ReportService.TableFromType(typeof(ActivityLog))} activity
                        INNER JOIN {services.ReportService.TableFromType(typeof(Status))} userstatus ON userstatus.[EntityId] = activity.[EntityId] AND userstatus.[Deleted] = 0
                        INNER JOIN {services.ReportService.TableFromType(typeof(EntityType))} usertype ON userstatus.[EntityTypeId] = usertype.[EntityTypeId]
                        {GetRoleSql(services, query, "activity.[UserId]")}
                        ",
                $@"
                        activity.[ActivityDate] >= '{GetStartDate(query).ToString("yyyy-MM-dd HH:mm:ss")}' AND 
                        activity.[ActivityDate] < '{DateTime.UtcNow.Date.ToString("yyyy-MM-dd HH:mm:ss")}' AND
                        activity.[ActivityType] = {(int)ActivityLogType.UserLogin} AND
                        usertype.[EntityClass] = 'Member'
                        ",
                GetInterval(query, "activity.[ActivityDate]"), //groupby
                GetInterval(query, "activity.[ActivityDate]"),
                GetInterval(query, "activity.[ActivityDate]"), //order by
                0);

            // Fill in the holes on days where there weren't any sign-ins
            var currentDate = GetStartDate(query);

            // The end date is inclusive: with a daily interval and the start equal to the end,
            // exactly one date is checked.
            while (currentDate <= GetEndDate(query))
            {
                // A date is added only when no returned row has exactly that Date, and the new row
                // sets nothing but Date, leaving NumSignins at its default. The cast requires
                // Content to be a List.
                if (!report.Content.Any(d => d.Date == currentDate))
                {
                    ((List<MemberSignInsReport>)report.Content).Add(new MemberSignInsReport()
                    {
                        Date = currentDate,
                    });
                }

                switch (GetIntervalString(query))
                {
                    case "daily":
                        currentDate = currentDate.AddDays(1);
                        break;
                    case "weekly":
                        currentDate = currentDate.AddDays(7);
                        break;
                    case "monthly":
                        currentDate = currentDate.AddMonths(1);
                        break;
                    case "yearly":
                        currentDate = currentDate.AddYears(1);
                        break;
                }
            }

            // TotalResults is taken after filling, so it counts padded rows too.
            report.TotalResults = report.Content.Count();

            // Sorting is needed because padded rows were appended after the database rows, which
            // were ordered by bucket.
            report.Content = report.Content
                .OrderBy(s => s.Date)
                .ToList();

            return report;
        }
    }
}
