using Garmerio.API.Models;
using Garmerio.API.Models.Community;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.User;
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmerio.Tests.Api
{
	public class ReportTests
	{
		private class Data
		{
			public string Tag = Guid.NewGuid().ToString("N")[..12];
			public string Role, Manager, A, B, ATok, BTok, Course, Lesson1, Lesson2, Article, Topic, Post, Reply;
			public Guid Unit1 = Guid.NewGuid(), QuizUnit = Guid.NewGuid(), Unit3 = Guid.NewGuid(), Choice = Guid.NewGuid(), Right = Guid.NewGuid(), Wrong = Guid.NewGuid(), Open = Guid.NewGuid();
		}

		private static readonly Lazy<Task<Data>> Made = new Lazy<Task<Data>>(Make);

		private static async Task<string> Save(string type, object entity, string parentId = null, string parentProperty = null, int levels = -1, bool publish = false, string token = null)
		{
			Dictionary<string, string> fields = new Dictionary<string, string> { ["Levels"] = levels.ToString(), ["Publish"] = publish.ToString() };
			if (parentId != null)
				fields["ParentId"] = parentId;
			if (parentProperty != null)
				fields["ParentProperty"] = parentProperty;
			MultipartFormDataContent form = new MultipartFormDataContent();
			form.Add(new ByteArrayContent(Objects.Package(entity)), "Data", "data.json");
			foreach (KeyValuePair<string, string> field in fields)
				form.Add(new StringContent(field.Value), field.Key);
			HttpClient client = Api.Client(token ?? await Api.Admin());
			client.DefaultRequestHeaders.Add("unpublished", "true");
			JObject saved = await Api.Json(await client.PostAsync("api/" + type, form));
			return (string)saved.SelectToken("result.id") ?? throw new Exception(type + " not saved: " + saved);
		}

		private static async Task<Data> Make()
		{
			Data d = new Data();
			string admin = await Api.Admin();
			d.Role = await Save("memberrole", new MemberRole { Name = "Team " + d.Tag });
			d.Manager = await Save("member", new Member { Username = "mgr" + d.Tag, Email = "mgr" + d.Tag + "@example.com", Password = "Report-Pass-1", FirstName = "Max", LastName = "Boss" + d.Tag });
			async Task<string> Learner(string first)
			{
				Member m = new Member { Username = first + d.Tag, Email = first + d.Tag + "@example.com", Password = "Report-Pass-1", FirstName = first, LastName = "L" + d.Tag, JobTitle = "Clerk", Location = "Oslo" };
				m.Roles.Add(new MemberRole { Id = Guid.Parse(d.Role) });
				m.ReportsTo.Entity = new Member { Id = Guid.Parse(d.Manager) };
				return await Save("member", m);
			}
			d.A = await Learner("Ann");
			d.B = await Learner("Bob");
			d.ATok = await Api.SignIn("Ann" + d.Tag, "Report-Pass-1");
			d.BTok = await Api.SignIn("Bob" + d.Tag, "Report-Pass-1");

			string name = "Course " + d.Tag;
			d.Course = await Save("course", new Course { Name = name, Slug = name.Replace(' ', '-'), Category = "Cat" + d.Tag, Instructor = "Ida" });
			MultipleChoiceQuestion choice = new MultipleChoiceQuestion { Id = d.Choice, Name = "Sum", QuestionText = "2 + 2? " + d.Tag };
			choice.Answers.Add(new MultipleChoiceAnswer { Id = d.Right, Name = "4", IsCorrect = true });
			choice.Answers.Add(new MultipleChoiceAnswer { Id = d.Wrong, Name = "5" });
			Lesson lesson1 = new Lesson { Name = "Lesson 1 " + d.Tag, CompletionTime = 10 };
			lesson1.Units.Add(new RichTextUnit { Id = d.Unit1, Name = "Intro", Markup = "<p>Hello</p>" });
			lesson1.Units.Add(new QuizUnit { Id = d.QuizUnit, Name = "Quiz", NumQuizQuestions = 2, PassingPercentage = 0.5 });
			lesson1.Questions.Add(choice);
			lesson1.Questions.Add(new Question { Id = d.Open, Name = "Why", QuestionText = "Why?" });
			d.Lesson1 = await Save("lesson", lesson1, d.Course, levels: 2);
			Lesson lesson2 = new Lesson { Name = "Lesson 2 " + d.Tag, CompletionTime = 5 };
			lesson2.Units.Add(new RichTextUnit { Id = d.Unit3, Name = "More", Markup = "<p>More</p>" });
			d.Lesson2 = await Save("lesson", lesson2, d.Course, levels: 2);
			await Api.Get($"api/publish/{d.Course}?includeDescendants=true", admin);
			d.Article = await Save("article", new Article { Name = "Article " + d.Tag, Slug = "article-" + d.Tag, Category = "Cat" + d.Tag, Author = "Aud" }, publish: true);

			JObject assigned = await Api.Post("api/assignitems", new AssignItems { Members = { new Member { Id = Guid.Parse(d.A) }, new Member { Id = Guid.Parse(d.B) } }, Courses = { new Course { Id = Guid.Parse(d.Course) } }, Articles = { new Article { Id = Guid.Parse(d.Article) } }, StartDate = DateTime.UtcNow.AddDays(-8), DaysToComplete = 10 }, admin);
			Console.WriteLine("ASSIGN " + assigned);

			// Ann: the whole course with the choice right; Bob: the choice wrong
			await Api.Get($"api/course/{d.Course}/progress", d.ATok);
			await Api.Get($"api/course/{d.Course}/trackprogress/{d.Lesson1}/{d.Unit1}", d.ATok);
			foreach ((string tok, Guid answer) in new[] { (d.ATok, d.Right), (d.BTok, d.Wrong) })
			{
				string quiz = (string)(await Api.Get($"api/quiz/generate/{d.Lesson1}", tok)).SelectToken("result.id");
				await Api.Get($"api/quiz/{quiz}/respondmultiplechoice?question={d.Choice}&answer={answer}", tok);
				await Api.Get($"api/quiz/{quiz}/complete", tok);
			}
			await Api.Get($"api/course/{d.Course}/trackprogress/{d.Lesson1}/{d.QuizUnit}", d.ATok);
			await Api.Get($"api/course/{d.Course}/trackprogress/{d.Lesson2}/{d.Unit3}", d.ATok);
			Console.WriteLine("PROGRESS " + await Api.Get($"api/course/{d.Course}/progress", d.ATok));
			Console.WriteLine("SIGN " + await Api.Get($"api/sign/{d.Article}", d.ATok));

			string topicName = "Topic " + d.Tag;
			d.Topic = await Save("topic", new Topic { Name = topicName, Slug = topicName.Replace(' ', '-').ToLower() }, publish: true);
			d.Post = await Save("post", new Post { Name = "Post " + d.Tag, Content = "Hello", Member = { Entity = new Member { Id = Guid.Parse(d.A) } } }, d.Topic, "Posts", token: d.ATok);
			d.Reply = await Save("post", new Post { Name = "Reply " + d.Tag, Content = "Hi", Member = { Entity = new Member { Id = Guid.Parse(d.B) } } }, d.Post, "Posts", token: d.BTok);
			Console.WriteLine("LIKE " + await Api.Get($"api/inclikes/{d.Post}", d.BTok));
			await Api.Get($"api/inclikes/{d.Reply}", d.ATok);
			await Api.Get($"api/incdislikes/{d.Reply}", d.ATok);
			await Save("contentinteraction", new ContentInteraction { MemberId = Guid.Parse(d.B), ContentId = Guid.Parse(d.Post), Liked = true }, token: d.BTok);
			await Save("contentinteraction", new ContentInteraction { MemberId = Guid.Parse(d.A), ContentId = Guid.Parse(d.Article), Liked = false }, token: d.ATok);
			await Save("contentinteraction", new ContentInteraction { MemberId = Guid.Parse(d.A), ContentId = Guid.Parse(d.Course), Liked = true }, token: d.ATok);
			await Api.Get($"api/inclikes/{d.Article}", d.BTok);
			await Api.Get($"api/inclikes/{d.Course}", d.BTok);
			await Api.Get($"api/activity/log?type=3&entityid={d.Article}", d.ATok);

			JToken progress = (await Api.Get($"api/courseprogress?memberid={d.A}", admin))["result"];
			Console.WriteLine("PROGRESSES " + progress);
			return d;
		}

		[Fact]
		public async Task Explore()
		{
			Data d = await Made.Value;
			Console.WriteLine("TAG " + d.Tag + " A " + d.A + " B " + d.B);
			string admin = await Api.Admin();
			string[] types = { "ArticleStatisticsReport", "AssignedLearningDangerZoneReport", "AssignedLearningProgressReport", "CourseCompletionTrendReport", "CourseDurationReport", "CourseStatisticsReport", "DiscussionStatisticsReport", "LearningReport", "QuestionEfficacyReport", "SignatureReport", "TopicStatisticsReport", "ArticleUsageReport", "CommunityUsageReport", "CourseUsageReport", "MemberSignInDetailReport", "MemberSignInsReport", "NewMemberSignupsReport", "PeopleUsageReport" };
			foreach (string t in types)
			{
				JObject r = await Api.Get("api/refreshreport/" + t, admin);
				JObject g = await Api.Get("api/report/" + t + "?roles=" + d.Role, admin);
				IEnumerable<JToken> rows = g["result"] is JArray a ? a.Where(x => x.ToString().Contains(d.Tag) || x.ToString().Contains(d.A) || x.ToString().Contains(d.B) || x.ToString().Contains(d.Course) || a.Count < 3 || (x["numSignins"] ?? x["numSignups"] ?? x["numCompletions"]) is JToken n && (int)n > 0) : new JToken[0];
				Console.WriteLine("GET " + t + " " + g["status"].ToString(Newtonsoft.Json.Formatting.None) + " " + g["paging"]?["totalResults"] + "\n" + string.Join("\n", rows.Select(x => x.ToString(Newtonsoft.Json.Formatting.None))));
			}
		}
	}
}
