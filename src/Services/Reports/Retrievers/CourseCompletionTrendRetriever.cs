/*
 * Builds a time series of course completions and failures for a chart. Two grouped queries run
 * over the same date window: one counts every completion per interval bucket, and the other counts
 * only those with a final score under 0.8. The code then walks from GetStartDate to GetEndDate in
 * steps chosen by GetIntervalString. Each step yields one row, taking counts from the matching
 * bucket of each query or zero where a query returned none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Services.Reports.Retrievers
{

    public class CourseCompletionTrendRetriever : ReportRetriever<CourseCompletionTrendReport>
    {
        public override async Task<ListResult<CourseCompletionTrendReport>> Retrieve(
            IControllerServiceCollection services,
            IQueryCollection query)
        {
            var i = 0;
            // Both stay null until the loop has run its two passes, so the fill step below must
            // come after the loop.
            IEnumerable<CourseCompletionTrendReport> completions = null;
            IEnumerable<CourseCompletionTrendReport> failures = null;

            // Both passes share a window that runs from GetStartDate up to today's UTC midnight,
            // which is excluded, so records completed today are left out. The completion pass has
            // no score condition, so failed attempts also count toward NumCompletions. The failure
            // pass adds FinalScore < 0.8, so a score of 0.79 counts as a failure and 0.8 does not.
            // Grouping, selection and ordering all use the same GetInterval expression, so each
            // returned DateCompleted is a bucket value.
            while (i < 2) // 0 = num completions, 1 = num failures
            {
                // Get the raw data
                var result = await services.EntityService.GetData<CourseCompletionTrendReport>(
                    true,
                    $@"
                            COUNT(*) [{(i == 0 ? "NumCompletions" : "NumFailures")}], 
                            {GetInterval(query, "main.[DateCompleted]")} [DateCompleted]
                            ",
                    $@"
                            {GetRoleSql(services, query, "main.[MemberId]")}
                            ",
                    $@"
                            main.[DateCompleted] >= '{GetStartDate(query).ToString("yyyy-MM-dd HH:mm:ss")}' AND 
                            main.[DateCompleted] < '{DateTime.UtcNow.Date.ToString("yyyy-MM-dd HH:mm:ss")}'
                            {(i == 1 ? "AND main.[FinalScore] < 0.8" : string.Empty)}
                            ",
                    GetInterval(query, "main.[DateCompleted]"), //groupby
                    GetInterval(query, "main.[DateCompleted]"),
                    GetInterval(query, "main.[DateCompleted]"), //order by
                    0);

                if (i == 0)
                {
                    completions = result.Content;
                }
                else
                {
                    failures = result.Content;
                }

                i++;
            }

            // There might not be results on specific dates, which doesn't work
            // for this chart. We need to have a result for each date, and fill
            // in the details with the results we have
            var report = new ListResult<CourseCompletionTrendReport>()
            {
                Content = new List<CourseCompletionTrendReport>()
            };
            // Rows are matched by exact DateTime equality. A bucket fills a row only when the
            // value GetInterval produced equals a date reached by stepping from GetStartDate;
            // otherwise that row stays at zero.
            var currentDate = GetStartDate(query);

            // The end date is inclusive. With a weekly interval, a start S and an end S plus 20
            // days give rows for S, S plus 7 and S plus 14.
            while (currentDate <= GetEndDate(query))
            {
                var completion = completions.FirstOrDefault(d => d.DateCompleted == currentDate);
                var failure = failures.FirstOrDefault(d => d.DateCompleted == currentDate);

                ((List<CourseCompletionTrendReport>)report.Content).Add(new CourseCompletionTrendReport()
                {
                    DateCompleted = currentDate,
                    NumCompletions = completion == null ? 0 : completion.NumCompletions,
                    NumFailures = failure == null ? 0 : failure.NumFailures
                });

                switch (GetIntervalString(query))
                {
                    case "daily":
                        currentDate = currentDate.AddDays(1);
                        break;
                    case "weekly":
                        currentDate = currentDate.AddDays(7);
                        break;
                    case "monthly":
                        // AddMonths keeps the day of month where the target month has it and
                        // otherwise moves to that month's last day.
                        currentDate = currentDate.AddMonths(1);
                        break;
                    case "yearly":
                        currentDate = currentDate.AddYears(1);
                        break;
                }
            }

            // TotalResults counts the filled rows, not the buckets the database returned.
            report.TotalResults = report.Content.Count();
            return report;
        }
    }
}
