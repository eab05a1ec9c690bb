/*
 * Checks the report, refresh, download and activity routes on one dataset that Make builds through
 * the API the first time any test awaits Made. Where routes cannot set a date, Store rewrites rows
 * in SQLite directly. Every read goes through Report or Rows, which refresh the report type first.
 * Results are narrowed to this run by the tag-named role, search text or category, so other tests'
 * data stays out. Show flattens rows into "field=value" strings so a whole result is compared in
 * one assertion, and usage totals are compared as differences from a snapshot taken before Make
 * creates anything.
 */
using System.Text;
using Garmerio.API.Models;
using Garmerio.API.Models.Community;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.User;
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmerio.Tests.Api
{
    /// <summary>
    /// Reports and activity on data made once through the other routes: a team of two
    /// members (Ann, Bob) under a manager, both signed up and signed in, Ann's record edited since; a published course
    /// (two lessons, 15 minutes, a quiz of a multiple-choice and an open question) that both are assigned with an
    /// article; Ann completed the course (score 0.5, the choice right; re-saved as started and completed yesterday, 90
    /// minutes apart) and signed the article, Bob answered the choice wrong; a topic with Ann's post and Bob's reply,
    /// liked and disliked. The sign-ups and sign-ins are dated yesterday in the store, as the interval reports end
    /// before today.
    /// </summary>
    public class ReportTests
    {
        /// <summary>
        /// Ids, tokens and dates shared by every test; Make fills them in and the tests only read
        /// them.
        /// </summary>
        private class Data
        {
            /// <summary>
            /// Twelve hex characters put into every name, slug, category and username, so filters
            /// match only this run's rows.
            /// </summary>
            public string Tag = Guid.NewGuid().ToString("N")[..12];
            public string Role, Ann, Bob, AnnToken, BobToken, Course, Article;
            /// <summary>
            /// Fixed before saving so the quiz route and the efficacy report can be queried by a
            /// known question id.
            /// </summary>
            public Guid Choice = Guid.NewGuid();
            /// <summary>
            /// UTC midnight that starts yesterday; every backdated time is an offset from it, e.g.
            /// AddHours(11.5) is 11:30 yesterday.
            /// </summary>
            public DateTime Yesterday = DateTime.UtcNow.Date.AddDays(-1);
            /// <summary>
            /// The first row of each usage report, taken before anything is created.
            /// </summary>
            public JObject UsageBefore;
        }

        /// <summary>
        /// Make runs once per run and every test awaits the same task; if it faults, each of them
        /// fails with that error.
        /// </summary>
        private static readonly Lazy<Task<Data>> Made = new Lazy<Task<Data>>(Make);

        private static readonly string[] Usage = { "ArticleUsageReport", "CourseUsageReport", "CommunityUsageReport" };

        /// <summary>
        /// Opens its own connection for each call and binds every name and value as a parameter;
        /// dates are passed as strings in Database.DateFormat.
        /// </summary>
        private static void Store(string sql, params (string Name, object Value)[] parameters)
        {
            using SqliteConnection connection = Database.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            foreach ((string name, object value) in parameters)
            {
                command.Parameters.AddWithValue(name, value);
            }

            command.ExecuteNonQuery();
        }

        private static async Task<Data> Make()
        {
            Data d = new Data();
            string admin = await Api.Admin();
            // Task.WhenAll keeps the order of Usage, so each first row lands under its own report
            // name.
            d.UsageBefore = new JObject(await Task.WhenAll(Usage.Select(async t => new JProperty(t, (await Rows(t))[0]))));

            d.Role = await Api.Save("memberrole", new MemberRole { Name = "Team " + d.Tag });
            string manager = await Api.Save("member", new Member
            {
                Username = "max" + d.Tag,
                Email = "max" + d.Tag + "@example.com",
                Password = "Report-Pass-1",
                FirstName = "Max",
                LastName = "Boss"
            });
            // Saves a learner in the team role, reporting to the manager, then signs in; returns
            // the member id and the token.
            async Task<(string, string)> Learner(string first)
            {
                Member member = new Member
                {
                    Username = first + d.Tag,
                    Email = first + d.Tag + "@example.com",
                    Password = "Report-Pass-1",
                    FirstName = first,
                    LastName = "L" + d.Tag,
                    JobTitle = "Clerk",
                    Location = "Oslo"
                };
                member.Roles.Add(new MemberRole { Id = Guid.Parse(d.Role) });
                member.ReportsTo.Entity = new Member { Id = Guid.Parse(manager) };
                return (await Api.Save("member", member), await Api.SignIn(first + d.Tag, "Report-Pass-1"));
            }
            (d.Ann, d.AnnToken) = await Learner("Ann");
            (d.Bob, d.BobToken) = await Learner("Bob");
            // Read back, given a new job title and saved again, so the record has been edited
            // since it was created.
            Member ann = (await Api.Get($"api/member/{d.Ann}", admin))["result"].ToObject<Member>();
            ann.JobTitle = "Chief clerk";
            await Api.Save("member", ann);

            d.Course = await Api.Save("course", new Course { Name = "Course " + d.Tag, Slug = "course-" + d.Tag, Category = "Cat" + d.Tag, Instructor = "Ida" });
            MultipleChoiceQuestion choice = new MultipleChoiceQuestion { Id = d.Choice, Name = "Sum", QuestionText = "2 + 2?" };
            Guid right = Guid.NewGuid(), wrong = Guid.NewGuid(), unit1 = Guid.NewGuid(), quizUnit = Guid.NewGuid(), unit2 = Guid.NewGuid();
            choice.Answers.Add(new MultipleChoiceAnswer { Id = right, Name = "4", IsCorrect = true });
            choice.Answers.Add(new MultipleChoiceAnswer { Id = wrong, Name = "5" });
            // Completion times of 10 and 5 make the 15 that the statistics and duration reports
            // expect.
            Lesson lesson1 = new Lesson { Name = "Lesson 1 " + d.Tag, CompletionTime = 10 };
            lesson1.Units.Add(new RichTextUnit { Id = unit1, Name = "Intro", Markup = "<p>Hello</p>" });
            lesson1.Units.Add(new QuizUnit { Id = quizUnit, Name = "Quiz", NumQuizQuestions = 2, PassingPercentage = 0.5 });
            lesson1.Questions.Add(choice);
            // A plain question that is never answered; with the multiple-choice one it makes
            // numQuestions=2.
            lesson1.Questions.Add(new Question { Name = "Why", QuestionText = "Why?" });
            string l1 = await Api.Save("lesson", lesson1, d.Course, "Children", levels: 2);
            Lesson lesson2 = new Lesson { Name = "Lesson 2 " + d.Tag, CompletionTime = 5 };
            lesson2.Units.Add(new RichTextUnit { Id = unit2, Name = "More", Markup = "<p>More</p>" });
            string l2 = await Api.Save("lesson", lesson2, d.Course, "Children", levels: 2);
            // Publishing with descendants publishes the two lessons along with the course.
            await Api.Get($"api/publish/{d.Course}?includeDescendants=true", admin);
            d.Article = await Api.Save("article", new Article
            {
                Name = "Article " + d.Tag,
                Slug = "article-" + d.Tag,
                Category = "Cat" + d.Tag,
                Author = "Aud"
            }, publish: true);
            // Started eight days ago with ten days to complete, so both items fall due in two
            // days; that is what puts Bob's unfinished items in the danger-zone report.
            await Api.Post("api/assignitems", new AssignItems
            {
                Members = { new Member { Id = Guid.Parse(d.Ann) }, new Member { Id = Guid.Parse(d.Bob) } },
                Courses = { new Course { Id = Guid.Parse(d.Course) } },
                Articles = { new Article { Id = Guid.Parse(d.Article) } },
                StartDate = DateTime.UtcNow.AddDays(-8),
                DaysToComplete = 10
            }, admin);

            await Api.Get($"api/course/{d.Course}/trackprogress/{l1}/{unit1}", d.AnnToken);
            // Each learner generates a quiz on lesson 1, answers the multiple-choice question (Ann
            // right, Bob wrong) and completes it. The open question stays unanswered, so Ann
            // scores 1 of 2 = 0.5, and the question fails 1 of 2 attempts, the 0.5 failure rate.
            foreach ((string token, Guid answer) in new[] { (d.AnnToken, right), (d.BobToken, wrong) })
            {
                string quiz = (string)(await Api.Get($"api/quiz/generate/{l1}", token)).SelectToken("result.id");
                await Api.Get($"api/quiz/{quiz}/respondmultiplechoice?question={d.Choice}&answer={answer}", token);
                await Api.Get($"api/quiz/{quiz}/complete", token);
            }
            await Api.Get($"api/course/{d.Course}/trackprogress/{l1}/{quizUnit}", d.AnnToken);
            // With the intro, quiz and lesson 2 units tracked, Ann's course reaches
            // percentComplete=1.
            await Api.Get($"api/course/{d.Course}/trackprogress/{l2}/{unit2}", d.AnnToken);
            CourseProgress progress = (await Api.Get($"api/course/{d.Course}/progress", d.AnnToken))["result"].ToObject<CourseProgress>();
            // Started at 10:00 and completed at 11:30 yesterday: the 90-minute duration the
            // learning and duration reports expect, and a completion dated yesterday for the trend
            // report.
            progress.DateStarted = d.Yesterday.AddHours(10);
            progress.DateCompleted = d.Yesterday.AddHours(11.5);
            await Api.Save("courseprogress", progress);
            // Signing the article gives Ann's article row percentComplete=1 and the signed row in
            // the signature report.
            await Api.Get($"api/sign/{d.Article}", d.AnnToken);

            string topic = await Api.Save("topic", new Topic { Name = "Topic " + d.Tag, Slug = "topic-" + d.Tag }, publish: true);
            string post = await Api.Save("post", new Post
            {
                Name = "Post " + d.Tag,
                Content = "Hello",
                Member = { Entity = new Member { Id = Guid.Parse(d.Ann) } }
            }, topic, "Posts", token: d.AnnToken);
            // The reply is saved under the post's own Posts, which makes it a reply rather than a
            // second discussion.
            string reply = await Api.Save("post", new Post
            {
                Name = "Reply " + d.Tag,
                Content = "Hi",
                Member = { Entity = new Member { Id = Guid.Parse(d.Bob) } }
            }, post, "Posts", token: d.BobToken);
            // Counter bumps: Bob likes the post, the article and the course; Ann likes and
            // dislikes the reply. The discussion report adds the post's and the reply's counts, 1
            // + 1 = 2 likes and 1 dislike.
            foreach ((string url, string token) in new[]
            {
                ("inclikes/" + post, d.BobToken),
                ("inclikes/" + reply, d.AnnToken),
                ("incdislikes/" + reply, d.AnnToken),
                ("inclikes/" + d.Article, d.BobToken),
                ("inclikes/" + d.Course, d.BobToken)
            })
            {
                await Api.Get("api/" + url, token);
            }

            // Interaction records, kept apart from the counters: the team-filtered usage test
            // expects exactly these, one post like, one article dislike and one course like.
            await Api.Save("contentinteraction", new ContentInteraction { MemberId = Guid.Parse(d.Bob), ContentId = Guid.Parse(post), Liked = true }, token: d.BobToken);
            await Api.Save("contentinteraction", new ContentInteraction
            {
                MemberId = Guid.Parse(d.Ann),
                ContentId = Guid.Parse(d.Article),
                Liked = false
            }, token: d.AnnToken);
            await Api.Save("contentinteraction", new ContentInteraction
            {
                MemberId = Guid.Parse(d.Ann),
                ContentId = Guid.Parse(d.Course),
                Liked = true
            }, token: d.AnnToken);
            // One activity of type 3 by Ann on the article.
            await Api.Get($"api/activity/log?type=3&entityid={d.Article}", d.AnnToken);

            // Moves both learners' type 5 and 6 activity rows to noon yesterday, since the
            // interval reports end before today; the activity test reads Bob's type 6 row on that
            // date.
            Store("UPDATE [ActivityLog] SET [ActivityDate] = @date WHERE [UserId] IN (@a, @b) AND [ActivityType] IN (5, 6)",
                ("@date", d.Yesterday.AddHours(12).ToString(Database.DateFormat)), ("@a", d.Ann), ("@b", d.Bob));
            return d;
        }

        /// <summary>Refreshes the report type (a no-op without a refresher) and reads it with the query.</summary>
        private static async Task<JObject> Report(string type, string query = "")
        {
            string admin = await Api.Admin();
            // The refresh must report 200 before the read, so each read sees the data made before
            // it.
            Assert.Equal(200, (int)(await Api.Get("api/refreshreport/" + type, admin)).SelectToken("status.code"));
            return await Api.Get($"api/report/{type}?{query}", admin);
        }

        private static async Task<JArray> Rows(string type, string query = "")
        {
            JObject report = await Report(type, query);
            // A non-array result throws with the whole envelope, so the failure shows the API's
            // status and message.
            return report["result"] as JArray ?? throw new Exception(type + ": " + report);
        }

        /// <summary>The rows as "field=value" lists of the fields given, in order.</summary>
        private static string[] Show(IEnumerable<JToken> rows, params string[] fields)
        {
            // Floats print with up to three decimals (1.0 as "1", 0.5 as "0.5"), and a null value
            // prints as nothing, as in "duration=". A field absent from a row throws, since r[f]
            // is then null.
            return rows.Select(r => string.Join(" ", fields.Select(f => f + "="
                + (r[f].Type == JTokenType.Float ? ((double)r[f]).ToString("0.###") : (string)r[f])))).ToArray();
        }

        private static DateTime Time(JToken value)
        {
            // Parsed dates are turned to UTC so they compare with values built from
            // DateTime.UtcNow.
            return ((DateTime)value).ToUniversalTime();
        }

        [Fact]
        public async Task StatisticsReportsCountLessonsQuestionsViewsLikesAndPosts()
        {
            Data d = await Made.Value;
            // One second back, so a refresh within the same second still counts as at or after
            // start.
            DateTime start = DateTime.UtcNow.AddSeconds(-1);

            // numLikes=1 is Bob's counter like, and numQuestions counts both lesson 1 questions.
            Assert.Equal(new[] { "courseName=Course " + d.Tag + " instructor=Ida numLessons=2 numQuestions=2 numLikes=1 completionTime=15" },
                Show(await Rows("CourseStatisticsReport", $"search={d.Tag}&category=Cat{d.Tag}"),
                    "courseName", "instructor", "numLessons", "numQuestions", "numLikes", "completionTime"));
            // Ann's interaction marking the article disliked leaves numDislikes at 0: these counts
            // follow the counters, not the interaction records.
            Assert.Equal(new[] { "articleName=Article " + d.Tag + " author=Aud numViews=1 numLikes=1 numDislikes=0 numComments=0" },
                Show(await Rows("ArticleStatisticsReport", $"search={d.Tag}&category=Cat{d.Tag}"),
                    "articleName", "author", "numViews", "numLikes", "numDislikes", "numComments"));
            Assert.Equal(new[] { "topicName=Topic " + d.Tag + " numDiscussions=1 numPosts=2 numLikes=1 numDislikes=0" },
                Show(await Rows("TopicStatisticsReport", "search=" + d.Tag), "topicName", "numDiscussions", "numPosts", "numLikes", "numDislikes"));
            // The post's own like, and its reply's like and dislike.
            Assert.Equal(new[] { "discussionName=Post " + d.Tag + " authorFirstName=Ann numReplies=1 numHiddenReplies=0 numLikes=2 numDislikes=1" },
                Show(await Rows("DiscussionStatisticsReport", "search=" + d.Tag),
                    "discussionName", "authorFirstName", "numReplies", "numHiddenReplies", "numLikes", "numDislikes"));

            JArray times = (JArray)(await Api.Get("api/reporttimes", await Api.Admin()))["result"];
            foreach (string type in new[] { "CourseStatisticsReport", "ArticleStatisticsReport", "TopicStatisticsReport", "DiscussionStatisticsReport" })
            {
                // Each statistics report refreshed above must show a lastRefresh at or after
                // start.
                Assert.True(Time(times.Single(t => (string)t["reportType"] == type)["lastRefresh"]) >= start, type);
            }
        }

        [Fact]
        public async Task UsageReportsCountTheNewContentAndTheTeamsLikesAndSignIns()
        {
            Data d = await Made.Value;
            string roles = "roles=" + d.Role;

            JObject after = new JObject(await Task.WhenAll(Usage.Select(async t => new JProperty(t, (await Rows(t))[0]))));
            // The after-minus-before difference of each field: an article count of 40 before and
            // 41 after gives "count+1".
            string[] Added(string type, params string[] fields) => fields.Select(f => f + "+" + ((int)after[type][f] - (int)d.UsageBefore[type][f])).ToArray();
            Assert.Equal(new[] { "count+1", "publishedCount+1", "unpublishedCount+0" },
                Added("ArticleUsageReport", "count", "publishedCount", "unpublishedCount"));
            Assert.Equal(new[] { "count+1", "publishedCount+1", "unpublishedCount+0" },
                Added("CourseUsageReport", "count", "publishedCount", "unpublishedCount"));
            Assert.Equal(new[] { "topicCount+1", "discussionCount+1", "replyCount+1" },
                Added("CommunityUsageReport", "topicCount", "discussionCount", "replyCount"));

            // Likes by the team's members only.
            Assert.Equal(new[] { "likedCount=0 dislikedCount=1" }, Show(await Rows("ArticleUsageReport", roles), "likedCount", "dislikedCount"));
            Assert.Equal(new[] { "likedCount=1" }, Show(await Rows("CourseUsageReport", roles), "likedCount"));
            Assert.Equal(new[] { "likedCount=1 dislikedCount=0" }, Show(await Rows("CommunityUsageReport", roles), "likedCount", "dislikedCount"));
            // Two team members, one team, and two sign-ins, one per learner.
            Assert.Equal(new[] { "memberCount=2 teamCount=1 signInCount=2" },
                Show(await Rows("PeopleUsageReport", roles), "memberCount", "teamCount", "signInCount"));

            // A member who joined two years ago counts for all time, not for the last 12 months.
            string role = await Api.Save("memberrole", new MemberRole { Name = "Old " + d.Tag });
            Member old = new Member { Username = "old" + d.Tag, Email = "old" + d.Tag + "@example.com", Password = "Report-Pass-1", FirstName = "Old" };
            old.Roles.Add(new MemberRole { Id = Guid.Parse(role) });
            // The new member's creation date is backdated two years directly in the store.
            Store("UPDATE [Member] SET [DateCreated] = @old WHERE [Id] = @id",
                ("@old", DateTime.UtcNow.AddYears(-2).ToString(Database.DateFormat)), ("@id", await Api.Save("member", old)));
            // In order: all time finds 1, 12 months finds 0, and no period finds 0 too, so the
            // default period is not all time.
            Assert.Equal(new[] { "memberCount=1", "memberCount=0", "memberCount=0" },
                await Task.WhenAll(new[] { "&period=all", "&period=12months", "" }.Select(async p => Show(await Rows("PeopleUsageReport", "roles=" + role + p), "memberCount")[0])));
        }

        [Fact]
        public async Task LearningReportsShowEachAssignedItemsProgressByMemberAndByTeam()
        {
            Data d = await Made.Value;
            string roles = "roles=" + d.Role;
            string[] fields = { "memberFirstName", "managerFirstName", "courseName", "articleName", "percentComplete", "duration", "finalScore" };

            JObject learning = await Report("LearningReport", roles);
            // Rows come member by member, the article row before the course row; only Ann's
            // completed course has a duration and a score.
            Assert.Equal(new[]
            {
                $"memberFirstName=Ann managerFirstName=Max courseName= articleName=Article {d.Tag} percentComplete=1 duration= finalScore=",
                $"memberFirstName=Ann managerFirstName=Max courseName=Course {d.Tag} articleName= percentComplete=1 duration=90 finalScore=0.5",
                $"memberFirstName=Bob managerFirstName=Max courseName= articleName=Article {d.Tag} percentComplete=0 duration= finalScore=",
                $"memberFirstName=Bob managerFirstName=Max courseName=Course {d.Tag} articleName= percentComplete=0 duration= finalScore="
            }, Show(learning["result"], fields));
            // Ann's course row carries the backdated completion, 11:30 yesterday.
            Assert.Equal(d.Yesterday.AddHours(11.5), Time(learning.SelectToken("result[1].dateCompleted")));

            // Sorted by PercentComplete descending, the four rows run 1, 1, 0, 0; start=1 total=2
            // returns the second and third, 1 and 0, so start is a zero-based offset, while
            // totalResults still counts all four.
            JObject page = await Report("LearningReport", roles + "&sort=main.[PercentComplete]&sortdir=desc&start=1&total=2");
            Assert.Equal(4, (int)page.SelectToken("paging.totalResults"));
            Assert.Equal(new[] { "percentComplete=1", "percentComplete=0" }, Show(page["result"], "percentComplete"));

            // Grouped by team, each item averages the two members, (1 + 0) / 2 = 0.5; the duration
            // comes from Ann's completion alone.
            Assert.Equal(new[]
            {
                $"memberRoleName=Team {d.Tag} courseName= articleName=Article {d.Tag} percentComplete=0.5 duration=",
                $"memberRoleName=Team {d.Tag} courseName=Course {d.Tag} articleName= percentComplete=0.5 duration=90"
            }, Show(await Rows("LearningReport", roles + "&group=team"), "memberRoleName", "courseName", "articleName", "percentComplete", "duration"));

            // Unfiltered, so other tests' courses may appear; only this run's course row is
            // required.
            Assert.Contains($"courseName=Course {d.Tag} percentComplete=0.5",
                Show(await Rows("AssignedLearningProgressReport"), "courseName", "percentComplete"));
            Assert.Contains($"articleName=Article {d.Tag} percentComplete=0.5",
                Show(await Rows("AssignedLearningProgressReport", "filter=article"), "articleName", "percentComplete"));

            // Due in two days of ten, and Bob has done neither.
            Assert.Equal(new[]
            {
                $"memberFirstName=Bob courseName= articleName=Article {d.Tag} numRemindersSent=0",
                $"memberFirstName=Bob courseName=Course {d.Tag} articleName= numRemindersSent=0"
            }, Show(await Rows("AssignedLearningDangerZoneReport", roles), "memberFirstName", "courseName", "articleName", "numRemindersSent"));
            Assert.Equal(new[]
            {
                $"memberRoleName=Team {d.Tag} courseName= percentComplete=0",
                $"memberRoleName=Team {d.Tag} courseName=Course {d.Tag} percentComplete=0"
            }, Show(await Rows("AssignedLearningDangerZoneReport", roles + "&group=team"), "memberRoleName", "courseName", "percentComplete"));
        }

        [Fact]
        public async Task SignInAndSignUpReportsCountTheTeamPerInterval()
        {
            Data d = await Made.Value;
            string roles = "roles=" + d.Role;

            Assert.Equal(new[] { "firstName=Ann location=Oslo" }, Show(await Rows("MemberSignInDetailReport", roles + "&search=Ann"), "firstName", "location"));
            Assert.Equal(2, (await Rows("MemberSignInDetailReport", roles)).Count);

            // Bucket starts for yesterday: the day itself, the Sunday before (DayOfWeek counts
            // from Sunday as 0), the 1st of the month, and January 1st. A Wednesday the 17th falls
            // in the week starting Sunday the 14th.
            Dictionary<string, DateTime> buckets = new Dictionary<string, DateTime>
            {
                ["daily"] = d.Yesterday,
                ["weekly"] = d.Yesterday.AddDays(-(int)d.Yesterday.DayOfWeek),
                ["monthly"] = d.Yesterday.AddDays(1 - d.Yesterday.Day),
                ["yearly"] = d.Yesterday.AddDays(1 - d.Yesterday.DayOfYear)
            };
            foreach ((string interval, DateTime bucket) in buckets)
            {
                JArray signIns = await Rows("MemberSignInsReport", roles + "&interval=" + interval);
                // Exactly one bucket may hold sign-ins, and it must hold both learners' two.
                Assert.Equal(new[] { bucket.ToString("yyyy-MM-dd") + " 2" },
                    signIns.Where(r => (int)r["numSignins"] > 0).Select(r => Time(r["date"]).ToString("yyyy-MM-dd") + " " + r["numSignins"]));
            }
            JArray signUps = await Rows("NewMemberSignupsReport", roles);
            // Both learners' sign-ups land on yesterday.
            Assert.Equal(new[] { d.Yesterday.ToString("yyyy-MM-dd") + " 2" },
                signUps.Where(r => (int)r["numSignups"] > 0).Select(r => Time(r["date"]).ToString("yyyy-MM-dd") + " " + r["numSignups"]));
        }

        [Fact]
        public async Task QuestionEfficacyGivesEachQuestionsFailureRate()
        {
            Data d = await Made.Value;

            // total=1000 so one page holds every question, other tests' included.
            JToken row = (await Rows("QuestionEfficacyReport", "total=1000")).Single(r => (string)r["questionId"] == d.Choice.ToString());
            Assert.Equal($"courseName=Course {d.Tag} lessonName=Lesson 1 {d.Tag} questionText=2 + 2? percentFailure=0.5",
                Show(new[] { row }, "courseName", "lessonName", "questionText", "percentFailure").Single());
        }

        [Fact]
        public async Task SignatureReportListsSignedAndUnsignedArticles()
        {
            Data d = await Made.Value;
            string roles = "roles=" + d.Role;

            Assert.Equal(new[] { "memberFirstName=Ann managerFirstName=Max", "memberFirstName=Bob managerFirstName=Max" },
                Show(await Rows("SignatureReport", roles), "memberFirstName", "managerFirstName"));
            JArray signed = await Rows("SignatureReport", roles + "&type=signed");
            Assert.Equal(new[] { "memberFirstName=Ann articleName=Article " + d.Tag }, Show(signed, "memberFirstName", "articleName"));
            // Only the signed row carries a date.
            Assert.NotNull((string)signed[0]["dateSigned"]);
            Assert.Equal(new[] { "memberFirstName=Bob dateSigned=" },
                Show(await Rows("SignatureReport", roles + "&type=unsigned"), "memberFirstName", "dateSigned"));
        }

        [Fact]
        public async Task CourseDurationAndCompletionTrendFollowTheCompletions()
        {
            Data d = await Made.Value;

            Assert.Equal(new[] { $"courseName=Course {d.Tag} completionTime=15 averageDuration=90" },
                Show(await Rows("CourseDurationReport", "search=" + d.Tag), "courseName", "completionTime", "averageDuration"));
            // Ann's completion scored 0.5, below the pass mark of 0.8: a failure.
            JArray trend = await Rows("CourseCompletionTrendReport", "roles=" + d.Role);
            // Each row reads as date, completions and failures: one completion, and it counted as
            // a failure.
            Assert.Equal(new[] { d.Yesterday.ToString("yyyy-MM-dd") + " 1 1" }, trend.Where(r => (int)r["numCompletions"] > 0)
                .Select(r => Time(r["dateCompleted"]).ToString("yyyy-MM-dd") + " " + r["numCompletions"] + " " + r["numFailures"]));
        }

        [Fact]
        public async Task DownloadGivesTheExportColumnsAsCsvWithTheOffsetApplied()
        {
            Data d = await Made.Value;
            string admin = await Api.Admin();
            async Task<string[]> Csv(string type, string query)
            {
                JObject response = await Api.Get($"api/downloadreport/{type}?{query}", admin);
                // The download result is the CSV in Base64; trailing newlines are trimmed before
                // splitting, so no empty last line remains.
                return Encoding.UTF8.GetString(Convert.FromBase64String((string)response["result"])).TrimEnd('\n').Split('\n');
            }

            // Read without an offset, to work out the expected shifted times.
            JToken row = (await Rows("ArticleStatisticsReport", "search=" + d.Tag))[0];
            string[] csv = await Csv("ArticleStatisticsReport", $"search={d.Tag}&utcoffset=-5");
            Assert.Equal("\"Article\",\"Author\",\"Category\",\"Views\",\"Likes\",\"Dislikes\",\"Comments\",\"Published\",\"Last Updated\"", csv[0]);
            // Shifts a UTC time by the -5 offset, so 14:30 UTC prints as 9:30 PM minus twelve
            // hours, i.e. 9:30 AM, in the CSV's format.
            string Local(string field) => Time(row[field]).AddHours(-5).ToString("M/d/yyyy h:mm tt");
            Assert.Equal($"\"Article {d.Tag}\",\"Aud\",\"Cat{d.Tag}\",\"1\",\"1\",\"0\",\"0\",\"{Local("datePublished")}\",\"{Local("lastUpdated")}\"",
                Assert.Single(csv.Skip(1)));

            // A UTC date column is not shifted.
            csv = await Csv("MemberSignInsReport", $"roles={d.Role}&utcoffset=-5");
            Assert.Equal("\"Date\",\"Sign-ins\"", csv[0]);
            // The sign-ins date still prints as yesterday, not shifted by -5.
            Assert.Contains($"\"{d.Yesterday:M/d/yyyy}\",\"2\"", csv);
        }

        [Fact]
        public async Task UnknownReportTypesAreRefused()
        {
            string admin = await Api.Admin();
            // Refresh answers 404 for an unknown type, while report and download answer 400.
            Assert.Equal(404, (int)(await Api.Get("api/refreshreport/NoSuchReport", admin)).SelectToken("status.code"));
            Assert.Equal(400, (int)(await Api.Get("api/report/NoSuchReport", admin)).SelectToken("status.code"));
            Assert.Equal(400, (int)(await Api.Get("api/downloadreport/NoSuchReport", admin)).SelectToken("status.code"));
        }

        [Fact]
        public async Task TheReportJobRefreshesTheDueReportsWhenEnabled()
        {
            string admin = await Api.Admin();
            await Api.Get("api/refreshreport/TopicStatisticsReport", admin);
            await Api.Get("api/refreshreport/CourseStatisticsReport", admin);
            // Refreshed hourly: the topic report is not due, the course report (last refreshed two hours ago) is.
            Store("UPDATE [ReportTime] SET [LastRefresh] = @old WHERE [ReportType] = 'CourseStatisticsReport'",
                ("@old", DateTime.UtcNow.AddHours(-2).ToString(Database.DateFormat)));
            // The job counts as having run once a refresh time passes this instant.
            DateTime mark = DateTime.UtcNow;

            // A second host with Core:EnableReports set; await using disposes it when the test
            // ends.
            await using WebApplicationFactory<Program> enabled = Api.Instance.WithWebHostBuilder(b => b.UseSetting("Core:EnableReports", "true"));
            HttpClient client = enabled.CreateClient();
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", admin);
            Dictionary<string, DateTime> times = null;
            // Polls every 500 ms, at most 60 times (30 s), until the course report's lastRefresh
            // passes mark; on the first pass times is null, the lifted comparison is false, and
            // the loop runs.
            for (int i = 0; i < 60 && !(times?["CourseStatisticsReport"] > mark); i++)
            {
                await Task.Delay(500);
                times = ((JArray)(await Api.Json(await client.GetAsync("api/reporttimes")))["result"])
                    .ToDictionary(t => (string)t["reportType"], t => Time(t["lastRefresh"]));
            }
            Assert.True(times["CourseStatisticsReport"] > mark);
            // The topic report, refreshed within the hour, is left alone.
            Assert.True(times["TopicStatisticsReport"] < mark);
        }

        [Fact]
        public async Task ActivityIsLoggedForTheSignedInUserAndCountedPerInterval()
        {
            Data d = await Made.Value;
            string admin = await Api.Admin();
            // Bob logs type 7 twice on the article and once on the course, and each call must
            // answer 200.
            foreach (string entity in new[] { d.Article, d.Article, d.Course })
            {
                Assert.Equal(200, (int)(await Api.Get($"api/activity/log?type=7&entityid={entity}", d.BobToken)).SelectToken("status.code"));
            }

            await Api.Get($"api/activity/log?type=3&entityid={d.Course}", d.BobToken);
            DateTime today = DateTime.UtcNow.Date;
            async Task<string[]> Counts(string query)
            {
                JObject result = await Api.Get($"api/activity?userid={d.Bob}&{query}", admin);
                return result.SelectToken("result.counts").Select(c => $"{Time(c["date"]):yyyy-MM-dd} {c["activityType"]}x{c["count"]}").ToArray();
            }

            // Counts are Bob's only: one type 3 and three type 7 today; Ann's type 3 from Make is
            // not included.
            Assert.Equal(new[] { $"{today:yyyy-MM-dd} 3x1", $"{today:yyyy-MM-dd} 7x3" }, await Counts("types=3,7"));
            // Only the two article entries, bucketed to the first of the month.
            Assert.Equal(new[] { $"{today.AddDays(1 - today.Day):yyyy-MM-dd} 7x2" }, await Counts("types=7&entitytype=article&interval=Month"));
            // The type 6 row that Make moved to yesterday, found by a one-day range.
            Assert.Equal(new[] { $"{d.Yesterday:yyyy-MM-dd} 6x1" }, await Counts($"types=6&datefrom={d.Yesterday:yyyy-MM-dd}&dateto={d.Yesterday:yyyy-MM-dd}"));
            // Nothing is dated tomorrow or later.
            Assert.Empty(await Counts($"types=7&datefrom={today.AddDays(1):yyyy-MM-dd}"));
            // With no query at all the route answers 400.
            Assert.Equal(400, (int)(await Api.Get("api/activity", admin)).SelectToken("status.code"));
        }
    }
}
