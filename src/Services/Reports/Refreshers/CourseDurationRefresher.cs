/*
 * Rebuilds the course duration report with one row per non-deleted course at its latest version,
 * carrying the average time in minutes that members took to finish it.
 */
using Garmerio.API.Services;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Garmerio.API.Models.Content;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using Garmerio.Core.Models.System;
using Garmerio.Core;

namespace Garmerio.API.Services.Reports.Refreshers {
    public class CourseDurationRefresher : IReportRefresher {
        
        public async Task Refresh(IControllerServiceCollection services) {
            // Each duration is DATEDIFF in minutes between start and completion on a non-deleted
            // progress record. Casting to float before AVG keeps the fraction, so 10 and 15
            // minutes average 12.5 and round to 13 instead of truncating to 12. A course with no
            // finished progress gets a null AverageDuration.
            ListResult<CourseDurationReport> stats = await services.EntityService.GetData<CourseDurationReport>(false, $@"
	                    course.[Id] [CourseId],
                        (
                            SELECT CAST(ROUND(AVG(CAST(DATEDIFF(minute, progress.[DateStarted], progress.[DateCompleted]) AS float)), 0) AS int)
                            FROM {services.ReportService.TableFromType(typeof(CourseProgress))} progress
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} progressstatus ON progressstatus.[EntityId] = progress.[Id] AND progressstatus.[Deleted] = 0
                            WHERE progress.[CourseId] = course.[Id] AND progress.[DateStarted] IS NOT NULL AND progress.[DateCompleted] IS NOT NULL
                        ) [AverageDuration]
                        ",
                        $@"
	                    {services.ReportService.TableFromType(typeof(Course))} course
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} coursestatus ON coursestatus.[EntityId] = course.[Id] AND coursestatus.[Deleted] = 0 AND course.[Version] = coursestatus.[LatestVersion]
                        ");

            await services.EntityService.UpdateReport<CourseDurationReport>(stats.Content.ToList());
        }

    }



}
