/*
 * Declares quiz operations keyed by lesson and member: generating, answering, completing and
 * saving quizzes, plus final and average scores.
 */
using Garmerio.API.Models;
using Garmerio.API.Models.Content;
using Garmerio.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garmerio.API.Services
{
    public interface IQuizService
    {
        /// <summary>
        /// The published flag defaults to true when callers omit it.
        /// </summary>
        Task<Quiz> GenerateQuiz(Guid lessonId, bool published = true);

        Task<Quiz> CompleteQuiz(Quiz quiz);

        Task<Quiz> RespondToOpenText(Quiz quiz, Guid questionId, string answer);

        Task<Quiz> RespondToMultipleChoice(Quiz quiz, Guid questionId, string answer);

        /// <summary>
        /// The final score is nullable, so callers must handle a missing result.
        /// </summary>
        Task<double?> GetFinalScore(IEnumerable<CourseContent> lessons, User user);
        Task<IEnumerable<Quiz>> GetQuizzes(Guid memberId, Guid lessonId);
        Task SaveQuiz(Quiz quiz);
        Task<AverageScore> GetAverageScore(User user);
    }
}
