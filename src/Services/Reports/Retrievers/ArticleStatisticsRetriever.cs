/*
 * Returns a page of statistics rows, each joined to the current version of a non-deleted article.
 * Rows can be filtered by search words across five article columns and by an exact category. By
 * default only rows updated in the last twelve months are kept.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Halide;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Services.Reports.Retrievers
{
    public class ArticleStatisticsRetriever : ReportRetriever<ArticleStatisticsReport>
    {
        public override async Task<ListResult<ArticleStatisticsReport>> Retrieve(IControllerServiceCollection services, IQueryCollection query)
        {
            // The category must match exactly. Single quotes in it are doubled so the value stays
            // inside the SQL literal.
            var category = query.ContainsKey("category") ? query["category"].First() : null;
            // The year limit is on unless period is given with a value other than '12months'.
            var lastYear = !query.ContainsKey("period") || query["period"].First() == "12months";

            // The condition 1=1 lets every optional fragment start with AND. The cutoff is today's
            // UTC midnight minus one year, written as a SQL literal. Without a valid sort field,
            // rows are ordered by article name, and Start and Total page the result.
            return await services.EntityService.GetData<ArticleStatisticsReport>(true, $@"
                    main.[ArticleId],
                    article.[Name] [ArticleName],
                    article.[Author],
                    article.[Category],
                    main.[NumLikes],
                    main.[NumDislikes],
                    main.[NumViews],
                    main.[NumComments],
                    main.[DatePublished],
                    main.[LastUpdated]
                    ", $@"
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} articlestatus ON articlestatus.[EntityId] = main.[ArticleId] AND articlestatus.[Deleted] = 0
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Article))} article ON article.[Id] = articlestatus.[EntityId] AND article.[Version] = articlestatus.[LatestVersion]
                        ", $@"
                        1=1
                        {SearchFilter(query, "article.[Name]", "article.[Author]", "article.[Category]", "article.[Tags]", "article.[Excerpt]")}
                        {(category.HasValue() ? $@"
                                AND article.[Category] = '{category.Replace("'", "''")}'
                                " : string.Empty)}
                        {(lastYear ? $@"
                            AND main.[LastUpdated] >= '{DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")}'
                            " : string.Empty)}
                        ", null, null, SortField(query).HasValue() ? SortField(query) + " " + SortDir(query) : "article.[Name]", Start(query), Total(query));
        }
    }
}
