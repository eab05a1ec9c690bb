/*
 * Averages assigned learning progress per course, per article or per collection, chosen by the
 * filter key. It returns one row for each item, with its id and name.
 */
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Lms;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Services.Reports.Retrievers
{
    public class AssignedLearningProgressRetriever : ReportRetriever<AssignedLearningProgressReport>
    {
        public override async Task<ListResult<AssignedLearningProgressReport>> Retrieve(IControllerServiceCollection services, IQueryCollection query)
        {
            // When the filter key is missing, it defaults to course.
            var filter = query.ContainsKey("filter") ? query["filter"].First() : "course";
            // Any other text becomes collection, so filter is always one of the three join aliases
            // before it is spliced into the SQL.
            if (filter != "course" && filter != "article")
                filter = "collection";

            // The chosen id column drives every fragment: rows without that id are dropped, rows
            // are grouped by id and name, and ordering is by name. For filter=article the columns
            // become main.[ArticleId], article.[Name] ArticleName and AVG(main.[PercentComplete]).
            // All three item tables are joined with LEFT JOINs even though only one is read. An
            // item whose status is deleted still forms a group, with a null name.
            return await services.EntityService.GetData<AssignedLearningProgressReport>(true, $@"
                        main.[{(filter == "course" ? "CourseId" : (filter == "article" ? "ArticleId" : "CollectionId"))}],
                        {filter}.[Name] {(filter == "course" ? "CourseName" : (filter == "article" ? "ArticleName" : "CollectionName"))},
                        AVG(main.[{"PercentComplete"}]) [{"PercentComplete"}]
                        ", $@"
                        {GetRoleSql(services, query, "main.[MemberId]")}
                        LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} coursestatus ON coursestatus.[EntityId] = main.[CourseId] AND coursestatus.[Deleted] = 0
                        LEFT JOIN {services.ReportService.TableFromType(typeof(Course))} course ON course.[Id] = coursestatus.[EntityId] AND course.[Version] = coursestatus.[LatestVersion]
                        LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} articlestatus ON articlestatus.[EntityId] = main.[ArticleId] AND articlestatus.[Deleted] = 0
                        LEFT JOIN {services.ReportService.TableFromType(typeof(Article))} article ON article.[Id] = articlestatus.[EntityId] AND article.[Version] = articlestatus.[LatestVersion]
                        LEFT JOIN {services.ReportService.TableFromType(typeof(Status))} collectionstatus ON collectionstatus.[EntityId] = main.[CollectionId] AND collectionstatus.[Deleted] = 0
                        LEFT JOIN {services.ReportService.TableFromType(typeof(Collection))} collection ON collection.[Id] = collectionstatus.[EntityId] AND collection.[Version] = collectionstatus.[LatestVersion]
                        ", $@"
                        main.[{(filter == "course" ? "CourseId" : (filter == "article" ? "ArticleId" : "CollectionId"))}] IS NOT NULL
                        ", $@"
                        main.[{(filter == "course" ? "CourseId" : (filter == "article" ? "ArticleId" : "CollectionId"))}],
                        {filter}.[Name]
                        ", $@"main.[{(filter == "course" ? "CourseId" : (filter == "article" ? "ArticleId" : "CollectionId"))}]", $@"
                        {filter}.[Name]
                        ", Start(query), Total(query));
        }
    }
}
