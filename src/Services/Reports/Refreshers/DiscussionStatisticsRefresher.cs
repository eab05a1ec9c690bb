/*
 * Rebuilds the discussion statistics report with one row per top-level discussion post. A post
 * qualifies when it is non-deleted at its latest version, has a 'Member' relationship to a live
 * author, and sits under a topic through a 'Posts' relationship. Replies are also linked through
 * 'Posts', but their parent is a post rather than a topic, so the Topic join drops them. Reply
 * counts, like and dislike totals and last activity are then computed per post by correlated
 * subqueries over its 'Posts' children. A post that matches more than one live topic yields one
 * row per topic, since nothing collapses them.
 */
using Garmerio.API.Services;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Garmerio.API.Models.Community;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using Garmerio.Core.Models.System;
using Garmerio.API.Models.Content;

namespace Garmerio.API.Services.Reports.Refreshers {
    /// <summary>
    /// The class keeps no fields, so each Refresh call queries the database afresh.
    /// </summary>
    public class DiscussionStatisticsRefresher : IReportRefresher {

        /// <summary>
        /// AuthorId is the member's entity id, and the author join only matches the relationship
        /// row whose ChildVersion is that member's latest version and whose ParentVersion is the
        /// post's current version. NumReplies is read from the post's own NumTotalPosts column
        /// rather than counted, so it can differ from the replies the subqueries see. The like and
        /// dislike sums also require the relationship to match both the reply's and the post's
        /// current versions, while the hidden count and LastActivity accept a reply relationship
        /// from any version.
        /// </summary>
        public async Task Refresh(IControllerServiceCollection services) {

            // NumHiddenReplies counts replies whose status is Deleted = 1; the other subqueries
            // use only live replies. NumLikes and NumDislikes add the post's own count to the
            // sum over its replies. When there are no replies, SUM returns null, so COALESCE falls
            // back to the post's count alone. For example, 3 likes plus replies with 2 and 4 gives
            // 9. LastActivity is the newest reply's LastUpdated, or the post's own when it has no
            // live replies.
            ListResult<DiscussionStatisticsReport> stats = await services.EntityService.GetData<DiscussionStatisticsReport>(false, $@"
	                    post.[Id] [DiscussionId],
                        userstatus.[EntityId] [AuthorId],
                        post.[DateCreated],
                        post.[NumTotalPosts] [NumReplies],
                        (
                            SELECT COUNT(DISTINCT post2.[Id])
                            FROM {services.ReportService.TableFromType(typeof(Post))} post2
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} poststatus2 ON poststatus2.[EntityId] = post2.[Id] AND poststatus2.[Deleted] = 1
                            INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} postrelation ON postrelation.[ChildId] = post2.[Id] AND postrelation.[ParentProperty] = 'Posts'
                            WHERE postrelation.[ParentId] = post.[Id] AND post2.[Version] = poststatus2.[LatestVersion]
                        ) [NumHiddenReplies],
                        COALESCE((
                            SELECT SUM(post2.[Likes])
                            FROM {services.ReportService.TableFromType(typeof(Post))} post2
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} poststatus2 ON poststatus2.[EntityId] = post2.[Id] AND poststatus2.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} postrelation ON postrelation.[ChildId] = post2.[Id] AND postrelation.[ParentProperty] = 'Posts'
                                AND postrelation.[ChildVersion] = post2.[Version] AND postrelation.[ParentVersion] = post.[Version]
                            WHERE postrelation.[ParentId] = post.[Id] AND post2.[Version] = poststatus2.[LatestVersion]
                        ) + post.[Likes], post.[Likes]) [NumLikes],
                        COALESCE((
                            SELECT SUM(post2.[Dislikes])
                            FROM {services.ReportService.TableFromType(typeof(Post))} post2
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} poststatus2 ON poststatus2.[EntityId] = post2.[Id] AND poststatus2.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} postrelation ON postrelation.[ChildId] = post2.[Id] AND postrelation.[ParentProperty] = 'Posts'
                                AND postrelation.[ChildVersion] = post2.[Version] AND postrelation.[ParentVersion] = post.[Version]
                            WHERE postrelation.[ParentId] = post.[Id] AND post2.[Version] = poststatus2.[LatestVersion]
                        ) + post.[Dislikes], post.[Dislikes]) [NumDislikes],
                        COALESCE((
                            SELECT TOP 1 post2.[LastUpdated]
                            FROM {services.ReportService.TableFromType(typeof(Post))} post2
                            INNER JOIN {services.ReportService.TableFromType(typeof(Status))} poststatus2 ON poststatus2.[EntityId] = post2.[Id] AND poststatus2.[Deleted] = 0
                            INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} postrelation ON postrelation.[ChildId] = post2.[Id] AND postrelation.[ParentProperty] = 'Posts'
                            WHERE postrelation.[ParentId] = post.[Id] AND post2.[Version] = poststatus2.[LatestVersion]
                            ORDER BY post2.LastUpdated DESC
                        ), post.[LastUpdated]) [LastActivity]
                        ",
                        $@"
	                    {services.ReportService.TableFromType(typeof(Post))} post
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} poststatus ON poststatus.[EntityId] = post.[Id] AND poststatus.[Deleted] = 0 AND post.[Version] = poststatus.[LatestVersion]
                        INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} userrelation ON userrelation.[ParentId] = post.[Id] AND userrelation.[ParentProperty] = 'Member' AND userrelation.[ParentVersion] = post.[Version]
                        INNER JOIN {services.ReportService.TableFromType(typeof(Status))} userstatus ON userstatus.[EntityId] = userrelation.[ChildId] AND userstatus.[LatestVersion] = userrelation.[ChildVersion] and userstatus.[Deleted] = 0                        
                        INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} topicrelation ON topicrelation.[ChildId] = post.[Id] AND topicrelation.[ParentProperty] = 'Posts' AND topicrelation.[ChildVersion] = post.[Version]
                        INNER JOIN {services.ReportService.TableFromType(typeof(Status))} topicstatus ON topicstatus.[EntityId] = topicrelation.[ParentId] AND topicstatus.[LatestVersion] = topicrelation.[ParentVersion] AND topicstatus.[Deleted] = 0
                        INNER JOIN {services.ReportService.TableFromType(typeof(Topic))} topic ON topicstatus.[EntityId] = topic.[Id] AND topicstatus.[LatestVersion] = topic.[Version]
                        ");

            // The rows are materialized with ToList and handed to UpdateReport in one call.
            await services.EntityService.UpdateReport<DiscussionStatisticsReport>(stats.Content.ToList());
        }

    }



}
