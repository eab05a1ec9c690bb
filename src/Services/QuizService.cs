/*
 * Builds quizzes from lesson content, records answers to them, scores them and aggregates members'
 * results, using two entity services for content and storage and a cache service for lookups.
 * GenerateQuiz loads a lesson, takes its first quiz unit, optionally switches to the lesson's
 * first ancestor, and draws random questions spread across every lesson in that subtree. The
 * RespondTo methods append responses and CompleteQuiz scores them, all persisting through
 * SaveQuiz. SaveQuiz clears the "wtcache.quizzes-{member}-{lesson}" key that GetQuizzes fills, and
 * CompleteQuiz clears the "wtcache.averagescore-{member}" key that GetAverageScore fills, so these
 * readers see fresh data after each write.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Halide;
using Garmerio;
using Garmerio.API.Models;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Response.Exceptions;

namespace Garmerio.API.Services
{
    public class QuizService : IQuizService
    {
        /// <summary>
        /// Used for draft lesson reads when published is false and for every quiz and response
        /// query and save.
        /// </summary>
        private readonly Core.Services.IEntityService entity;
        /// <summary>
        /// Used for published lesson reads, and for ancestor and parent-subtree lookups whatever
        /// the published flag is.
        /// </summary>
        private readonly Core.Services.IPublishedEntityService publishedEntity;

        /// <summary>
        /// Holds quiz lists, average scores and lesson-to-parent ids, each kept until deleted.
        /// </summary>
        private readonly ICacheService CacheService;

        public QuizService(Core.Services.IEntityService entity, Core.Services.IPublishedEntityService publishedEntity, ICacheService CacheService)
        {
            this.entity = entity;
            this.publishedEntity = publishedEntity;

            this.CacheService = CacheService;
        }

        /// <summary>
        /// Walks the content tree depth-first, adding the node itself if it is a Lesson and then
        /// each Lesson below it, whether or not it has questions; non-lesson nodes are only
        /// traversed.
        /// </summary>
        private List<Lesson> GetLessonsWithQuestions(CourseContent content)
        {
            var lessons = new List<Lesson>();

            if (content is Lesson l)
            {
                lessons.Add(l);
            }

            foreach (var child in content.Children)
            {
                lessons.AddRange(GetLessonsWithQuestions(child));
            }

            return lessons;
        }
        
        /// <summary>
        /// Generates a quiz for a lesson.
        /// </summary>
        /// <param name="lessonId"></param>
        /// <returns></returns>
        /// <exception cref="InvalidDataException"></exception>
        /// <exception cref="NotFoundException"></exception>
        public async Task<Quiz> GenerateQuiz(Guid lessonId, bool published = true)
        {
            // Get the lesson.
            Lesson lesson = published ? await publishedEntity.GetById<Lesson>(lessonId, levels: 2) : await entity.GetById<Lesson>(lessonId, levels: 2);

            // Make sure the lesson exists.
            if (lesson == null)
            {
                throw new NotFoundException();
            }

            // Now find the first quiz unit in this lesson.

            // Needed if we find a parent lesson.
            CourseContent parent = null;
            Guid? parentId = null;

            // Only the first QuizUnit in the lesson is considered; the cast cannot fail because
            // the predicate passes only QuizUnit items or yields null.
            QuizUnit quizUnit = (QuizUnit)lesson.Units.FirstOrDefault(q => q is QuizUnit);

            // Now find out if we should include the parent lesson.
            if (quizUnit != null && quizUnit.IncludeParentLessons)
            {
                // Check the cache first.
                parentId = CacheService.Value<Guid?>("parentId-" + lessonId);

                // On a cache miss the first element returned by GetAncestors is taken as the
                // parent and cached permanently, so later quizzes for this lesson skip the lookup;
                // with no ancestors nothing is cached and the check below throws.
                if (parentId == null)
                {
                    var ancestors = await publishedEntity.GetAncestors(lessonId);
                    if (ancestors.Count() > 0)
                    {
                        parentId = ancestors[0].Id;

                        CacheService.AddPermanent("parentId-" + lessonId, parentId);
                    }
                }
            }

            // Rejects a missing quiz unit, unset question count or passing percentage, a count of
            // zero or less, or a required parent that could not be found.
            if (quizUnit == null || quizUnit.NumQuizQuestions == null || quizUnit.PassingPercentage == null || quizUnit.NumQuizQuestions <= 0 || (quizUnit.IncludeParentLessons && parentId == null))
            {
                throw new InvalidDataException();
            }

            // Get a list of all questions belonging to the lesson (or parent lesson)
            if (quizUnit.IncludeParentLessons)
            {
                // Loads the whole parent subtree, limited to lesson and question types, so the
                // recursive walk sees nested lessons together with their questions and answers.
                parent = await publishedEntity.GetById<CourseContent>(parentId.Value, levels: 99, includeTypes: new Type[] { typeof(Lesson), typeof(Question), typeof(MultipleChoiceQuestion), typeof(MultipleChoiceAnswer) });
            }

            var questions = new List<Question>();

            // Now we need to find questions.
            List<Lesson> lessons = GetLessonsWithQuestions(quizUnit.IncludeParentLessons ? parent : lesson).OrderBy(l => Guid.NewGuid()).ToList();

            // Caps the outer loop so it ends once every question in the pool is used, even when
            // fewer than requested exist.
            int numQuestions = lessons.SelectMany(l => l.Questions).Count();

            // Loop each lesson and keep adding questions.
            while (questions.Count < quizUnit.NumQuizQuestions && questions.Count < numQuestions)
            {
                // Each pass takes at most one unused question per lesson, spreading questions
                // round-robin across the shuffled lessons. Example: 5 wanted, lesson A has 3
                // questions and B has 1; pass one takes A1 and B1, pass two A2, pass three A3,
                // then the pool of 4 is exhausted.
                foreach (var l in lessons)
                {
                    // Make sure we don't ask a question from the same lesson again.
                    if (questions.Count < quizUnit.NumQuizQuestions && l.Questions.Any(q => !questions.Exists(qu => qu.Id == q.Id)))
                    {
                        Question question = null;
                        // Retries random picks until one is not already chosen; the check above
                        // guarantees an unused question exists in this lesson, so the retry ends.
                        while (question == null || questions.Exists(q => q.Id == question.Id))
                        {
                            question = l.Questions.OrderBy(q => Guid.NewGuid()).First();
                        }

                        questions.Add(question);
                    }
                }
            }

            // Reached in the example above, where 4 available questions fall short of the 5
            // requested.
            if (questions.Count < quizUnit.NumQuizQuestions)
            {
                throw new InvalidDataException();
            }

            // Now generate the quiz object.
            Quiz quiz = new Quiz()
            {
                LessonId = lesson.Id.Value,
                PassingPercentage = quizUnit.PassingPercentage.Value
            };

            quiz.Questions.AddRange(questions);

            return quiz;
        }

        /// <summary>
        /// Takes a quiz which has answered responses, and marks it as complete (by giving it a score).
        /// </summary>
        /// <param name="quiz"></param>
        public async Task<Quiz> CompleteQuiz(Quiz quiz)
        {
            // Set the date completed.
            quiz.DateCompleted = DateTime.UtcNow;

            // Only multiple-choice questions can count as correct, but the score below divides by
            // all questions, so open-text questions always lower it. Example: 4 questions, 3
            // multiple-choice with 2 right, gives 0.5.
            int numCorrect = 0;
            foreach(var question in quiz.Questions.Where(q => q is MultipleChoiceQuestion))
            {
                var multipleChoice = (MultipleChoiceQuestion)question;

                bool correct = false;

                // Takes the first matching multiple-choice response, so later responses appended
                // for the same question are ignored here.
                MultipleChoiceResponse response = (MultipleChoiceResponse)quiz.Responses.Where(r => r is MultipleChoiceResponse && r.QuestionId == question.Id.Value).FirstOrDefault();
                // A missing response or one with no chosen answers stays incorrect.
                if (response != null && response.AnswerId != null && response.AnswerId.Length > 0)
                {
                    var correctAnswers = multipleChoice.Answers.Where(a => a.IsCorrect).Select(a => a.Id.Value);

                    // Correct only when the chosen ids include every correct answer and nothing
                    // else. Example: correct {a,b}; choosing {a,b} passes, {a} fails the intersect
                    // count, {a,b,c} fails the length check.
                    correct = correctAnswers.Intersect(response.AnswerId).Count() == correctAnswers.Count() && response.AnswerId.Length == correctAnswers.Count();
                }

                if (correct)
                {
                    numCorrect++;
                }

                // The Correct flag is written only onto an existing response; unanswered questions
                // get no response record.
                if (response != null)
                {
                    response.Correct = correct;
                }
            }

            // With no questions at all this is 0/0 in double arithmetic, giving NaN.
            quiz.FinalScore = (double)numCorrect / quiz.Questions.Count();

            await SaveQuiz(quiz);

            // Now clear the cached object of the average score.
            string key = "wtcache.averagescore-" + quiz.MemberId;
            // Removes the member's cached average score so GetAverageScore recounts the responses
            // just saved.
            if (CacheService.Exists(key))
            {
                CacheService.Delete(key);
            }

            return quiz;
        }

        /// <summary>
        /// Expects comma-separated GUIDs such as "id1,id2"; any piece that does not parse,
        /// including an empty answer, throws before the quiz is changed.
        /// </summary>
        public async Task<Quiz> RespondToMultipleChoice(Quiz quiz, Guid questionId, string answer)
        {
            // Get the guids from the string.
            string[] split = answer.Split(',');
            List<Guid> guids = new List<Guid>();
            foreach (string s in split)
            {
                if (Guid.TryParse(s, out var guid))
                {
                    guids.Add(guid);
                }
                else
                {
                    throw new BadRequestException();
                }
            }

            // Add a response to the quiz object and save it.
            var response = new MultipleChoiceResponse()
            {
                QuestionId = questionId,
                AnswerId = guids.ToArray()
            };

            // Appends rather than replaces, so an earlier response to the same question stays
            // first and is the one CompleteQuiz scores.
            quiz.Responses.Add(response);

            await SaveQuiz(quiz);

            return quiz;
        }

        /// <summary>
        /// The text is stored unscored; CompleteQuiz never marks open-text responses.
        /// </summary>
        public async Task<Quiz> RespondToOpenText(Quiz quiz, Guid questionId, string answer)
        {
            // Add a response to the quiz object and save it.
            var response = new OpenTextResponse()
            {
                QuestionId = questionId,
                Response = answer
            };

            quiz.Responses.Add(response);

            await SaveQuiz(quiz);

            return quiz;
        }

        /// <summary>
        /// Returns null for users who are not members; for members it averages the latest completed
        /// quiz of each given lesson.
        /// </summary>
        public async Task<double?> GetFinalScore(IEnumerable<CourseContent> lessons, Core.Models.User user)
        {
            double? finalScore = null;

            if (user is Garmerio.API.Models.User.Member m)
            {
                var result = await entity.GetAll<Quiz>(new List<Core.Models.QueryParameter>()
                {
                    new Core.Models.QueryParameter() // The final quiz must match the user
                    {
                        Field = "MemberId",
                        Operator = Core.Models.QueryOperator.Equal,
                        Value = user.Id
                    },
                    new Core.Models.QueryParameter() // The quiz must belong to one of the given lessons.
                    {
                        Field = "LessonId",
                        Operator = Core.Models.QueryOperator.Contains,
                        Value = lessons.Select(l => l.Id.Value).ToArray()
                    },
                    new Core.Models.QueryParameter() // The final quiz must be completed
                    {
                        Field = "DateCompleted",
                        Operator = Core.Models.QueryOperator.HasValue
                    }
                }, ignoreDeleted: true);

                Core.Models.EntityList<Quiz> allQuizzes = (Core.Models.EntityList<Quiz>)result.Content;

                // Keeps a quiz only if no other quiz for the same lesson completed later; equal
                // completion times keep both. Example: lesson X scored 0.4 then 0.8, lesson Y 0.6,
                // so the average is 0.7.
                var quizzes = allQuizzes.Where(q => !allQuizzes.Any(q2 => q2.LessonId == q.LessonId && q2.DateCompleted.Value > q.DateCompleted.Value));

                // Null scores are skipped by the average; with no completed quizzes the average is
                // null and becomes 0.
                finalScore = quizzes.Average(q => q.FinalScore).GetValueOrDefault();
            }

            return finalScore;
        }

        /// <summary>
        /// Get a list of all quizzes for the given user and lesson.
        /// </summary>
        /// <param name="memberId"></param>
        /// <param name="lessonId"></param>
        /// <returns></returns>
        public async Task<IEnumerable<Quiz>> GetQuizzes(Guid memberId, Guid lessonId)
        {
            // The result is cached with no expiry and is only refreshed when SaveQuiz deletes this
            // key for the same member and lesson.
            string key = "wtcache.quizzes-" + memberId + "-" + lessonId;
            if (CacheService.Exists(key))
            {
                return CacheService.Value<IEnumerable<Quiz>>(key);
            }

            var result = await entity.GetAll<Quiz>(new List<Core.Models.QueryParameter>()
            {
                new Core.Models.QueryParameter()
                {
                    Field = "MemberId",
                    Value = memberId
                },
                new Core.Models.QueryParameter()
                {
                    Field = "LessonId",
                    Value = lessonId
                }
            });

            var quizzes = result.Content;

            CacheService.AddPermanent(key, quizzes);

            return quizzes;
        }

        /// <summary>
        /// The cache key is built from the quiz's own member and lesson ids, matching the key
        /// GetQuizzes uses.
        /// </summary>
        public async Task SaveQuiz(Quiz quiz)
        {
            // Clear the cache.
            string key = "wtcache.quizzes-" + quiz.MemberId + "-" + quiz.LessonId;
            CacheService.Delete(key);

            await entity.Save<Quiz>(quiz);
        }

        public async Task<AverageScore> GetAverageScore(Core.Models.User user)
        {
            AverageScore score = new AverageScore();

            string key = "wtcache.averagescore-" + user.Id;
            if (CacheService.Exists(key))
            {
                return CacheService.Value<AverageScore>(key);
            }

            // Only TotalResults is read from each query, so no pages are needed.
            var settings = new Core.Models.ListSettings() { PageSize = 0 }; // Don't want paging.

            Core.Models.ListResult<QuestionResponse> result;
            var criteria = new List<Core.Models.QueryParameter>(); // All quizzes will always match the member id.
            criteria.Add(new Core.Models.QueryParameter()
            {
                RelatedObject = typeof(Quiz),
                RelatedField = "Responses",
                RelatedOperator = Core.Models.RelatedOperator.Join,
                RelatedParameters = new List<Core.Models.QueryParameter>()
                {
                    new Core.Models.QueryParameter()
                    {
                        Field = "MemberId",
                        Operator = Core.Models.QueryOperator.Equal,
                        Value = user.Id
                    }
                }
            }); // Only pull responses which belong to this member.
            criteria.Add(new Core.Models.QueryParameter() // The second element will include the rule for correct or incorrect answers.
            {
                Field = "Correct",
                Operator = Core.Models.QueryOperator.Equal,
                Value = true
            });

            result = await entity.GetAll<QuestionResponse>(criteria, settings, ignoreDeleted: true);
            // Counts responses marked correct across all of the member's quizzes.
            score.CorrectAnswers = result.TotalResults;

            // Reuses the same criteria with the Correct filter flipped, which relies on that
            // filter staying at index 1; responses never marked by CompleteQuiz are not counted by
            // the Equal filters.
            criteria[1].Value = false;
            result = await entity.GetAll<QuestionResponse>(criteria, settings, ignoreDeleted: true);
            score.IncorrectAnswers = result.TotalResults;

            // Cached until CompleteQuiz deletes the key.
            CacheService.AddPermanent(key, score);

            return score;
        }
    }
}
