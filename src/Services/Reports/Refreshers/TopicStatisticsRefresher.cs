/*
 * Rebuilds the topic statistics report by running one SQL query over the topic, status,
 * relationship and post tables, then passing the resulting rows to the entity service's report
 * update. Each row describes one topic that is not deleted, read at its latest version. Refresh
 * runs the query to completion before writing, and the class keeps no state between calls.
 */
using Garmerio.API.Models.Community;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Garmerio.Core.Services;
using System.Linq;
using System.Threading.Tasks;

namespace Garmerio.API.Services.Reports.Refreshers
{
    public class TopicStatisticsRefresher : IReportRefresher
    {
        /// <summary>
        /// Both services come from the passed collection, and the update is awaited only after the
        /// query returns, so a failed query writes nothing.
        /// </summary>
        public async Task Refresh(IControllerServiceCollection services)
        {
            // The select list and the FROM clause are sent as separate strings, with table names
            // built by TableFromType. Like and dislike totals count only posts that are not
            // deleted, at their latest version, and linked through a 'Posts' relationship whose
            // versions match both the post and the topic's current version. SUM over no matching
            // posts yields NULL rather than 0. DatePublished is the LastUpdated value of the
            // topic's published version, and it is NULL when that version row is absent.
            var results = await services.EntityService.GetData<TopicStatisticsReport>(false, $@"
	                    topic.[Id] [TopicId],
                        topic.[LastUpdated],
                        topic.[NumDirectPosts] [NumDiscussions],
                        topic.[NumTotalPosts] [NumPosts],
                        (
                            SELECT SUM(post.[Likes])
                            FROM {services.ReportService.TableFromType(typeof(Post))} post
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} poststatus ON poststatus.[EntityId] = post.[Id] AND poststatus.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} topicrelation ON topicrelation.[ChildId] = post.[Id] AND topicrelation.[ParentProperty] = 'Posts'
                                AND topicrelation.[ChildVersion] = post.[Version] AND topicrelation.[ParentVersion] = topic.[Version]
                            WHERE topicrelation.[ParentId] = topic.[Id] AND post.[Version] = poststatus.[LatestVersion]
                        ) [NumLikes],
                        (
                            SELECT SUM(post.[Dislikes])
                            FROM {services.ReportService.TableFromType(typeof(Post))} post
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} poststatus ON poststatus.[EntityId] = post.[Id] AND poststatus.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} topicrelation ON topicrelation.[ChildId] = post.[Id] AND topicrelation.[ParentProperty] = 'Posts'
                                AND topicrelation.[ChildVersion] = post.[Version] AND topicrelation.[ParentVersion] = topic.[Version]
                            WHERE topicrelation.[ParentId] = topic.[Id] AND post.[Version] = poststatus.[LatestVersion]
                        ) [NumDislikes],
                        (
                            SELECT TOP 1 publishedtopic.[LastUpdated]
                            FROM {services.ReportService.TableFromType(typeof(Topic))} publishedtopic
                            WHERE topicstatus.[EntityId] = publishedtopic.[Id] AND topicstatus.[PublishedVersion] = publishedtopic.[Version]
                        ) [DatePublished]
                        ", $@"
	                    {services.ReportService.TableFromType(typeof(Topic))} topic
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} topicstatus ON topicstatus.[EntityId] = topic.[Id] AND topicstatus.[Deleted] = 0 AND topic.[Version] = topicstatus.[LatestVersion]
                        ");

            // Content is materialised into a list before it is handed to UpdateReport.
            await services.EntityService.UpdateReport(results.Content.ToList());
        }
    }
}
