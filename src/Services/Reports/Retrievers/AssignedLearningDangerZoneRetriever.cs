/*
 * Lists assigned learning progress either per member, with each member's manager, or per role,
 * averaging progress across the role's members. Both modes first join the member through
 * GetRoleSql. The current course and article versions are then attached with LEFT JOINs, so rows
 * that point at only one of them, or at a deleted one, still appear with nulls. One flag picks
 * each fragment, and the fragments go to the entity service with paging from the base class.
 */
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Lms;
using Garmerio.API.Models.Reports;
using Garmerio.API.Models.User;
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Halide;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Services.Reports.Retrievers
{
    public class AssignedLearningDangerZoneRetriever : ReportRetriever<AssignedLearningDangerZoneReport>
    {
        /// <summary>
        /// The alias member, which the role and manager joins use, is created by GetRoleSql, so
        /// those joins must come after it. Rows for deleted members never appear.
        /// </summary>
        public override async Task<ListResult<AssignedLearningDangerZoneReport>> Retrieve(IControllerServiceCollection services, IQueryCollection query)
        {
            // Only group=team switches to the per-role layout. Any other value, or no value, gives
            // one row per assignment with member and manager details.
            var byTeam = query.ContainsKey("group") && query["group"].First() == "team";

            // In team mode, rows are grouped on role, course, article and SortOrder, and
            // PercentComplete is averaged. The role joins follow every Roles relation, so a member
            // in two roles adds to both groups, and a member with no role falls into a null group.
            // In member mode, the manager comes from the ReportsTo relation, so a member with two
            // managers appears once per manager. A custom sort in team mode must name a grouped
            // column. The default orders put course name ahead of article name through the CASE.
            return await services.EntityService.GetData<AssignedLearningDangerZoneReport>(true, byTeam ? $@"
                    role.[Id] [MemberRoleId],
                    role.[Name] [MemberRoleName],
                    course.[Id] [CourseId],
                    course.[Name] [CourseName],
	                course.[CompletionTime],
                    article.[Id] [ArticleId],
                    article.[Name] [ArticleName],
                    AVG(main.[PercentComplete]) [PercentComplete],
                    main.[SortOrder]
                    " : $@"
	                member.[Id] [MemberId],
	                member.[FirstName] [MemberFirstName],
	                member.[LastName] [MemberLastName],
	                member.[JobTitle] [MemberJobTitle],
	                manager.[Id] [ManagerId],
	                manager.[FirstName] [ManagerFirstName],
	                manager.[LastName] [ManagerLastName],
	                manager.[JobTitle] [ManagerJobTitle],
                    main.[CourseId],
                    course.[Name] [CourseName],
	                course.[CompletionTime],
                    main.[ArticleId],
                    article.[Name] [ArticleName],
	                main.[PercentComplete],
	                main.[DueDate],
	                main.[NumRemindersSent],
	                main.[LastReminderSentDate],
                    main.[SortOrder]
                    ", byTeam ? $@"
                        {GetRoleSql(services, query, "main.[MemberId]")}
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} coursestatus ON coursestatus.[EntityId] = main.[CourseId] AND coursestatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Course))} course ON course.[Id] = coursestatus.[EntityId] AND course.[Version] = coursestatus.[LatestVersion]
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} articlestatus ON articlestatus.[EntityId] = main.[ArticleId] AND articlestatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Article))} article ON article.[Id] = articlestatus.[EntityId] AND article.[Version] = articlestatus.[LatestVersion]
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Relationship))} rolerelation ON rolerelation.[ParentId] = member.[Id] AND rolerelation.[ParentProperty] = 'Roles'
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} rolestatus ON rolestatus.[EntityId] = rolerelation.[ChildId] AND rolestatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(MemberRole))} role on role.[Id] = rolestatus.[EntityId] AND role.[Version] = rolestatus.[LatestVersion]
                        
                        " : $@"
                        {GetRoleSql(services, query, "main.[MemberId]")}
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} coursestatus ON coursestatus.[EntityId] = main.[CourseId] AND coursestatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Course))} course ON course.[Id] = coursestatus.[EntityId] AND course.[Version] = coursestatus.[LatestVersion]
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} articlestatus ON articlestatus.[EntityId] = main.[ArticleId] AND articlestatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Article))} article ON article.[Id] = articlestatus.[EntityId] AND article.[Version] = articlestatus.[LatestVersion]
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Relationship))} managerrelation ON managerrelation.[ParentId] = member.[Id] AND managerrelation.[ParentProperty] = 'ReportsTo'
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} managerstatus ON managerstatus.[EntityId] = managerrelation.[ChildId] AND managerstatus.[Deleted] = 0
	                    LEFT JOIN {services.ReportService.TableFromType(typeof(Member))} manager on manager.[Id] = managerstatus.[EntityId] AND manager.[Version] = managerstatus.[LatestVersion]
                        
                        ", null, byTeam ? @"
                    role.[Id],
                    role.[Name],
                    course.[Id],
                    course.[Name],
                    course.[CompletionTime],
                    article.[Id],
                    article.[Name],
                    main.[SortOrder]
                    " : null, null, SortField(query).HasValue() ? SortField(query) + " " + SortDir(query) : byTeam ? @"
                            role.[Name],
                            main.[SortOrder],
                            (
                                CASE
                                    WHEN course.[Name] IS NOT NULL
                                    THEN course.[Name]
                                    ELSE article.[Name]
                                END
                            )
                            " : @"
                            member.[LastName],
                            member.[FirstName],
                            main.[SortOrder],
                            (
                                CASE
                                    WHEN course.[Name] IS NOT NULL
                                    THEN course.[Name]
                                    ELSE article.[Name]
                                END
                            )
                            ", Start(query), Total(query));
        }
    }
}
