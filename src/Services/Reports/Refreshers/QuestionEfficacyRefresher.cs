/*
 * Rebuilds the question efficacy report with one row per member, course, lesson and question,
 * recording whether the member's response was correct. It walks each non-deleted response up to
 * its question, then to the quiz that holds it through a 'Responses' relationship. From there it
 * follows the quiz's LessonId to the lesson, and then to the course that holds that lesson through
 * a 'Children' relationship.
 */
using Garmerio.API.Services;
using Garmerio.API.Models.Reports;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Garmerio.API.Models.Content;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using Garmerio.Core.Models.System;
using Garmerio.Core;

namespace Garmerio.API.Services.Reports.Refreshers { 
    public class QuestionEfficacyRefresher : IReportRefresher {
        
        public async Task Refresh(IControllerServiceCollection services) {
            // Every join is inner and requires a non-deleted status, plus the latest version for
            // everything except the response, so a response is left out if any link in that chain
            // is missing or deleted. MemberId comes from the quiz, not the response. Because
            // response ids are not selected, DISTINCT merges repeat answers: two correct responses
            // by one member to one question give a single row, while one correct and one wrong
            // give two. A lesson held by two courses yields a row for each.
            ListResult<QuestionEfficacyReport> efficacy = await services.EntityService.GetData<QuestionEfficacyReport>(false, $@"
                    DISTINCT
	                quiz.[MemberId],
                    course.[Id] [CourseId],
                    lesson.[Id] [LessonId],
                    question.[Id] [QuestionId],
                    question.[QuestionText],
                    response.[Correct]
                    ",
                    $@"
	                    {services.ReportService.TableFromType(typeof(QuestionResponse))} response
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} responsestatus ON responsestatus.[EntityId] = response.[Id] AND responsestatus.[Deleted] = 0
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} questionstatus ON questionstatus.[EntityId] = response.[QuestionId] AND questionstatus.[Deleted] = 0
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Question))} question ON questionstatus.[EntityId] = question.[Id] AND questionstatus.[LatestVersion] = question.[Version]
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} quizrelation ON quizrelation.[ChildId] = response.[Id] AND quizrelation.[ParentProperty] = 'Responses'
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} quizstatus ON quizstatus.[EntityId] = quizrelation.[ParentId] AND quizstatus.[Deleted] = 0
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Quiz))} quiz ON quizstatus.[EntityId] = quiz.[Id] AND quizstatus.[LatestVersion] = quiz.[Version]
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} lessonstatus ON lessonstatus.[EntityId] = quiz.[LessonId] AND lessonstatus.[Deleted] = 0
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Lesson))} lesson ON lessonstatus.[EntityId] = lesson.[Id] AND lessonstatus.[LatestVersion] = lesson.[Version]
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Relationship))} courserelation ON courserelation.[ChildId] = lesson.[Id] AND courserelation.[ParentProperty] = 'Children'
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Status))} coursestatus ON coursestatus.[EntityId] = courserelation.[ParentId] AND coursestatus.[Deleted] = 0
	                    INNER JOIN {services.ReportService.TableFromType(typeof(Course))} course ON coursestatus.[EntityId] = course.[Id] AND coursestatus.[LatestVersion] = course.[Version]
                        ");

            // Rows go to UpdateReport as one list.
            await services.EntityService.UpdateReport<QuestionEfficacyReport>(efficacy.Content.ToList());
        }

    }



}
