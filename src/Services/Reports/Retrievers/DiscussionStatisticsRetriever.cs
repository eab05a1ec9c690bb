/*
 * Lists discussions with their author's name and their reply, hidden reply, like and dislike
 * counts, creation date and last activity. Each row is joined to the latest non-deleted version of
 * its post for the title. The query string controls the role filter on the author, text search, a
 * default twelve-month activity window, sorting and paging.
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

namespace Garmerio.API.Services.Reports.Retrievers
{
    public class DiscussionStatisticsRetriever : ReportRetriever<DiscussionStatisticsReport>
    {
        public override async Task<ListResult<DiscussionStatisticsReport>> Retrieve(
            IControllerServiceCollection services,
            IQueryCollection query)
        {
            //period=12months
            //12 months is the default-- only include discussions active in the last 12 months, unless another period is given
            bool is12Months = !query.ContainsKey("period") || query["period"].First() == "12months"; //defaults to 12 months

            // The role SQL comes first in the join text and is built for main.[AuthorId].
            // Discussions whose post is deleted or lacks a latest-version row drop out through the
            // inner joins. Search covers the post title and content and the author's first and
            // last name. The window compares LastActivity with today's UTC midnight minus one
            // year, so a discussion last active before that is excluded. The default order is by
            // post title.
            return await services.EntityService.GetData<DiscussionStatisticsReport>(
                true,
                $@"
                    main.[DiscussionId],
                    post.[Name] [DiscussionName],
                    main.[AuthorId],
                    member.[FirstName] [AuthorFirstName],
                    member.[LastName] [AuthorLastName],
                    main.[NumReplies],
                    main.[NumHiddenReplies],
                    main.[NumLikes],
                    main.[NumDislikes],
                    main.[DateCreated],
                    main.[LastActivity]
                    ",
                $@"
                        {GetRoleSql(services, query, "main.[AuthorId]")}
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} poststatus ON poststatus.[EntityId] = main.[DiscussionId] AND poststatus.[Deleted] = 0
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Post))} post ON post.[Id] = poststatus.[EntityId] AND post.[Version] = poststatus.[LatestVersion]
                        ",
                "1=1" +
                SearchFilter(query, "post.[Name]", "member.[FirstName]", "member.[LastName]", "post.[Content]") +
                $@"{(is12Months 
                    ? $@"
                            AND main.[LastActivity] >= '{DateTime.UtcNow.Date.AddYears(-1).ToString("yyyy-MM-dd HH:mm:ss")}'
                            " 
                    : string.Empty)}"
                ,
                sortby: SortField(query).HasValue() ? SortField(query) + " " + SortDir(query) : "post.[Name]", // sortby
                start: Start(query),
                total: Total(query)
            );
        }

    }
}
