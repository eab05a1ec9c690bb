/*
 * Lists per-topic discussion statistics joined to each topic's latest non-deleted name. The
 * results can be limited to topics updated within the last year and narrowed by a name search, and
 * they are sorted and paged from query values.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Community;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Halide;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Services.Reports.Retrievers {
  public class TopicStatisticsRetriever : ReportRetriever<TopicStatisticsReport> {
    public override async Task<ListResult<TopicStatisticsReport>> Retrieve(IControllerServiceCollection services, IQueryCollection query) {
      var lastYear = !query.ContainsKey("period") || query["period"].First() == "12months";
      
      bool loadAllData = true;
      const string fields = @"
                    main.[TopicId],
                    topic.[Name] [TopicName],
                    main.[NumDiscussions],
                    main.[NumPosts],
                    main.[NumLikes],
                    main.[NumDislikes],
                    main.[DatePublished],
                    main.[LastUpdated]
                    ";
      // INNER JOINs drop any statistics row whose topic is deleted or has no latest-version row.
      var joins = string.Format(
                        @"
	                    INNER JOIN {0} topicstatus ON topicstatus.[EntityId] = main.[TopicId] AND topicstatus.[Deleted] = 0
	                    INNER JOIN {1} topic ON topic.[Id] = topicstatus.[EntityId] AND topic.[Version] = topicstatus.[LatestVersion]
                        ",
                        services.ReportService.TableFromType(typeof(Status)),
                        services.ReportService.TableFromType(typeof(Topic))
                    );

      // SearchFilter is appended straight after these filters with no separator. Its text must
      // therefore carry its own leading AND, or be empty, for the combined clause to remain valid.
      string activeFilters = "1=1";
      string searchFilter = SearchFilter(query, "topic.[Name]");

      // The window is on when period is absent or "12months". It filters on LastUpdated from
      // midnight UTC one year back.
      if (lastYear) {        
        activeFilters += string.Format(
          @"
                            AND main.[LastUpdated] >= '{0}'
                            ", DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")
        );
      }

      // Without a requested sort field, topics are ordered by name.
      return await services.EntityService.GetData<TopicStatisticsReport>(loadAllData, fields, joins, activeFilters + searchFilter, null, null, (SortField(query).HasValue() ? SortField(query) + " " + SortDir(query) : @"topic.[Name]"), Start(query), Total(query));
    }
  }
}
