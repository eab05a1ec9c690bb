/*
 * Returns new member signup counts grouped into time buckets between the query's start and end
 * dates. The SQL groups activity rows by the interval expression. A loop then walks the same range
 * in interval steps and inserts an empty row for each bucket the database returned nothing for.
 * The final list is sorted by date, and its count becomes TotalResults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Garmerio.Core.Services;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Services.Reports.Retrievers {
  public class NewMemberSignupsRetriever : ReportRetriever<NewMemberSignupsReport> {
    public override async Task<ListResult<NewMemberSignupsReport>> Retrieve(IControllerServiceCollection services, IQueryCollection query) {
      bool loadAllData = false;
      // GetInterval turns the activity date into the bucket value that each row's Date holds. The
      // gap-filling loop later compares against those same values.
      var fields = $@"
                        COUNT(*) [NumSignups], 
                        {GetInterval(query, "activity.[ActivityDate]")} [Date]
                        ";
      var joins = $@"
                        {services.ReportService.TableFromType(typeof(ActivityLog))} activity
                        INNER JOIN {services.ReportService.TableFromType(typeof(Status))} userstatus ON userstatus.[EntityId] = activity.[EntityId] AND userstatus.[Deleted] = 0
                        INNER JOIN {services.ReportService.TableFromType(typeof(EntityType))} usertype ON userstatus.[EntityTypeId] = usertype.[EntityTypeId]
                        {GetRoleSql(services, query, "activity.[UserId]")}
                        ";

      // Placeholders {0} and {1} take the start date and the current UTC date. The upper bound is
      // exclusive, so activity from the current UTC day is not counted.
      const string filters = @"
                        activity.[ActivityDate] >= '{0}' AND 
                        activity.[ActivityDate] < '{1}' AND
                        activity.[ActivityType] = 5 AND
                        usertype.[EntityClass] = 'Member'
                        ";

      var data = await services.EntityService.GetData<NewMemberSignupsReport>(loadAllData, fields, joins, string.Format(filters, GetStartDate(query).ToString("yyyy-MM-dd HH:mm:ss"), DateTime.UtcNow.Date.ToString("yyyy-MM-dd HH:mm:ss")), GetInterval(query, "activity.[ActivityDate]"), GetInterval(query, "activity.[ActivityDate]"), GetInterval(query, "activity.[ActivityDate]"));

      // Gap filling only works if the stepping below lands exactly on the bucket values the SQL
      // produces, because matching uses plain DateTime equality.
      var currentDate = GetStartDate(query);

      while (currentDate <= GetEndDate(query)) {
        // The cast requires Content to be a List, otherwise an InvalidCastException is thrown.
        // Added rows carry only Date, so NumSignups keeps its default. For example, with a monthly
        // interval and rows only for the third month, the first two months get empty rows.
        if (!data.Content.Any(d => d.Date == currentDate)) {
          ((List<NewMemberSignupsReport>)data.Content).Add(new NewMemberSignupsReport() {
            Date = currentDate
          });
        }

        // Each recognised interval string advances currentDate by its own calendar unit. Monthly
        // and yearly steps use AddMonths and AddYears, so month lengths and leap years are
        // handled.
        switch (GetIntervalString(query)) {
          case "daily":
            currentDate = currentDate.AddDays(1);
            break;
          case "weekly":
            currentDate = currentDate.AddDays(7);
            break;
          case "monthly":
            currentDate = currentDate.AddMonths(1);
            break;
          case "yearly":
            currentDate = currentDate.AddYears(1);
            break;
          // An unrecognised interval leaves currentDate unchanged.
          default:
            break;
        }
      }

      // The count is taken after gap filling, so it includes the empty buckets.
      data.TotalResults = data.Content.Count();
      data.Content = data.Content.OrderBy(s => s.Date).ToList();

      return data;
    }

  }
}
