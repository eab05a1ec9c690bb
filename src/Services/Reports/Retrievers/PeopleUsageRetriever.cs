/*
 * Returns a single-row people usage summary with four counts. It counts back-office users,
 * members, distinct roles held by members, and type 6 activity entries by members. All four
 * subqueries are built from one format string whose numbered placeholders take table names, the
 * optional one-year date filters and the role SQL. The finished string is passed to GetData with
 * no joins.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Reports;
using Garmerio.API.Models.User;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Services.Reports.Retrievers {
  public class PeopleUsageRetriever : ReportRetriever<PeopleUsageReport> {
    public override async Task<ListResult<PeopleUsageReport>> Retrieve(IControllerServiceCollection services, IQueryCollection query) {
      // The one-year window applies when no period is given or when period is "12months". Any
      // other period value removes both date filters.
      var lastYear = !query.ContainsKey("period") || query["period"].First() == "12months";

      bool loadAllData = false;
      // Every count uses only the latest, non-deleted version of each user row. The role SQL in
      // {5} is placed in the member, team and sign-in counts but not in BackOfficeUserCount, so
      // role filtering never narrows the back-office figure. Because this is a format string, any
      // literal brace added to the SQL must be doubled.
      const string fields = @"
                        (
                            SELECT COUNT(*)
                            FROM {0} userbase
                            INNER JOIN {1} userstatus ON userstatus.[EntityId] = userbase.[Id] AND userstatus.[Deleted] = 0
                            INNER JOIN {2} usertype ON userstatus.[EntityTypeId] = usertype.[EntityTypeId]
                            WHERE userbase.[Version] = userstatus.[LatestVersion] AND usertype.[EntityClass] = 'User'
                            {3}
                        ) [BackOfficeUserCount],
                        (
                            SELECT COUNT(*)
                            FROM {0} userbase
                            INNER JOIN {1} userstatus ON userstatus.[EntityId] = userbase.[Id] AND userstatus.[Deleted] = 0
                            INNER JOIN {2} usertype ON userstatus.[EntityTypeId] = usertype.[EntityTypeId]
                            {5}
                            WHERE userbase.[Version] = userstatus.[LatestVersion] AND usertype.[EntityClass] = 'Member'
                            {3}
                        ) [MemberCount],
                        (
                            SELECT COUNT(DISTINCT rolerelation.[ChildId])
                            FROM {0} userbase
                            INNER JOIN {1} userstatus ON userstatus.[EntityId] = userbase.[Id] AND userstatus.[Deleted] = 0
                            INNER JOIN {2} usertype ON userstatus.[EntityTypeId] = usertype.[EntityTypeId]
                            INNER JOIN {4} rolerelation ON rolerelation.[ParentId] = userbase.[Id] AND rolerelation.[ParentProperty] = 'Roles'
                            {5}
                            WHERE userbase.[Version] = userstatus.[LatestVersion] AND usertype.[EntityClass] = 'Member'
                            {3}
                        ) [TeamCount],
                        (
                            SELECT COUNT(*)
                            FROM {6} activity
                            INNER JOIN {1} userstatus ON userstatus.[EntityId] = activity.[EntityId] AND userstatus.[Deleted] = 0
                            INNER JOIN {2} usertype ON userstatus.[EntityTypeId] = usertype.[EntityTypeId]
                            {5}
                            WHERE activity.[ActivityType] = 6 AND usertype.[EntityClass] = 'Member' {7}
                        ) [SignInCount]
                        ";
      // The argument order must match the placeholder numbers. {3} filters users on DateCreated
      // and {7} filters activity on ActivityDate, both from midnight UTC one year before today.
      // Each is an empty string when the window is off.
      var fieldsString = string.Format(fields, services.ReportService.TableFromType(typeof(UserBase)), services.ReportService.TableFromType(typeof(Status)), services.ReportService.TableFromType(typeof(EntityType)), lastYear ? string.Format("AND userbase.[DateCreated] >= '{0}'", DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")) : string.Empty, services.ReportService.TableFromType(typeof(Relationship)), GetRoleSql(services, query, "userstatus.[EntityId]"), services.ReportService.TableFromType(typeof(ActivityLog)), lastYear ? string.Format("AND activity.[ActivityDate] >= '{0}'", DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")) : string.Empty);
      return await services.EntityService.GetData<PeopleUsageReport>(loadAllData, fieldsString);
    }
  }
}
