/*
 * Ranks quiz questions by how often they are answered incorrectly. Answers are grouped per
 * question and joined to the names of their latest non-deleted course and lesson versions. By
 * default, the worst-performing questions come first.
 */
using System.Threading.Tasks;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Halide;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Services.Reports.Retrievers {
  public class QuestionEfficacyRetriever : ReportRetriever<QuestionEfficacyReport> {
    public override async Task<ListResult<QuestionEfficacyReport>> Retrieve(IControllerServiceCollection services, IQueryCollection query) {
      bool loadAllData = true;
      // PercentFailure is one minus the share of correct answers. For example, 3 correct out of 4
      // gives 1.0 - 3.0 / 4 = 0.25. The CAST to float prevents integer division from truncating
      // the ratio. string.Format has no arguments here, so the text passes through unchanged.
      var fields = string.Format(
                    @"
                    main.[QuestionId],
                    main.[QuestionText],
                    main.[CourseId],
                    course.[Name] [CourseName],
                    main.[LessonId],
                    lesson.[Name] [LessonName],
                    1.0 - SUM(CAST(main.[Correct] as float)) / COUNT(*) [PercentFailure]
                    "
                );
      // The role SQL goes first in the joins and is applied to the answering member's id.
      var joins = string.Format(
                    @"
                        {0}
	                    INNER JOIN {1} coursestatus ON coursestatus.[EntityId] = main.[CourseId] AND coursestatus.[Deleted] = 0
	                    INNER JOIN {2} course ON course.[Id] = coursestatus.[EntityId] AND course.[Version] = coursestatus.[LatestVersion]
	                    INNER JOIN {1} lessonstatus ON lessonstatus.[EntityId] = main.[LessonId] AND lessonstatus.[Deleted] = 0
	                    INNER JOIN {3} lesson ON lesson.[Id] = lessonstatus.[EntityId] AND lesson.[Version] = lessonstatus.[LatestVersion]
                        ",
                    GetRoleSql(services, query, "main.[MemberId]"),
                    services.ReportService.TableFromType(typeof(Status)),
                    services.ReportService.TableFromType(typeof(Course)),
                    services.ReportService.TableFromType(typeof(Lesson))
                );

      // No extra filter is applied, so every answer that passes the joins is counted.
      const string activeFilters = null;

      return await services.EntityService.GetData<QuestionEfficacyReport>(
          loadAllData,
          fields,
          joins,
          activeFilters,
          "\r\n                    main.[QuestionId],\r\n                    main.[QuestionText],\r\n                    main.[CourseId],\r\n                    course.[Name],\r\n                    main.[LessonId],\r\n                    lesson.[Name]\r\n                    ",
          "main.[QuestionId]",
          (SortField(query).HasValue() ? SortField(query) + " " + SortDir(query) : $@"
                            1.0 - SUM(CAST(main.[Correct] as float)) / COUNT(*) DESC,
                            course.[Name],
                            lesson.[Name]
                            "),
          Start(query),
          Total(query)
      );
    }
  }
}
