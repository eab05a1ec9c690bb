/*
 * Rebuilds a report of assigned learning that is still incomplete and close to, or past, its due
 * date. One SQL statement expands each assignment into the course or article it targets, either
 * directly or through its collection's items. It then works out a completion figure and counts the
 * reminder notifications linked to the assignment. The filter keeps only unfinished work whose
 * warning window has opened. The rows are then passed to UpdateReport.
 */
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Notifications;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models.System;

namespace Garmerio.API.Services.Reports.Refreshers {
  public class AssignedLearningDangerZoneRefresher : IReportRefresher {
    public async Task Refresh(IControllerServiceCollection services) {
      // DISTINCT collapses identical rows that the chain of LEFT JOINs can repeat for the same
      // member, item and reminder figures.
      var data = await services.EntityService.GetData<AssignedLearningDangerZoneReport>(false, $@"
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
                        course.[CompletionTime],
                        (
                            SELECT COUNT(*)
	                        FROM {services.ReportService.TableFromType(typeof(UserNotification))} usernotification
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} usernotificationstatus ON usernotificationstatus.[EntityId] = usernotification.[Id] AND usernotificationstatus.[Deleted] = 0
	                        INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} relatedrelation ON relatedrelation.[ParentId] = usernotification.Id AND relatedrelation.[ParentProperty] = 'RelatedItem'
	                        INNER JOIN {services.ReportService.TableFromType(typeof(Status))} relatedstatus ON relatedstatus.[EntityId] = relatedrelation.[ChildId] AND relatedstatus.[Deleted] = 0
	                        WHERE relatedrelation.[ChildId] = assignment.[Id]                            
                        ) [NumRemindersSent],
                        (
                            SELECT TOP 1 usernotification.[DateCreated]
	                        FROM {services.ReportService.TableFromType(typeof(UserNotification))} usernotification
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} usernotificationstatus ON usernotificationstatus.[EntityId] = usernotification.[Id] AND usernotificationstatus.[Deleted] = 0
	                        INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} relatedrelation ON relatedrelation.[ParentId] = usernotification.Id AND relatedrelation.[ParentProperty] = 'RelatedItem'
	                        INNER JOIN {services.ReportService.TableFromType(typeof(Status))} relatedstatus ON relatedstatus.[EntityId] = relatedrelation.[ChildId] AND relatedstatus.[Deleted] = 0
	                        WHERE relatedrelation.[ChildId] = assignment.[Id]
                            ORDER BY usernotification.[DateCreated] DESC                           
                        ) [LastReminderSentDate],
                        collectionrelation.[SortOrder]
                        ", $@"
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
                        ", @"
                    (
                        (
                            (assignment.[CourseId] IS NOT NULL OR (assignment.[CollectionId] IS NOT NULL AND course.[Id] IS NOT NULL)) AND
                            (progress.[Id] IS NULL OR progress.[DateCompleted] IS NULL)
                        ) 
                        OR
                        (
                            (assignment.[ArticleId] IS NOT NULL OR (assignment.[CollectionId] IS NOT NULL AND article.[Id] IS NOT NULL)) AND
                            signature.[Id] IS NULL
                        )
                    ) AND
                    assignment.[DueDate] IS NOT NULL AND
                    assignment.[DaysToComplete] IS NOT NULL AND
                    getutcdate() > DATEADD(day, assignment.[DaysToComplete] * -.3, assignment.[DueDate])
                    ");

      // The complete result set is handed over as a list.
      await services.EntityService.UpdateReport(data.Content.ToList());
    }
  }
}
