/*
 * Rebuilds the learning report with one row per member and assigned course or article, including
 * items reached through an assigned collection. Each row carries completion, due date, time taken,
 * score and the item's place in the collection. It uses the same assignment-to-collection
 * expansion as the assigned learning progress query, but adds timing and ordering columns and
 * filters out rows where nothing was resolved.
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
    public class LearningRefresher : IReportRefresher {
        
        /// <summary>
        /// The filter keeps a row only when a course or article was found, either directly or
        /// through the collection. For example, a collection item that is neither a live course nor
        /// a live article at its latest version leaves both ids null and is dropped. Progress and
        /// signature rows are matched per member against either the direct id or the collection
        /// item's id.
        /// </summary>
        public async Task Refresh(IControllerServiceCollection services) {
            // PercentComplete is the course progress value, else 1 when any signature row matched
            // the article, else 0. Duration is the minutes between DateStarted and DateCompleted
            // and is null unless both are set. DateCompleted prefers the course completion and
            // falls back to the signing date, so an article row reports when it was signed.
            // SortOrder comes from the collection relationship and is null for assignments without
            // a collection.
            ListResult<LearningReport> assignments = await services.EntityService.GetData<LearningReport>(false, $@"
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
	                (
		                CASE
			                WHEN progress.[PercentComplete] IS NOT NULL
			                THEN progress.[PercentComplete]
			                WHEN signature.[Id] IS NOT NULL
                            THEN 1
                            ELSE 0
		                END
	                ) [PercentComplete],
                    assignment.[DueDate],
                    DATEDIFF(minute, progress.[DateStarted], progress.[DateCompleted]) [Duration],
                    (
                        CASE
                            WHEN progress.[DateCompleted] IS NOT NULL
                            THEN progress.[DateCompleted]
                            ELSE signature.[DateSigned]
                        END
                    ) [DateCompleted],
                    progress.[FinalScore],
                    collectionrelation.[SortOrder]
                    ",
                    $@"
	                    {services.ReportService.TableFromType(typeof(Assignment))} assignment
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} assignmentstatus ON assignmentstatus.[EntityId] = assignment.[Id] AND assignmentstatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} collectionstatus ON collectionstatus.[EntityId] = assignment.[CollectionId] AND collectionstatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Collection))} collection ON collectionstatus.[EntityId] = collection.[Id] AND collectionstatus.[LatestVersion] = collection.[Version]
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Relationship))} collectionrelation ON collectionrelation.[ParentId] = collection.[Id] AND collectionrelation.[ParentProperty] = 'Items'
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} coursestatus ON coursestatus.[EntityId] = collectionrelation.[ChildId] AND coursestatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Course))} course ON coursestatus.[EntityId] = course.[Id] AND coursestatus.[LatestVersion] = course.[Version]
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} articlestatus ON articlestatus.[EntityId] = collectionrelation.[ChildId] AND articlestatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Article))} article ON articlestatus.[EntityId] = article.[Id] AND articlestatus.[LatestVersion] = article.[Version]
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(CourseProgress))} progress ON progress.[MemberId] = assignment.[MemberId] AND (assignment.[CourseId] = progress.[CourseId] OR course.[Id] = progress.[CourseId])
                        LEFT JOIN {services.ReportService.TableFromType(typeof(Signature))} signature ON signature.[MemberId] = assignment.[MemberId] AND (assignment.[ArticleId] = signature.[EntityId] OR article.[Id] = signature.[EntityId])
                        ",
                    $@"assignment.[CourseId] IS NOT NULL OR (assignment.[CollectionId] IS NOT NULL AND course.[Id] IS NOT NULL) OR assignment.[ArticleId] IS NOT NULL OR (assignment.[CollectionId] IS NOT NULL AND article.[Id] IS NOT NULL)");

            // The full list goes to UpdateReport in one call.
            await services.EntityService.UpdateReport<LearningReport>(assignments.Content.ToList());
        }

    }



}
