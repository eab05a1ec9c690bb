/*
 * Rebuilds the course statistics report with one row per non-deleted course at its latest version.
 * Each row carries the course's LastUpdated and like count, counts of its live lessons and
 * questions, and its publication date. Each of these figures is computed by a correlated subquery
 * against that course's id.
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
    public class CourseStatisticsRefresher : IReportRefresher {
        
        /// <summary>
        /// DatePublished is the LastUpdated of the course row whose version equals the status's
        /// PublishedVersion, which can be older than the latest version that supplies LastUpdated.
        /// It is null when no row matches the published version.
        /// </summary>
        public async Task Refresh(IControllerServiceCollection services) {
            // NumLessons counts distinct latest-version, non-deleted lessons linked to the course
            // through a 'Children' relationship. The relationship join ignores versions, so the
            // same lesson can match more than once, and COUNT(DISTINCT) counts it once.
            // NumQuestions follows 'Questions' relationships from questions to such lessons, so a
            // question counts toward every course whose lessons hold it. NumComments is always 0.
            ListResult<CourseStatisticsReport> stats = await services.EntityService.GetData<CourseStatisticsReport>(false, $@"
	                    course.[Id] [CourseId],
                        course.[LastUpdated],
                        (
                            SELECT COUNT(DISTINCT lesson.[Id])
                            FROM {services.ReportService.TableFromType(typeof(Lesson))} lesson
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} lessonstatus on lessonstatus.[EntityId] = lesson.[Id] AND lessonstatus.[Deleted] = 0 AND lesson.[Version] = lessonstatus.[LatestVersion]
                            INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} lessonrelation ON 
                                lessonrelation.[ChildId] = lesson.[Id] AND                            
                                lessonrelation.[ParentId] = course.[Id] AND
                                lessonrelation.[ParentProperty] = 'Children'
                        ) [NumLessons],
                        (
                            SELECT COUNT(DISTINCT question.[Id])
                            FROM {services.ReportService.TableFromType(typeof(Question))} question
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} questionstatus on questionstatus.[EntityId] = question.[Id] AND questionstatus.[Deleted] = 0 AND question.[Version] = questionstatus.[LatestVersion]
                            INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} questionrelation ON questionrelation.[ChildId] = question.[Id] AND questionrelation.[ParentProperty] = 'Questions'
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} lessonstatus ON lessonstatus.[EntityId] = questionrelation.[ParentId] AND lessonstatus.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(Lesson))} lesson ON lessonstatus.[EntityId] = lesson.[Id] AND lessonstatus.[LatestVersion] = lesson.[Version]
                            INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} lessonrelation ON 
                                lessonrelation.[ChildId] = lesson.[Id] AND                            
                                lessonrelation.[ParentId] = course.[Id] AND
                                lessonrelation.[ParentProperty] = 'Children'
                        ) [NumQuestions],
                        course.[Likes] [NumLikes],
                        0 [NumComments],
                        (
                            SELECT TOP 1 publishedcourse.[LastUpdated]
                            FROM {services.ReportService.TableFromType(typeof(Course))} publishedcourse
                            WHERE coursestatus.[EntityId] = publishedcourse.[Id] AND coursestatus.[PublishedVersion] = publishedcourse.[Version]
                        ) [DatePublished]
                        ",
                        $@"
	                    {services.ReportService.TableFromType(typeof(Course))} course
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} coursestatus ON coursestatus.[EntityId] = course.[Id] AND coursestatus.[Deleted] = 0 AND course.[Version] = coursestatus.[LatestVersion]
                        ");

            // All rows go to UpdateReport in one list.
            await services.EntityService.UpdateReport<CourseStatisticsReport>(stats.Content.ToList());
        }

    }



}
