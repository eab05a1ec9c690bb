/*
 * Lists individual member sign-in events, newest first, with the member's name, job title and
 * location. The joins read the activity log, keep entries whose status row is not deleted and
 * resolve that entity's type. The where clause then keeps only login activities for entities whose
 * class is Member. Search, the role filter on the signed-in user, sorting and paging come from the
 * query string.
 */
using System;
using System.Threading.Tasks;
using Garmerio.API.Models.Report;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Garmerio.Core.Models.Web.Results;
using Halide;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Services.Reports.Retrievers
{
    public class MemberSignInDetailRetriever : ReportRetriever<MemberSignInDetailReport>
    {
        public override async Task<ListResult<MemberSignInDetailReport>> Retrieve(
            IControllerServiceCollection services,
            IQueryCollection query)
        {

            // The join text names the activity log table itself as activity, and the role SQL is
            // built for activity.[UserId], the same column returned as MemberId. The activity type
            // is compared with the numeric value of ActivityLogType.UserLogin. The search text
            // follows directly after that condition.
            return await services.EntityService.GetData<MemberSignInDetailReport>(
                false,
                $@"
                    activity.[ActivityDate] [Date],
                    activity.[UserId] [MemberId],
                    member.[FirstName],
                    member.[LastName],
                    member.[JobTitle],
                    member.[Location]
                    ",
                $@"
                        {services.ReportService.TableFromType(typeof(ActivityLog))} activity
                        INNER JOIN {services.ReportService.TableFromType(typeof(Status))} userstatus ON userstatus.[EntityId] = activity.[EntityId] AND userstatus.[Deleted] = 0
                        INNER JOIN {services.ReportService.TableFromType(typeof(EntityType))} usertype ON userstatus.[EntityTypeId] = usertype.[EntityTypeId]
                        {GetRoleSql(services, query, "activity.[UserId]")}
                        ",
                $"usertype.[EntityClass] = 'Member' AND activity.[ActivityType]={(int)ActivityLogType.UserLogin} " +
                SearchFilter(query, "member.[FirstName]", "member.[LastName]", "member.[JobTitle]", "member.[Location]")
                ,
                sortby: SortField(query).HasValue() ? SortField(query) + " " + SortDir(query) : "activity.[ActivityDate] DESC", // sortby
                start: Start(query),
                total: Total(query)
            );
        }


    }
}
