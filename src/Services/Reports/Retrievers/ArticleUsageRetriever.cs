/*
 * Builds a single summary row of article counts: all current articles, those whose current version
 * is the published one, those never published, and the likes and dislikes on them. Each count is a
 * separate scalar subquery in the column list. So only a column list reaches the entity service,
 * with no join, where, order or paging parts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Services.Reports.Retrievers
{
    public class ArticleUsageRetriever : ReportRetriever<ArticleUsageReport>
    {
        /// <summary>
        /// Only the like and dislike counts go through GetRoleSql, so a roles filter narrows those
        /// two figures alone. Even without roles, its member join leaves out reactions by deleted
        /// members.
        /// </summary>
        public override async Task<ListResult<ArticleUsageReport>> Retrieve(IControllerServiceCollection services, IQueryCollection query)
        {
            // A missing period, or '12months', limits every count to articles updated since
            // today's UTC midnight one year ago. Any other value counts all time. The limit tests
            // the article's LastUpdated, not the time of the reaction.
            var lastYear = !query.ContainsKey("period") || query["period"].First() == "12months";

            // PublishedCount counts article rows whose version equals the published version.
            // UnpublishedCount needs a status with no published version at all. So an article with
            // a newer draft over a published version adds to Count and PublishedCount, but not to
            // UnpublishedCount. Reactions count only in their latest version, so a member who
            // switched from like to dislike adds only to DislikedCount.
            return await services.EntityService.GetData<ArticleUsageReport>(false, $@"
                        (
                            SELECT COUNT(*)
                            FROM {services.ReportService.TableFromType(typeof(Article))} article
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} articlestatus ON articlestatus.[EntityId] = article.[Id] AND articlestatus.[Deleted] = 0
                            WHERE article.[Version] = articlestatus.[LatestVersion]
                            {(lastYear ? $@"
                            AND article.[LastUpdated] >= '{DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")}'" : string.Empty)}
                        ) [Count],
                        (
                            SELECT COUNT(*)
                            FROM {services.ReportService.TableFromType(typeof(Article))} article
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} articlestatus ON articlestatus.[EntityId] = article.[Id] AND articlestatus.[Deleted] = 0
                            WHERE article.[Version] = articlestatus.[PublishedVersion]
                            {(lastYear ? $@"
                            AND article.[LastUpdated] >= '{DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")}'" : string.Empty)}
                        ) [PublishedCount],
                        (
                            SELECT COUNT(*)
                            FROM {services.ReportService.TableFromType(typeof(Article))} article
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} articlestatus ON articlestatus.[EntityId] = article.[Id] AND articlestatus.[Deleted] = 0
                            WHERE article.[Version] = articlestatus.[LatestVersion] AND articlestatus.[PublishedVersion] IS NULL
                            {(lastYear ? $@"
                            AND article.[LastUpdated] >= '{DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")}'" : string.Empty)}
                        ) [UnpublishedCount],
                        (
                            SELECT COUNT(*)
                            FROM {services.ReportService.TableFromType(typeof(Article))} article
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} articlestatus ON articlestatus.[EntityId] = article.[Id] AND articlestatus.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(ContentInteraction))} interaction ON interaction.[ContentId] = article.[Id]
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} interactionstatus ON interactionstatus.[EntityId] = interaction.[Id] AND interactionstatus.[Deleted] = 0
                            {GetRoleSql(services, query, "interaction.[MemberId]")}
                            WHERE article.[Version] = articlestatus.[LatestVersion] AND interaction.[Liked] = 1 AND interaction.[Version] = interactionstatus.[LatestVersion]
                            {(lastYear ? $@"
                            AND article.[LastUpdated] >= '{DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")}'" : string.Empty)}
                        ) [LikedCount],
                        (
                            SELECT COUNT(*)
                            FROM {services.ReportService.TableFromType(typeof(Article))} article
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} articlestatus ON articlestatus.[EntityId] = article.[Id] AND articlestatus.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(ContentInteraction))} interaction ON interaction.[ContentId] = article.[Id]
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} interactionstatus ON interactionstatus.[EntityId] = interaction.[Id] AND interactionstatus.[Deleted] = 0
                            {GetRoleSql(services, query, "interaction.[MemberId]")}
                            WHERE article.[Version] = articlestatus.[LatestVersion] AND interaction.[Liked] = 0 AND interaction.[Version] = interactionstatus.[LatestVersion]
                            {(lastYear ? $@"
                            AND article.[LastUpdated] >= '{DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")}'" : string.Empty)}
                        ) [DislikedCount]
                        ");
        }
    }
}
