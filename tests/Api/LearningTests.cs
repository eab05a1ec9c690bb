/*
 * Integration tests for member learning. Each test builds its own published content through the
 * shared Api helpers, creates fresh members and drives the API with their bearer tokens, then
 * checks the JSON results. BuildCourse is the usual starting point. Its Built record carries the
 * ids that later calls need: course, lessons, units, questions and answers. Track, Code, Put,
 * Published, NewCollection, Assignments and Journey wrap the repeated request shapes. Because
 * every name comes from Unique and every member is new, one test's progress, quizzes or
 * assignments cannot show up in another's counts.
 */
using System.Net.Http.Headers;
using System.Text;
using Garmerio.API.Models;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.User;
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmerio.Tests.Api
{
    /// <summary>
    /// Learning as a member on a course the admin saved and published: course progress, quizzes, sessions,
    /// signatures, TinCan/SCORM, assignments and the learning journey.
    /// </summary>
    public class LearningTests
    {
        /// <summary>
        /// A published, gated course (lessons must be completed): lesson 1 with a rich-text unit, a quiz unit of two
        /// questions (multiple choice and open text) and 10 minutes; lesson 2 with one unit and 5 minutes.
        /// </summary>
        private class Built
        {
            /// <summary>
            /// Course and lesson ids come back from Api.Save as strings. The unit, question and
            /// answer Guids are fixed on the client before saving, so the tests can name them in
            /// URLs.
            /// </summary>
            public string Course, Lesson1, Lesson2;
            /// <summary>
            /// The initializers run for each new Built, so every course a test builds has its own
            /// unit and question ids.
            /// </summary>
            public Guid Unit1 = Guid.NewGuid(), QuizUnit = Guid.NewGuid(), Unit3 = Guid.NewGuid();
            /// <summary>
            /// Choice and Open are question ids. Right and Wrong are answer ids of the Choice
            /// question.
            /// </summary>
            public Guid Choice = Guid.NewGuid(), Right = Guid.NewGuid(), Wrong = Guid.NewGuid(), Open = Guid.NewGuid();
        }

        /// <summary>
        /// Adds a 32-hex-digit Guid with no hyphens, so names never repeat. Once spaces become
        /// hyphens they also give distinct slugs, for example "Course 3f2a…" becomes
        /// "Course-3f2a…".
        /// </summary>
        private static string Unique(string name)
        {
            return name + " " + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The course is saved first because its id is the parent passed when each lesson is saved.
        /// Publishing happens last, on the course with includeDescendants, so the lessons saved
        /// under it are published as well. The published totals are 3 units, 1 quiz and 15 minutes.
        /// </summary>
        private static async Task<Built> BuildCourse()
        {
            Built c = new Built();
            string name = Unique("Course");
            // Gated with MustCompleteLessons is what
            // AGatedLessonIsNotAccessibleBeforeThePreviousOneIsDone relies on: lesson 2 stays
            // closed until every unit of lesson 1 is tracked.
            c.Course = await Api.Save("course", new Course { Name = name, Slug = name.Replace(' ', '-'), Gated = true, MustCompleteLessons = true });
            MultipleChoiceQuestion choice = new MultipleChoiceQuestion { Id = c.Choice, Name = "Sum", QuestionText = "2 + 2?" };
            choice.Answers.Add(new MultipleChoiceAnswer { Id = c.Right, Name = "4", IsCorrect = true });
            choice.Answers.Add(new MultipleChoiceAnswer { Id = c.Wrong, Name = "5" });
            Lesson lesson1 = new Lesson { Name = "Lesson 1", CompletionTime = 10 };
            lesson1.Units.Add(new RichTextUnit { Id = c.Unit1, Name = "Intro", Markup = "<p>Hello</p>" });
            // NumQuizQuestions matches the two questions added to this lesson below, so a
            // generated quiz holds both. With PassingPercentage 0.5, one right answer out of two
            // reaches the threshold.
            lesson1.Units.Add(new QuizUnit { Id = c.QuizUnit, Name = "Quiz", NumQuizQuestions = 2, PassingPercentage = 0.5 });
            lesson1.Questions.Add(choice);
            // A plain Question acts as the open-text question. The tests answer it with
            // respondopentext, and it never adds to the score.
            lesson1.Questions.Add(new Question { Id = c.Open, Name = "Why", QuestionText = "Why?" });
            c.Lesson1 = await Api.Save("lesson", lesson1, c.Course, levels: 2);
            Lesson lesson2 = new Lesson { Name = "Lesson 2", CompletionTime = 5 };
            lesson2.Units.Add(new RichTextUnit { Id = c.Unit3, Name = "More", Markup = "<p>More</p>" });
            c.Lesson2 = await Api.Save("lesson", lesson2, c.Course, levels: 2);
            // Publishing needs the admin token. The 200 check stops the test here if the course
            // could not be published.
            Assert.Equal(200, Code(await Api.Get($"api/publish/{c.Course}?includeDescendants=true", await Api.Admin())));
            return c;
        }

        /// <summary>
        /// Marks one unit of one lesson as done for the member behind the token. The first call for
        /// a unit returns status 200 and a repeat returns 409.
        /// </summary>
        private static Task<JObject> Track(Built c, string lesson, Guid unit, string token)
        {
            return Api.Get($"api/course/{c.Course}/trackprogress/{lesson}/{unit}", token);
        }

        /// <summary>
        /// Reads the status carried in the JSON body rather than the HTTP status. The TinCan calls
        /// are checked by their HTTP status instead, through Put.
        /// </summary>
        private static int Code(JObject response)
        {
            return (int)response.SelectToken("status.code");
        }

        [Fact]
        public async Task CourseProgressTracksUnitsToCompletionWithTheQuizScore()
        {
            // Every assertion below depends on this member having no progress yet, which holds
            // because the member is created fresh for this test.
            Built c = await BuildCourse();
            (string member, string _, string token) = await Api.NewMember();

            // progress starts the course once
            JObject started = await Api.Get($"api/course/{c.Course}/progress", token);
            // The first progress read creates the member's progress record with a start date.
            Assert.Equal(member, (string)started.SelectToken("result.memberId"));
            Assert.NotNull((string)started.SelectToken("result.dateStarted"));
            // A second read returns the same certificate code, which shows the course was not
            // started again.
            Assert.Equal((string)started.SelectToken("result.certificateCode"),
                (string)(await Api.Get($"api/course/{c.Course}/progress", token)).SelectToken("result.certificateCode"));

            Assert.Equal(200, Code(await Track(c, c.Lesson1, c.Unit1, token)));
            JObject course = await Api.Get($"api/course/{c.Course}", token);
            // The totals come from BuildCourse. There are 3 units (2 in lesson 1 and 1 in lesson
            // 2), 1 quiz unit, and a completion time of 15 = 10 + 5 minutes.
            Assert.Equal(3, (int)course.SelectToken("result.totalUnits"));
            Assert.Equal(1, (int)course.SelectToken("result.completedUnits"));
            Assert.Equal(1, (int)course.SelectToken("result.totalQuizzes"));
            Assert.Equal(15, (int)course.SelectToken("result.completionTime"));
            // One unit of three gives 0.3333, compared to four decimal places.
            Assert.Equal(1 / 3d, (double)course.SelectToken("result.courseProgress.percentComplete"), 4);

            JObject lesson = await Api.Get($"api/lesson/{c.Lesson1}?courseid={c.Course}", token);
            // The lesson view lists completed units by Guid string, so Unit1 is the only entry.
            Assert.Equal(c.Unit1.ToString(), (string)lesson.SelectToken("result.progress.completedUnits[0]"));
            Assert.Equal(c.Course, (string)lesson.SelectToken("result.rootContent.entity.id"));
            // The next content is lesson 2 because it was saved after lesson 1.
            Assert.Equal(c.Lesson2, (string)lesson.SelectToken("result.nextContent.entity.id"));
            // numUnits counts only this lesson's units: 2, not the course's 3.
            Assert.Equal(2, (int)lesson.SelectToken("result.numUnits"));

            // bookmarks: none yet, then moved to lesson 2
            Assert.Equal(400, Code(await Api.Get($"api/course/{c.Course}/bookmark", token)));
            // Setting a bookmark is a GET with the lesson id in the path. The bookmark read then
            // returns that lesson.
            Assert.Equal(200, Code(await Api.Get($"api/course/{c.Course}/bookmark/{c.Lesson2}", token)));
            Assert.Equal(c.Lesson2, (string)(await Api.Get($"api/course/{c.Course}/bookmark", token)).SelectToken("result.id"));

            // a quiz with the multiple-choice answer right and the open text one not scored: 0.5
            JObject quiz = await Api.Get($"api/quiz/generate/{c.Lesson1}", token);
            // The quiz id is needed by every later quiz call. Only the multiple-choice question is
            // answered, with the right answer.
            string quizId = (string)quiz.SelectToken("result.id");
            await Api.Get($"api/quiz/{quizId}/respondmultiplechoice?question={c.Choice}&answer={c.Right}", token);
            await Api.Get($"api/quiz/{quizId}/complete", token);

            // The quiz unit and the last unit complete all 3 units. The order satisfies the gate,
            // because lesson 1 is finished before lesson 2 is tracked.
            Assert.Equal(200, Code(await Track(c, c.Lesson1, c.QuizUnit, token)));
            Assert.Equal(200, Code(await Track(c, c.Lesson2, c.Unit3, token)));
            JObject done = await Api.Get($"api/course/{c.Course}/progress", token);
            // 3 of 3 units gives a percentComplete of 1.
            Assert.Equal(1, (double)done.SelectToken("result.percentComplete"));
            Assert.True((bool)done.SelectToken("result.completed"));
            Assert.NotNull((string)done.SelectToken("result.dateCompleted"));
            // The final score is the quiz's 0.5: one right multiple-choice answer out of two
            // questions.
            Assert.Equal(0.5, (double)done.SelectToken("result.finalScore"));
        }

        [Fact]
        public async Task AGatedLessonIsNotAccessibleBeforeThePreviousOneIsDone()
        {
            // The second member, other, is used only at the end to show that progress is counted
            // per member.
            Built c = await BuildCourse();
            (string _, string _, string token) = await Api.NewMember();
            (string _, string _, string other) = await Api.NewMember();

            // The outline lists lessons in course order. Lesson 1 is open from the start and
            // lesson 2 is gated.
            JObject outline = await Api.Get($"api/course/{c.Course}/outline?courseid={c.Course}", token);
            Assert.True((bool)outline.SelectToken("result[0].accessible"));
            Assert.False((bool)outline.SelectToken("result[1].accessible"));
            // The lesson view agrees with the outline: the next lesson cannot be opened yet.
            Assert.False((bool)(await Api.Get($"api/lesson/{c.Lesson1}?courseid={c.Course}", token)).SelectToken("result.nextContentAccessible"));

            // one unit of two is not enough when lessons must be completed
            await Track(c, c.Lesson1, c.Unit1, token);
            // Lesson 1 has two units, so completing only Unit1 leaves the gate closed.
            Assert.False((bool)(await Api.Get($"api/course/{c.Course}/outline?courseid={c.Course}", token)).SelectToken("result[1].accessible"));

            await Track(c, c.Lesson1, c.QuizUnit, token);
            outline = await Api.Get($"api/course/{c.Course}/outline?courseid={c.Course}", token);
            // With both units of lesson 1 tracked, lesson 2 opens. Lesson 1's completedUnits now
            // reads 2.
            Assert.True((bool)outline.SelectToken("result[1].accessible"));
            Assert.Equal(2, (int)outline.SelectToken("result[0].completedUnits"));
            Assert.True((bool)(await Api.Get($"api/lesson/{c.Lesson1}?courseid={c.Course}", token)).SelectToken("result.nextContentAccessible"));

            // the counts are this member's own: another member's read of lesson 2 shows none on lesson 1
            Assert.Equal(0, (int)(await Api.Get($"api/lesson/{c.Lesson2}?courseid={c.Course}", other)).SelectToken("result.prevContent.entity.completedUnits"));
        }

        [Fact]
        public async Task ARepeatedUnitIsRefused()
        {
            Built c = await BuildCourse();
            (string _, string _, string token) = await Api.NewMember();

            // The first completion of the unit is accepted.
            Assert.Equal(200, Code(await Track(c, c.Lesson1, c.Unit1, token)));
            // Tracking the same unit again is refused with a conflict.
            Assert.Equal(409, Code(await Track(c, c.Lesson1, c.Unit1, token)));
            // After the refused repeat, the unit still appears once in the member's completed
            // units.
            Assert.Single((await Api.Get($"api/lesson/{c.Lesson1}?courseid={c.Course}", token)).SelectToken("result.progress.completedUnits"));
        }

        [Fact]
        public async Task AQuizIsGeneratedAnsweredCompletedAndAveraged()
        {
            Built c = await BuildCourse();
            (string member, string _, string token) = await Api.NewMember();

            // A generated quiz belongs to the calling member and draws its questions from the
            // lesson.
            JObject quiz = await Api.Get($"api/quiz/generate/{c.Lesson1}", token);
            string id = (string)quiz.SelectToken("result.id");
            Assert.Equal(member, (string)quiz.SelectToken("result.memberId"));
            // Both question ids are compared after sorting, so the order the API returns them in
            // does not matter.
            Assert.Equal(new[] { c.Choice.ToString(), c.Open.ToString() }.OrderBy(q => q),
                quiz.SelectToken("result.questions").Select(q => (string)q["id"]).OrderBy(q => q));

            // Each response call returns the quiz with all responses so far, so the count goes
            // from 1 to 2.
            Assert.Single((await Api.Get($"api/quiz/{id}/respondmultiplechoice?question={c.Choice}&answer={c.Right}", token)).SelectToken("result.responses"));
            Assert.Equal(2, (await Api.Get($"api/quiz/{id}/respondopentext?question={c.Open}&answer=Because", token)).SelectToken("result.responses").Count());
            JObject done = await Api.Get($"api/quiz/{id}/complete", token);
            // The right choice scores and the open-text answer does not, which gives 1 of 2 = 0.5.
            Assert.Equal(0.5, (double)done.SelectToken("result.finalScore"));
            Assert.NotNull((string)done.SelectToken("result.dateCompleted"));

            // This is the average over the member's quizzes. A new member has only this one, so
            // the right choice counts as 1 correct and the open-text answer as 1 incorrect.
            JObject average = await Api.Get("api/quiz/averagescore", token);
            Assert.Equal(1, (int)average.SelectToken("result.correctAnswers"));
            Assert.Equal(1, (int)average.SelectToken("result.incorrectAnswers"));
        }

        [Fact]
        public async Task ARepeatedQuizAnswerIsRefused()
        {
            Built c = await BuildCourse();
            (string _, string _, string token) = await Api.NewMember();
            // This quiz is built on the same two questions as in the other quiz tests.
            string id = (string)(await Api.Get($"api/quiz/generate/{c.Lesson1}", token)).SelectToken("result.id");

            // The wrong answer is given first, so the refused change below leaves it in place.
            await Api.Get($"api/quiz/{id}/respondmultiplechoice?question={c.Choice}&answer={c.Wrong}", token);
            // Once a question is answered, a second response to it gets a conflict, even one with
            // the right answer.
            Assert.Equal(409, Code(await Api.Get($"api/quiz/{id}/respondmultiplechoice?question={c.Choice}&answer={c.Right}", token)));
            await Api.Get($"api/quiz/{id}/respondopentext?question={c.Open}&answer=Because", token);
            // Open-text answers follow the same rule: the second answer to a question is refused.
            Assert.Equal(409, Code(await Api.Get($"api/quiz/{id}/respondopentext?question={c.Open}&answer=Again", token)));
            // The kept wrong choice and the unscored open text give a score of 0.
            Assert.Equal(0, (double)(await Api.Get($"api/quiz/{id}/complete", token)).SelectToken("result.finalScore"));
        }

        [Fact]
        public async Task AnotherMembersQuizIsRefused()
        {
            Built c = await BuildCourse();
            (string _, string _, string owner) = await Api.NewMember();
            (string _, string _, string other) = await Api.NewMember();
            // The quiz is generated by owner, so its memberId is owner's.
            string id = (string)(await Api.Get($"api/quiz/generate/{c.Lesson1}", owner)).SelectToken("result.id");

            // Every quiz action by a member who does not own the quiz is forbidden.
            Assert.Equal(403, Code(await Api.Get($"api/quiz/{id}/respondmultiplechoice?question={c.Choice}&answer={c.Right}", other)));
            Assert.Equal(403, Code(await Api.Get($"api/quiz/{id}/respondopentext?question={c.Open}&answer=Because", other)));
            Assert.Equal(403, Code(await Api.Get($"api/quiz/{id}/complete", other)));
            // A call with no token is also forbidden rather than allowed through.
            Assert.Equal(403, Code(await Api.Get($"api/quiz/{id}/complete")));
        }

        [Fact]
        public async Task ASessionIsCreatedThenExtended()
        {
            Built c = await BuildCourse();
            (string member, string _, string token) = await Api.NewMember();
            // The session id is chosen by the client, so both calls below refer to the same
            // session.
            Guid session = Guid.NewGuid();

            // The path holds the session, then the lesson, then the course as the root. The stored
            // record below maps them to entityId and rootEntityId.
            Assert.Equal(200, Code(await Api.Get($"api/tracksession/{session}/{c.Lesson1}/{c.Course}", token)));
            // The 150 ms pause makes the second call visibly later than the first.
            await Task.Delay(150);
            // The second call with the same id is accepted and updates the stored session instead
            // of failing.
            Assert.Equal(200, Code(await Api.Get($"api/tracksession/{session}/{c.Lesson1}/{c.Course}", token)));

            // The session is read back as stored data, which needs the admin token.
            JObject stored = await Api.Get($"api/data/{session}", await Api.Admin());
            Assert.Equal(member, (string)stored.SelectToken("result.memberId"));
            Assert.Equal(c.Lesson1, (string)stored.SelectToken("result.entityId"));
            Assert.Equal(c.Course, (string)stored.SelectToken("result.rootEntityId"));
            // The span checked is at least 100 ms, lower than the 150 ms delay. This leaves slack
            // while still proving the end date moved past the start.
            Assert.True((DateTime)stored.SelectToken("result.endDate") - (DateTime)stored.SelectToken("result.startDate") >= TimeSpan.FromMilliseconds(100));
        }

        [Fact]
        public async Task AMemberSignsAnArticle()
        {
            // The article is published so the member can sign it.
            string article = await Published("article", new Article());
            (string member, string _, string token) = await Api.NewMember();

            // Before signing there is no signature, and the read returns 404.
            Assert.Equal(404, Code(await Api.Get($"api/signature/{article}", token)));
            // Signing is a GET on api/sign. The signature is then returned by api/signature for
            // this member and article.
            Assert.Equal(200, Code(await Api.Get($"api/sign/{article}", token)));
            JObject signature = await Api.Get($"api/signature/{article}", token);
            Assert.Equal(member, (string)signature.SelectToken("result.memberId"));
            Assert.Equal(article, (string)signature.SelectToken("result.entityId"));
            Assert.NotNull((string)signature.SelectToken("result.dateSigned"));
        }

        /// <summary>A published external course whose package (a media item's folder) holds the given file; its id.</summary>
        private static async Task<string> ExternalCourse(string packageFile)
        {
            // The media item is saved first because its id names the folder that holds the package
            // file.
            string media = await Api.Save("data", new Media { Name = "Package", Filename = "package.zip", MimeType = "application/zip" });
            // The folder is the media directory under the test process's working directory,
            // followed by the media id.
            string folder = Path.Combine(Directory.GetCurrentDirectory(), "media", media);
            Directory.CreateDirectory(folder);
            // Only the file's name matters to the checks below. Its content is a bare placeholder
            // manifest element.
            File.WriteAllText(Path.Combine(folder, packageFile), "<manifest/>");
            string name = Unique("External");
            ExternalCourse course = new ExternalCourse { Name = name, Slug = name.Replace(' ', '-') };
            // The course refers to the media item by id alone, through File.Entity.
            course.File.Entity = new Media { Id = Guid.Parse(media) };
            // The course is saved published, so members can read its detected type and progress.
            return await Api.Save("course", course, publish: true);
        }

        private static async Task<HttpResponseMessage> Put(string url, HttpContent body, string token)
        {
            // Returns the raw response because the TinCan endpoints are checked by their HTTP
            // status and body, not by a JSON envelope.
            return await Api.Client(token).PutAsync(url, body);
        }

        [Fact]
        public async Task AnExternalCoursesPackageTypeIsFound()
        {
            // The package type is detected from the file in the package folder. A folder with
            // imsmanifest.xml reads as AiccScorm and one with tincan.xml reads as TinCan.
            string scorm = await ExternalCourse("imsmanifest.xml");
            string tincan = await ExternalCourse("tincan.xml");
            (string _, string _, string token) = await Api.NewMember();

            Assert.Equal((int)ExternalCourseType.AiccScorm, (int)(await Api.Get($"api/course/{scorm}", token)).SelectToken("result.type"));
            Assert.Equal((int)ExternalCourseType.TinCan, (int)(await Api.Get($"api/course/{tincan}", token)).SelectToken("result.type"));
        }

        [Fact]
        public async Task TinCanStatementsAndStateUpdateTheMembersProgress()
        {
            // Only a TinCan package is needed for the statement and state endpoints.
            string course = await ExternalCourse("tincan.xml");
            (string _, string _, string token) = await Api.NewMember();
            // Starts the member's progress on the course before any statement is sent.
            await Api.Get($"api/course/{course}/progress", token);

            // The statement is a completed verb with completion true and a progress extension of
            // 50. The API turns 50 into a percentComplete of 0.5.
            string statement = "{\"verb\":{\"id\":\"http://adlnet.gov/expapi/verbs/completed\"},\"result\":{\"completion\":true,\"extensions\":{\"http://w3id.org/xapi/cmi5/result/extensions/progress\":50}}}";
            // A statement is sent by PUT with a new statementId each time. The course id is in the
            // query string.
            Assert.Equal(200, (int)(await Put($"api/tincan/statements?statementId={Guid.NewGuid()}&courseId={course}",
                new StringContent(statement, Encoding.UTF8, "application/json"), token)).StatusCode);
            JObject progress = await Api.Get($"api/course/{course}/progress", token);
            Assert.Equal(0.5, (double)progress.SelectToken("result.percentComplete"));
            Assert.True((bool)progress.SelectToken("result.completed"));
            // a later statement that reports the course unfinished takes the completion back
            await Put($"api/tincan/statements?statementId={Guid.NewGuid()}&courseId={course}",
                new StringContent(statement.Replace("\"completion\":true", "\"completion\":false"), Encoding.UTF8, "application/json"), token);
            // After the second statement, with completion false, the course no longer reads as
            // completed.
            Assert.False((bool)(await Api.Get($"api/course/{course}/progress", token)).SelectToken("result.completed"));

            // Each state id is stored apart. Its value goes in as octet-stream bytes and must come
            // back unchanged as the same string.
            foreach ((string state, string value) in new[] { ("bookmark", "slide-7"), ("suspend_data", "{\"seen\":[1,2]}") })
            {
                ByteArrayContent body = new ByteArrayContent(Encoding.UTF8.GetBytes(value));
                body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                Assert.Equal(200, (int)(await Put($"api/tincan/activities/state?stateId={state}&activityId=0&courseId={course}", body, token)).StatusCode);
                // The state is read by GET with the same stateId, activityId and courseId as the
                // PUT.
                Assert.Equal(value, await Api.Client(token).GetStringAsync($"api/tincan/activities/state?stateId={state}&activityId=0&courseId={course}"));
            }

            // a back-office user gets 200 and nothing is stored for it
            string admin = await Api.Admin();
            // The admin statement carries no statementId and is still accepted with 200.
            Assert.Equal(200, (int)(await Put($"api/tincan/statements?courseId={course}",
                new StringContent(statement, Encoding.UTF8, "application/json"), admin)).StatusCode);
            HttpResponseMessage read = await Api.Client(admin).GetAsync($"api/tincan/activities/state?stateId=bookmark&activityId=0&courseId={course}");
            Assert.Equal(200, (int)read.StatusCode);
            // The admin's read of a state that the member set returns an empty body. This shows
            // that state is kept per member and that none was stored for the admin.
            Assert.Equal(string.Empty, await read.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Gives any content a unique name, with a slug from that name with spaces turned into
        /// hyphens. It then saves the content published and returns its id.
        /// </summary>
        private static async Task<string> Published(string type, EditableContent content)
        {
            content.Name = Unique(type);
            content.Slug = content.Name.Replace(' ', '-');
            return await Api.Save(type, content, publish: true);
        }

        /// <summary>A collection of the given courses and articles; its id.</summary>
        private static async Task<string> NewCollection(params string[] courses)
        {
            Collection collection = new Collection { Name = Unique("Collection"), Title = "Starter" };
            // Each id is wrapped as a Course reference that carries only the Id.
            collection.Items.AddRange(courses.Select(c => new Course { Id = Guid.Parse(c) }));
            return await Api.Save("collection", collection);
        }

        private static async Task<JArray> Assignments(string member)
        {
            // Reads a member's assignments as admin, filtered by member id. It returns the result
            // array.
            return (JArray)(await Api.Get($"api/assignment?memberid={member}", await Api.Admin()))["result"];
        }

        private static async Task<JArray> Journey(string type, string token)
        {
            // The type picks the list: the tests use current, history and completed.
            return (JArray)(await Api.Get("api/learning-journey?type=" + type, token))["result"];
        }

        [Fact]
        public async Task AssignmentsAreMadeForMembersRolesAndCollections()
        {
            // The member joins this role when created, so an assignment made to the role reaches
            // the member.
            string role = await Api.Save("memberrole", new MemberRole { Name = Unique("Team") });
            (string member, string _, string token) = await Api.NewMember(m => m.Roles.Add(new MemberRole { Id = Guid.Parse(role) }));
            string course = await Published("course", new Course()),
                roleCourse = await Published("course", new Course()),
                collected = await Published("course", new Course());
            string article = await Published("article", new Article()), memberArticle = await Published("article", new Article());
            string collection = await NewCollection(collected);
            // The start is yesterday at UTC midnight, so the expected due dates are whole days.
            // For example, a start of the 9th with 7 days gives the 16th.
            DateTime start = DateTime.UtcNow.Date.AddDays(-1);
            string admin = await Api.Admin();

            // A single AssignItems call gives the member a course, an article and a collection,
            // each due 7 days after the start.
            AssignItems items = new AssignItems { StartDate = start, DaysToComplete = 7 };
            items.Members.Add(new Member { Id = Guid.Parse(member) });
            items.Courses.Add(new Course { Id = Guid.Parse(course) });
            items.Articles.Add(new Article { Id = Guid.Parse(article) });
            items.Collections.Add(new Collection { Id = Guid.Parse(collection) });
            Assert.Equal(200, Code(await Api.Post("api/assignitems", items, admin)));
            // Courses assigned to the role carry no DaysToComplete, so their assignment has no due
            // date.
            AssignCourses courses = new AssignCourses { StartDate = start };
            courses.MemberRoles.Add(new MemberRole { Id = Guid.Parse(role) });
            courses.Courses.Add(new Course { Id = Guid.Parse(roleCourse) });
            Assert.Equal(200, Code(await Api.Post("api/assigncourses", courses, admin)));
            // This article is assigned directly with its own 2-day limit, separate from the 7-day
            // items.
            AssignArticles articles = new AssignArticles { StartDate = start, DaysToComplete = 2 };
            articles.Members.Add(new Member { Id = Guid.Parse(member) });
            articles.Articles.Add(new Article { Id = Guid.Parse(memberArticle) });
            Assert.Equal(200, Code(await Api.Post("api/assignarticles", articles, admin)));

            JArray assigned = await Assignments(member);
            // The count is 5: three from AssignItems, one through the role and one from
            // AssignArticles.
            Assert.Equal(5, assigned.Count);
            // Fails the test unless exactly one assignment has the given id in the given field,
            // and returns that one.
            JToken Find(string field, string id) => Assert.Single(assigned, a => (string)a[field] == id);
            Assert.Equal(start.AddDays(7), (DateTime)Find("courseId", course)["dueDate"]);
            Assert.Equal(start.AddDays(7), (DateTime)Find("articleId", article)["dueDate"]);
            Assert.Equal(start, (DateTime)Find("collectionId", collection)["startDate"]);
            // The role course is given with no DaysToComplete, so its dueDate is null.
            Assert.Null((DateTime?)Find("courseId", roleCourse)["dueDate"]);
            Assert.Equal(start.AddDays(2), (DateTime)Find("articleId", memberArticle)["dueDate"]);

            // an assignment read carries the course progress or the article signature
            await Api.Get($"api/course/{course}/progress", token);
            await Api.Get($"api/sign/{article}", token);
            // An assignment of a course carries the member's progress on that course.
            Assert.Equal(course, (string)(await Api.Get($"api/assignment/{Find("courseId", course)["id"]}", admin)).SelectToken("result.progress.courseId"));
            Assert.Equal(article,
                (string)(await Api.Get($"api/assignment/{Find("articleId", article)["id"]}", admin)).SelectToken("result.signature.entityId"));
        }

        [Fact]
        public async Task AutoAssignmentsRunWhenAMemberIsSaved()
        {
            string role = await Api.Save("memberrole", new MemberRole { Name = Unique("Team") });
            string course = await Published("course", new Course());
            string collection = await NewCollection(course);
            // An AutoAssignment links a role to a collection with a 3-day limit. It applies to
            // members who hold that role when they are saved.
            AutoAssignment auto = new AutoAssignment { DaysToComplete = 3 };
            auto.MemberRoles.Add(new MemberRole { Id = Guid.Parse(role) });
            auto.Collections.Add(new Collection { Id = Guid.Parse(collection) });
            await Api.Save("autoassignment", auto);

            // Takes the first 10 hex digits of a Guid to make a unique username.
            string name = "learner" + Guid.NewGuid().ToString("N")[..10];
            Member saved = new Member { Username = name, Email = name + "@example.com", Password = "Learn-Pass-1" };
            saved.Roles.Add(new MemberRole { Id = Guid.Parse(role) });
            string member = await Api.Save("member", saved);
            // Setting the returned id makes the next save update this member rather than create
            // another.
            saved.Id = Guid.Parse(member);
            await Api.Save("member", saved); // saved again: the collection is assigned already
            string token = await Api.SignIn(name, "Learn-Pass-1");

            // Only one assignment exists after two saves, so the second save added no duplicate.
            JToken assignment = Assert.Single(await Assignments(member));
            Assert.Equal(collection, (string)assignment["collectionId"]);
            // The due date counts 3 days from the day of assignment in UTC, because the
            // AutoAssignment has no start date.
            Assert.Equal(DateTime.UtcNow.Date.AddDays(3), (DateTime)assignment["dueDate"]);
            // The collection's course shows in the current journey, and the entry records which
            // collection it came through.
            JToken current = Assert.Single(await Journey("current", token));
            Assert.Equal(course, (string)current.SelectToken("item.id"));
            Assert.Equal(collection, (string)current["collectionId"]);
        }

        [Fact]
        public async Task TheLearningJourneyMovesFinishedItemsToHistory()
        {
            Built c = await BuildCourse();
            string article = await Published("article", new Article());
            string unassigned = await Published("article", new Article());
            (string member, string _, string token) = await Api.NewMember();
            // The course and the article are assigned with a start of yesterday and 7 days to
            // complete.
            AssignItems items = new AssignItems { StartDate = DateTime.UtcNow.AddDays(-1), DaysToComplete = 7 };
            items.Members.Add(new Member { Id = Guid.Parse(member) });
            items.Courses.Add(new Course { Id = Guid.Parse(c.Course) });
            items.Articles.Add(new Article { Id = Guid.Parse(article) });
            await Api.Post("api/assignitems", items, await Api.Admin());

            // At first both assigned items are current, compared after sorting, and the history is
            // empty.
            Assert.Equal(new[] { c.Course, article }.OrderBy(i => i),
                (await Journey("current", token)).Select(a => (string)a.SelectToken("item.id")).OrderBy(i => i));
            Assert.Empty(await Journey("history", token));

            // All three units are tracked in course order, which satisfies the gate on lesson 2.
            // The course is completed without generating the quiz.
            foreach ((string lesson, Guid unit) in new[] { (c.Lesson1, c.Unit1), (c.Lesson1, c.QuizUnit), (c.Lesson2, c.Unit3) })
            {
                await Track(c, lesson, unit, token);
            }

            await Api.Get($"api/sign/{article}", token);
            // The unassigned article is signed too. It has no assignment, but it still appears in
            // the history.
            await Api.Get($"api/sign/{unassigned}", token);

            // With both assigned items finished, nothing is left as current.
            Assert.Empty(await Journey("current", token));
            JArray history = await Journey("history", token);
            // The history holds the finished course, the assigned article and the signed
            // unassigned article.
            Assert.Equal(new[] { c.Course, article, unassigned }.OrderBy(i => i), history.Select(a => (string)a.SelectToken("item.id")).OrderBy(i => i));
            // The course's history entry carries its progress, which reads as completed.
            Assert.True((bool)Assert.Single(history, a => (string)a.SelectToken("item.id") == c.Course).SelectToken("progress.completed"));
            // The unassigned article's entry carries the member's signature.
            Assert.NotNull((string)Assert.Single(history, a => (string)a.SelectToken("item.id") == unassigned).SelectToken("signature.dateSigned"));
            // any other type lists the finished assigned items only
            Assert.Equal(new[] { c.Course, article }.OrderBy(i => i),
                (await Journey("completed", token)).Select(a => (string)a.SelectToken("item.id")).OrderBy(i => i));
        }
    }
}
