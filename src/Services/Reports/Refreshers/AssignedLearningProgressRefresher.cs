/*
 * Rebuilds the assigned learning progress report from one SQL query. The query reads every
 * non-deleted assignment, resolves what each one targets to course and article ids, and works out
 * how far the member has got. It then hands the rows to UpdateReport. An assignment that points at
 * a collection is expanded into one row per collection item, so a single assignment can yield many
 * rows. Table names come from ReportService.TableFromType, so the query follows whatever table
 * each model type maps to.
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
    public class AssignedLearningProgressRefresher : IReportRefresher {
        
        public async Task Refresh(IControllerServiceCollection services) {
            // Course and article ids come from the assignment when it sets them; otherwise they
            // come from a collection 'Items' child that resolves to a non-deleted course or
            // article at its latest version. PercentComplete takes the course progress value, else
            // 1 when the member has a dated signature on the article, else 0; for example, a
            // signed article with no progress row gives 1. There is no filter, so rows where
            // neither id resolves still appear. DISTINCT drops duplicate rows produced by the
            // joins.
            ListResult<AssignedLearningProgressReport> assignments = await services.EntityService.GetData<AssignedLearningProgressReport>(false, $@"
                    DISTINCT
	                assignment.[MemberId],
	                (
		                CASE
			                WHEN assignment.[CourseId] IS NOT NULL
			                THEN assignment.[CourseId]
			                ELSE course.[Id]
		                END
	                ) [CourseId],
	                (
		                CASE
			                WHEN assignment.[ArticleId] IS NOT NULL
			                THEN assignment.[ArticleId]
			                ELSE article.[Id]
		                END
	                ) [ArticleId],
	                assignment.[CollectionId] [CollectionId],
	                (
		                CASE
			                WHEN progress.[PercentComplete] IS NOT NULL
			                THEN progress.[PercentComplete]
							WHEN signature.[DateSigned] IS NOT NULL
							THEN 1
			                ELSE 0
		                END
	                ) [PercentComplete]
                    ",
                    $@"
	                    {services.ReportService.TableFromType(typeof(Assignment))} assignment
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} assignmentstatus ON assignmentstatus.[EntityId] = assignment.[Id] AND assignmentstatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} collectionstatus ON collectionstatus.[EntityId] = assignment.[CollectionId] AND collectionstatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Collection))} collection ON collectionstatus.[EntityId] = collection.[Id] AND collectionstatus.[LatestVersion] = collection.[Version]
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Relationship))} collectionrelation ON collectionrelation.[ParentId] = collection.Id AND collectionrelation.[ParentProperty] = 'Items'
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} coursestatus ON coursestatus.[EntityId] = collectionrelation.[ChildId] AND coursestatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Course))} course ON coursestatus.[EntityId] = course.[Id] AND coursestatus.[LatestVersion] = course.[Version]
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(CourseProgress))} progress ON assignment.[MemberId] = progress.[MemberId] AND (assignment.[CourseId] = progress.[CourseId] OR course.[Id] = progress.[CourseId])
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} articlestatus ON articlestatus.[EntityId] = collectionrelation.[ChildId] AND articlestatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Article))} article ON articlestatus.[EntityId] = article.[Id] AND articlestatus.[LatestVersion] = article.[Version]
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Signature))} signature ON assignment.[MemberId] = signature.[MemberId] AND (assignment.[ArticleId] = signature.[EntityId] OR article.[Id] = signature.[EntityId])
                        ");

            // The whole result is materialized with ToList and passed to UpdateReport in one call.
            await services.EntityService.UpdateReport<AssignedLearningProgressReport>(assignments.Content.ToList());
        }

    }



}
