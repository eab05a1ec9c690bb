/*
 * Lists article signature records with member, manager and article names. Results can be narrowed
 * by signed status and a one-year due-date window, and they are sorted and paged from query
 * values. Filters are built as SQL text from "1=1" upwards, and the result is fetched with
 * GetData.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Reports;
using Garmerio.API.Models.User;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Halide;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Services.Reports.Retrievers {
  public class SignatureRetriever : ReportRetriever<SignatureReport> {
    public override async Task<ListResult<SignatureReport>> Retrieve(IControllerServiceCollection services, IQueryCollection query) {
      // A missing type means "all". Any value other than "signed" or "unsigned" adds no signature
      // filter.
      var type = query.ContainsKey("type") ? query["type"].First() : "all";

      var lastYear = !query.ContainsKey("period") || query["period"].First() == "12months";

      bool loadAllData = true;
      const string fields = @"
	                member.[Id] [MemberId],
	                member.[FirstName] [MemberFirstName],
	                member.[LastName] [MemberLastName],
	                manager.[Id] [ManagerId],
	                manager.[FirstName] [ManagerFirstName],
	                manager.[LastName] [ManagerLastName],
                    main.[ArticleId],
                    article.[Name] [ArticleName],
	                main.[DateSigned]
                    ";
      // The article and manager joins are LEFT JOINs, so a signature row stays in the result with
      // NULL names when its article or its 'ReportsTo' manager is missing or deleted.
      var joins = string.Format(
                        @"
                        {0}
	                    LEFT JOIN {1} articlestatus ON articlestatus.[EntityId] = main.[ArticleId] AND articlestatus.[Deleted] = 0
	                    LEFT JOIN {2} article ON article.[Id] = articlestatus.[EntityId] AND article.[Version] = articlestatus.[LatestVersion]
	                    LEFT JOIN {3} managerrelation ON managerrelation.[ParentId] = member.[Id] AND managerrelation.[ParentProperty] = 'ReportsTo'
	                    LEFT JOIN {1} managerstatus ON managerstatus.[EntityId] = managerrelation.[ChildId] AND managerstatus.[Deleted] = 0
	                    LEFT JOIN {4} manager on manager.[Id] = managerstatus.[EntityId] AND manager.[Version] = managerstatus.[LatestVersion]
                        
                        ",
                        GetRoleSql(services, query, "main.[MemberId]"),
                        services.ReportService.TableFromType(typeof(Status)),
                        services.ReportService.TableFromType(typeof(Article)),
                        services.ReportService.TableFromType(typeof(Relationship)),
                        services.ReportService.TableFromType(typeof(Member))
                    );

      // Starting from "1=1" lets every later clause be appended with a leading AND, whether or not
      // any earlier clause was added.
      string activeFilters = "1=1";

      if (type == "signed" || type == "unsigned") {
        // "signed" keeps rows with a DateSigned and "unsigned" keeps rows without one.
        activeFilters += string.Format(
          @"
                            AND main.[DateSigned] IS {0}
                            ", type == "signed" ? "NOT NULL" : "NULL"
        );
      }

      // As in the other reports, the window is on when period is absent or "12months". Here it
      // applies to DueDate, from midnight UTC one year back.
      if (lastYear) {
        activeFilters += string.Format(
          @"
                            AND main.[DueDate] >= '{0}'
                            ", DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")
        );
      }

      // Without a requested sort field, rows are ordered by article name, then member last name,
      // then first name.
      return await services.EntityService.GetData<SignatureReport>(loadAllData, fields, joins, activeFilters, null, null, (SortField(query).HasValue() ? SortField(query) + " " + SortDir(query) : @"
                        article.[Name],
                        member.[LastName],
                        member.[FirstName]
                        "), Start(query), Total(query));
    }
  }
}
