/*
 * Lets a member answer and finish their own quizzes, and generates quizzes from lessons. Each
 * answer action loads the quiz and refuses a caller who is not its member. It also refuses a
 * question that has already been answered, and otherwise asks the quiz service to record the
 * response. Completion and the average score also go through the quiz service. A generated quiz is
 * saved only when the caller is a Member, who then becomes its owner.
 */
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Response;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class QuizController : EntityController<DataEntity, Quiz>
    {
        public QuizController(IControllerServiceCollection services) : base(0, services.EntityService, services.EntityService, services)
        {
        }

        [HttpGet("{id}/respondmultiplechoice")]
        [Authorize]
        public async Task<APIResponse> RespondMultipleChoice(Guid id, Guid question, string answer)
        {
            Quiz quiz = await services.EntityService.GetById<Quiz>(id);
            if (quiz != null)
            {
                // Ownership is checked first, so another member's quiz is refused before its
                // responses are examined.
                if (quiz.MemberId != CurrentUser?.Id)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
                }
                // Each question accepts one response, so a second answer with the same question id
                // is refused as already existing.
                if (quiz.Responses.Any(r => r.QuestionId == question))
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new AlreadyExistsException());
                }

                try
                {
                    // Any exception the service throws while recording the answer is turned into
                    // an error response by the catch.
                    var result = await services.QuizService.RespondToMultipleChoice(quiz, question, answer);
                    return await services.ResponseService.CreateResponse(HttpContext, result);
                }
                catch (Exception e)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, e);
                }
            }
            else
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }
        }

        [HttpGet("{id}/respondopentext")]
        [Authorize]
        public async Task<APIResponse> RespondOpenText(Guid id, Guid question, string answer)
        {
            Quiz quiz = await services.EntityService.GetById<Quiz>(id);
            // Runs the same checks as the multiple-choice action as separate null-guarded tests,
            // and a missing quiz skips both and ends in not found.
            if (quiz != null && quiz.MemberId != CurrentUser?.Id)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }
            if (quiz != null && quiz.Responses.Any(r => r.QuestionId == question))
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AlreadyExistsException());
            }
            if (quiz != null)
            {
                try
                {
                    var result = await services.QuizService.RespondToOpenText(quiz, question, answer);
                    return await services.ResponseService.CreateResponse(HttpContext, result);
                }
                catch (Exception e)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, e);
                }
            }
            else
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }
        }

        [HttpGet("{id}/complete")]
        [Authorize]
        public async Task<APIResponse> CompleteQuiz(Guid id)
        {
            Quiz quiz = await services.EntityService.GetById<Quiz>(id);
            if (quiz != null)
            {
                // The owner check is the only guard in this action before the service call.
                if (quiz.MemberId != CurrentUser?.Id)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
                }
                try
                {
                    var result = await services.QuizService.CompleteQuiz(quiz);
                    return await services.ResponseService.CreateResponse(HttpContext, result);
                }
                catch (Exception e)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, e);
                }
            }
            else
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }
        }

        [HttpGet("generate/{lessonid}")]
        [Authorize]
        public async Task<APIResponse> GenerateQuiz(Guid lessonid)
        {

            try
            {
                // The request's UnpublishedHeader flag is passed negated to the generator.
                var generatedQuiz = await services.QuizService.GenerateQuiz(lessonid, !UnpublishedHeader);
                // Callers that are not Members get the generated quiz back without it being saved
                // or given an owner.
                if (CurrentUser != null && CurrentUser is Models.User.Member)
                {
                    // The owner must be set before saving, because the answer and complete actions
                    // compare it with the caller's id; Value assumes the Member has an id.
                    generatedQuiz.MemberId = CurrentUser.Id.Value;
                    await services.QuizService.SaveQuiz(generatedQuiz);
                }
                return await services.ResponseService.CreateResponse(HttpContext, generatedQuiz);
            }
            catch (Exception e)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, e);
            }
        }

        [HttpGet("averagescore")]
        [Authorize]
        public async Task<APIResponse> GetAverageScore()
        {
            try
            {
                // The current user is passed as it is, and the service decides what the average
                // covers.
                var averageScore = await services.QuizService.GetAverageScore(CurrentUser);
                return await services.ResponseService.CreateResponse(HttpContext, averageScore);
            }
            catch (Exception e)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, e);
            }
        }
    }
}
