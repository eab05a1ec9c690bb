/*
 * Returns one row of course summary figures, each computed by its own scalar subquery: the total
 * number of courses, the published courses, the courses never published, the likes and the average
 * completion time. Every subquery joins each course to a status row that is not deleted. All five
 * share one optional filter on the course's last update time, chosen from the period parameter.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Services.Reports.Retrievers
{
    public class CourseUsageRetriever : ReportRetriever<CourseUsageReport>
    {
        public override async Task<ListResult<CourseUsageReport>> Retrieve(
            IControllerServiceCollection services,
            IQueryCollection query)
        {
            //period=12months
            //12 months is the default-- only include content updated in the last 12 months, unless another period is given
            bool is12Months = !query.ContainsKey("period") || query["period"].First() == "12months"; //defaults to 12 months
            // Any period value other than 12months, including an empty one, drops the filter so
            // courses of every age are counted. The cutoff is today's UTC midnight minus one year,
            // and the >= comparison keeps a course updated exactly at the cutoff.
            string periodFilter = is12Months
                ? $"AND course.[LastUpdated] >= '{DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")}'"
                : string.Empty;

            // Count and AverageCompletionTime use the latest version of each course, and
            // PublishedCount matches on the published version instead. UnpublishedCount keeps
            // latest versions whose PublishedVersion is null. LikedCount keeps only the latest
            // undeleted version of each interaction with Liked = 1 and puts the role SQL for
            // interaction.[MemberId] between the joins and the WHERE. It counts interaction rows,
            // so a course liked by three members adds three. No where, grouping, sort or paging
            // arguments are passed.
            return await services.EntityService.GetData<CourseUsageReport>(
                false,
                $@"
                        (
                            SELECT COUNT(*)
                            FROM {services.ReportService.TableFromType(typeof(Course))} course
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} coursestatus ON coursestatus.[EntityId] = course.[Id] AND coursestatus.[Deleted] = 0
                            WHERE course.[Version] = coursestatus.[LatestVersion]
                            {periodFilter}
                        ) [Count],
                        (
                            SELECT COUNT(*)
                            FROM {services.ReportService.TableFromType(typeof(Course))} course
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} coursestatus ON coursestatus.[EntityId] = course.[Id] AND coursestatus.[Deleted] = 0
                            WHERE course.[Version] = coursestatus.[PublishedVersion]
                            {periodFilter}
                        ) [PublishedCount],
                        (
                            SELECT COUNT(*)
                            FROM {services.ReportService.TableFromType(typeof(Course))} course
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} coursestatus ON coursestatus.[EntityId] = course.[Id] AND coursestatus.[Deleted] = 0
                            WHERE course.[Version] = coursestatus.[LatestVersion] AND coursestatus.[PublishedVersion] IS NULL
                            {periodFilter}
                        ) [UnpublishedCount],
                        (
                            SELECT COUNT(*)
                            FROM {services.ReportService.TableFromType(typeof(Course))} course
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} coursestatus ON coursestatus.[EntityId] = course.[Id] AND coursestatus.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(ContentInteraction))} interaction ON interaction.[ContentId] = course.[Id]
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} interactionstatus ON interactionstatus.[EntityId] = interaction.[Id] AND interactionstatus.[Deleted] = 0
                            {GetRoleSql(services, query, "interaction.[MemberId]")}
                            WHERE course.[Version] = coursestatus.[LatestVersion] AND interaction.[Liked] = 1 AND interaction.[Version] = interactionstatus.[LatestVersion]
                            {periodFilter}
                        ) [LikedCount],
                        (
                            SELECT AVG(course.CompletionTime)
                            FROM {services.ReportService.TableFromType(typeof(Course))} course
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} coursestatus ON coursestatus.[EntityId] = course.[Id] AND coursestatus.[Deleted] = 0
                            WHERE course.[Version] = coursestatus.[LatestVersion]
                            {periodFilter}
                        ) [AverageCompletionTime]
                        "
            );
        }
    }
}
