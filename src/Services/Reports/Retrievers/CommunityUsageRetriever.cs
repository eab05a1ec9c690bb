/*
 * Builds one summary row of community activity: topics, posts placed under topics, posts placed
 * under other posts, and likes and dislikes on posts. Each figure is a separate scalar subquery
 * over the current versions of non-deleted entities. Only the like and dislike counts go through
 * GetRoleSql, so the roles filter narrows those two alone.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Community;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Services.Reports.Retrievers
{
    public class CommunityUsageRetriever : ReportRetriever<CommunityUsageReport>
    {
        /// <summary>
        /// Only a column list reaches the entity service, with no join, where, order or paging
        /// parts. Even without roles, GetRoleSql's member join leaves out reactions by deleted
        /// members.
        /// </summary>
        public override async Task<ListResult<CommunityUsageReport>> Retrieve(IControllerServiceCollection services, IQueryCollection query)
        {
            // Without period, or with '12months', each subquery keeps only topics or posts updated
            // since today's UTC midnight one year ago. The test is on the topic or post itself,
            // not on the reaction.
            var lastYear = !query.ContainsKey("period") || query["period"].First() == "12months";

            // DiscussionCount takes posts whose Posts relation points to a live topic. ReplyCount
            // takes posts whose Posts relation points to a live post, so the two differ only in
            // the parent table joined. COUNT(DISTINCT post.[Id]) stops a post with several
            // matching relation rows from being counted more than once. A post with both kinds of
            // parent adds to both figures. The parent joins require the latest version, so each
            // parent gives one row. Like and dislike counts read each reaction's latest version,
            // so a changed reaction counts once, under its current value.
            return await services.EntityService.GetData<CommunityUsageReport>(false, $@"
                        (
                            SELECT COUNT(*)
                            FROM {services.ReportService.TableFromType(typeof(Topic))} topic
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} topicstatus ON topicstatus.[EntityId] = topic.[Id] AND topicstatus.[Deleted] = 0
                            WHERE topic.[Version] = topicstatus.[LatestVersion]
                            {(lastYear ? $@"
                            AND topic.[LastUpdated] >= '{DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")}'" : string.Empty)}
                        ) [TopicCount],
                        (
                            SELECT COUNT(DISTINCT post.[Id])
                            FROM {services.ReportService.TableFromType(typeof(Post))} post
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} poststatus ON poststatus.[EntityId] = post.[Id] AND poststatus.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} topicrelation ON topicrelation.[ChildId] = post.[Id] AND topicrelation.[ParentProperty] = 'Posts'
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} topicstatus ON topicstatus.[EntityId] = topicrelation.[ParentId] AND topicstatus.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(Topic))} topic ON topicstatus.[EntityId] = topic.[Id] AND topicstatus.[LatestVersion] = topic.[Version]
                            WHERE post.[Version] = poststatus.[LatestVersion]
                            {(lastYear ? $@"
                            AND post.[LastUpdated] >= '{DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")}'" : string.Empty)}
                        ) [DiscussionCount],
                        (
                            SELECT COUNT(DISTINCT post.[Id])
                            FROM {services.ReportService.TableFromType(typeof(Post))} post
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} poststatus ON poststatus.[EntityId] = post.[Id] AND poststatus.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} postrelation ON postrelation.[ChildId] = post.[Id] AND postrelation.[ParentProperty] = 'Posts'
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} poststatus2 ON poststatus2.[EntityId] = postrelation.[ParentId] AND poststatus2.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(Post))} post2 ON poststatus2.[EntityId] = post2.[Id] AND poststatus2.[LatestVersion] = post2.[Version]
                            WHERE post.[Version] = poststatus.[LatestVersion]
                            {(lastYear ? $@"
                            AND post.[LastUpdated] >= '{DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")}'" : string.Empty)}
                        ) [ReplyCount],
                        (
                            SELECT COUNT(*)
                            FROM {services.ReportService.TableFromType(typeof(Post))} post
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} poststatus ON poststatus.[EntityId] = post.[Id] AND poststatus.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(ContentInteraction))} interaction ON interaction.[ContentId] = post.[Id]
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} interactionstatus ON interactionstatus.[EntityId] = interaction.[Id] AND interactionstatus.[Deleted] = 0
                            {GetRoleSql(services, query, "interaction.[MemberId]")}
                            WHERE post.[Version] = poststatus.[LatestVersion] AND interaction.[Liked] = 1 AND interaction.[Version] = interactionstatus.[LatestVersion]
                            {(lastYear ? $@"
                            AND post.[LastUpdated] >= '{DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")}'" : string.Empty)}
                        ) [LikedCount],
                        (
                            SELECT COUNT(*)
                            FROM {services.ReportService.TableFromType(typeof(Post))} post
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} poststatus ON poststatus.[EntityId] = post.[Id] AND poststatus.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(ContentInteraction))} interaction ON interaction.[ContentId] = post.[Id]
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} interactionstatus ON interactionstatus.[EntityId] = interaction.[Id] AND interactionstatus.[Deleted] = 0
                            {GetRoleSql(services, query, "interaction.[MemberId]")}
                            WHERE post.[Version] = poststatus.[LatestVersion] AND interaction.[Liked] = 0 AND interaction.[Version] = interactionstatus.[LatestVersion]
                            {(lastYear ? $@"
                            AND post.[LastUpdated] >= '{DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")}'" : string.Empty)}
                        ) [DislikedCount]
                        ");
        }
    }
}
