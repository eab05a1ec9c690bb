/*
 * Rebuilds the article statistics report from live content tables. Refresh selects one row per
 * article whose latest version is not deleted, counts its type 3 activity rows as views, looks up
 * the timestamp of its published version, and hands the full list to UpdateReport.
 */
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models.System;

namespace Garmerio.API.Services.Reports.Refreshers {
  public class ArticleStatisticsRefresher : IReportRefresher {
    public async Task Refresh(IControllerServiceCollection services) {
      // The status join requires article.[Version] to equal LatestVersion, so each article
      // contributes only its newest version row. DatePublished comes from a second Article row
      // whose Version equals PublishedVersion, and it is NULL when no such row exists.
      var data = await services.EntityService.GetData<ArticleStatisticsReport>(false, $@"
	                    article.[Id] [ArticleId],
                        article.[LastUpdated],
                        article.[NumTotalPosts] [NumComments],
                        article.[Likes] [NumLikes],
                        article.[Dislikes] [NumDislikes],
                        (
                            SELECT COUNT(*)
                            FROM {services.ReportService.TableFromType(typeof(ActivityLog))} activity
                            WHERE activity.[EntityId] = article.[Id] AND activity.[ActivityType] = 3
                        ) [NumViews],
                        (
                            SELECT TOP 1 publishedarticle.[LastUpdated]
                            FROM {services.ReportService.TableFromType(typeof(Article))} publishedarticle
                            WHERE articlestatus.[EntityId] = publishedarticle.[Id] AND articlestatus.[PublishedVersion] = publishedarticle.[Version]
                        ) [DatePublished]
                        ", $@"
	                    {services.ReportService.TableFromType(typeof(Article))} article
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} articlestatus ON articlestatus.[EntityId] = article.[Id] AND articlestatus.[Deleted] = 0 AND article.[Version] = articlestatus.[LatestVersion]
                        ");
      // The whole result is materialised into a list before being passed on, so every row is read
      // before UpdateReport runs.
      await services.EntityService.UpdateReport(data.Content.ToList());
    }
  }
}
