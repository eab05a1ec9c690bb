/*
 * Rebuilds the course completion trend report with one row per completed course progress record,
 * carrying its member, course, completion date and final score straight from the progress table.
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
    public class CourseCompletionTrendRefresher : IReportRefresher {
        
        public async Task Refresh(IControllerServiceCollection services) {
            // Only progress records with a non-deleted status and a DateCompleted survive, so
            // unfinished attempts are dropped by the filter. No version check is applied to
            // progress rows.
            ListResult<CourseCompletionTrendReport> completions = await services.EntityService.GetData<CourseCompletionTrendReport>(false, @"
                    progress.[MemberId],
	                progress.[CourseId],
                    progress.[DateCompleted],
                    progress.[FinalScore]
                    ",
                    $@"
	                    {services.ReportService.TableFromType(typeof(CourseProgress))} progress
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} progressstatus ON progressstatus.[EntityId] = progress.[Id] AND progressstatus.[Deleted] = 0
                        ",
                    @"
                    progress.[DateCompleted] IS NOT NULL
                    ");

            await services.EntityService.UpdateReport<CourseCompletionTrendReport>(completions.Content.ToList());
        }

    }



}
