/*
 * Lists per-course statistics: lesson, question, like and comment counts, plus publish and update
 * dates. Each row is combined with the name, instructor, category and completion time taken from
 * the latest non-deleted version of the course. The query string supplies search, an optional
 * exact category filter, sorting and paging.
 */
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
    public class CourseStatisticsRetriever : ReportRetriever<CourseStatisticsReport>
    {
        public override async Task<ListResult<CourseStatisticsReport>> Retrieve(
            IControllerServiceCollection services,
            IQueryCollection query)
        {
            //category filter
            string category = query.ContainsKey("category") ? query["category"].First() : null;

            // Rows whose course is deleted, or whose course row does not match the latest version,
            // are dropped by the inner joins. The 1=1 gives the search and category pieces
            // something to follow with AND, and a null category renders as nothing in the
            // interpolation. Quotes in the category are doubled before being placed in the
            // literal. The default order is by course name; otherwise SortField and SortDir are
            // joined with a space.
            return await services.EntityService.GetData<CourseStatisticsReport>(
                true,
                $@"
                    main.[CourseId],
                    course.[Name] [CourseName],
                    course.[Instructor],
                    course.[Category],
                    main.[NumLessons],
                    main.[NumQuestions],
                    main.[NumLikes],
                    main.[NumComments],
                    course.[CompletionTime],
                    main.[DatePublished],
                    main.[LastUpdated]
                    ",
                $@"
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} coursestatus ON coursestatus.[EntityId] = main.[CourseId] AND coursestatus.[Deleted] = 0
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Course))} course ON course.[Id] = coursestatus.[EntityId] AND course.[Version] = coursestatus.[LatestVersion]
                        ",
                $"1=1{SearchFilter(query, "course.[Name]", "course.[Instructor]", "course.[Category]", "course.[Description]")}" +
                $@"{(category.HasValue() 
                    ? $@"
                                AND course.[Category] = '{category.Replace("'", "''")}'
                                " 
                    : null)}"
                ,
                sortby: SortField(query).HasValue() ? SortField(query) + " " + SortDir(query) : "course.[Name]", // sortby
                start: Start(query),
                total: Total(query)
            );
        }
    }
}
