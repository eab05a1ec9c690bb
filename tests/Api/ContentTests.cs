/*
 * Most calls run as the admin and read the working copy by default; tests pass a member token or
 * unpublished false where the behaviour depends on it. Local helpers wrap Api. Get can add a
 * header, Save posts a packaged entity with form fields, and SaveCourse saves a course and one
 * lesson in one request and returns both. Each result is judged by status.code in the JSON body,
 * and names carry a Guid suffix so tests sharing one store pick out their own rows. A few tests
 * also reach past HTTP, into the service provider's configuration or straight into SQLite, to set
 * up or observe state.
 */
using Garmerio.API.Models;
using Garmerio.API.Models.Community;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Settings;
using Garmerio.API.Models.User;
using Garmerio.Core.Data;
using Garmerio.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmerio.Tests.Api
{
    /// <summary>
    /// Content and data: the entity controllers' list, get, outline, save, sort and delete, and
    /// the actions of ActionController on content, as a back-office user and, where the code branches on it, as a member.
    /// </summary>
    public class ContentTests
    {
        private static string Unique(string name)
        {
            // Twelve hex digits of a Guid. For example, Unique("Course") gives something like
            // "Course 0a1b2c3d4e5f".
            return name + " " + Guid.NewGuid().ToString("N")[..12];
        }

        /// <summary>A client as the admin (or the given token), reading the working copy when unpublished.</summary>
        private static async Task<HttpClient> Client(bool unpublished = true, string token = null)
        {
            // Defaults to the admin's token. Here unpublished defaults to true, unlike Api.Client,
            // so reads see the working copy unless a test asks for the published one.
            return Api.Client(token ?? await Api.Admin(), unpublished);
        }

        /// <summary>
        /// The optional header is set on this one client only. Tests use it for publishdates and
        /// publishcount.
        /// </summary>
        private static async Task<JObject> Get(string url, bool unpublished = true, string token = null, string header = null, string value = null)
        {
            HttpClient client = await Client(unpublished, token);
            if (header != null)
            {
                client.DefaultRequestHeaders.Add(header, value);
            }

            return await Api.Json(await client.GetAsync(url));
        }

        private static int Code(JObject response)
        {
            // The API puts its status in the body. Tests compare that value rather than the HTTP
            // status line.
            return (int)response.SelectToken("status.code");
        }

        /// <summary>Posts the packaged entity (with the form fields) to api/{type} as the admin; the response.</summary>
        private static async Task<JObject> Save(string type, object entity, Dictionary<string, string> fields = null, string token = null)
        {
            // Posts with unpublished set, so the response is the working copy just saved,
            // including unpublished changes.
            return await Api.Post("api/" + type, entity, token ?? await Api.Admin(), fields, true);
        }

        /// <summary>A saved course with one lesson (saved with it); the course's response.</summary>
        private static async Task<JObject> SaveCourse(string name = null, bool publish = false)
        {
            // The slug is the name with spaces as hyphens, still in mixed case. The read in the
            // first test shows it stored in lower case.
            name ??= Unique("Course");
            // Levels 1 saves the lesson in Children along with the course. GetLevels 1 returns the
            // children in the response, so callers can take the lesson id from result.children[0].
            JObject saved = await Save("course", new Course
            {
                Name = name,
                Slug = name.Replace(' ', '-'),
                Children = new EntityList<CourseContent> { new Lesson { Name = "Lesson of " + name } }
            }, new Dictionary<string, string> { ["Levels"] = "1", ["GetLevels"] = "1", ["Publish"] = publish ? "true" : "false" });
            // The message is the whole response, so a failed setup shows why.
            Assert.True(Code(saved) == 200, saved.ToString());
            return saved;
        }

        /// <summary>
        /// A full round trip for a course: save with its lesson, read, list, outline, delete and
        /// undelete.
        /// </summary>
        [Fact]
        public async Task ACourseIsSavedWithItsLessonReadListedOutlinedAndDeleted()
        {
            string name = Unique("Course");
            JObject saved = await SaveCourse(name);
            string id = (string)saved.SelectToken("result.id");
            string lesson = (string)saved.SelectToken("result.children[0].id");
            Assert.Equal("Lesson of " + name, (string)saved.SelectToken("result.children[0].name"));

            JObject read = await Get($"api/course/{id}");
            Assert.Equal(name, (string)read.SelectToken("result.name"));
            Assert.Equal(name.Replace(' ', '-').ToLower(), (string)read.SelectToken("result.slug"));
            // A plain get does not load children. With levels=1, the next line finds the lesson.
            Assert.Empty(read.SelectToken("result.children"));
            Assert.Equal(lesson, (string)(await Get($"api/course/{id}?levels=1")).SelectToken("result.children[0].id"));
            // Not published yet: the published copy has none.
            Assert.Equal(404, Code(await Get($"api/course/{id}", unpublished: false)));

            // total=1000 makes the page large enough that the new course is not left out of the
            // list.
            JObject list = await Get("api/course?sort=name&total=1000");
            Assert.Contains(id, list.SelectToken("result").Select(c => (string)c["id"]));

            JObject outline = await Get($"api/course/{id}/outline");
            // The outline of the course is exactly its one lesson.
            Assert.Equal(lesson, (string)Assert.Single(outline.SelectToken("result"))["id"]);

            Assert.Equal(200, Code(await Api.Json(await (await Client()).DeleteAsync($"api/course/{id}"))));
            Assert.Equal(404, Code(await Get($"api/course/{id}")));
            // A deleted course is gone from both the single read and the list.
            Assert.DoesNotContain(id, (await Get("api/course?total=1000")).SelectToken("result").Select(c => (string)c["id"]));

            // Undelete brings the course back under the same id and name.
            Assert.Equal(200, Code(await Get($"api/undelete/{id}")));
            Assert.Equal(name, (string)(await Get($"api/course/{id}")).SelectToken("result.name"));
        }

        /// <summary>
        /// Every entity route answers a list. Where an entity is given, the route also saves it,
        /// reads it back by id and, for types with children or posts, returns an outline.
        /// </summary>
        [Fact]
        public async Task EveryEntityControllerListsSavesAndReadsItsType()
        {
            // One random name for both the member and the user. The user adds a "u" so its
            // username and e-mail differ from the member's.
            string name = "user" + Guid.NewGuid().ToString("N")[..10];
            // Route name to the entity it saves. The content route gets an Article and the data
            // route gets an Event. A null entry means the route is only listed.
            Dictionary<string, DataEntity> types = new Dictionary<string, DataEntity>
            {
                ["article"] = new Article { Name = Unique("Article") },
                ["content"] = new Article { Name = Unique("Article") },
                ["course"] = new Course { Name = Unique("Course") },
                ["lesson"] = new Lesson { Name = Unique("Lesson") },
                ["question"] = new Question { Name = Unique("Question"), QuestionText = "Why?" },
                ["topic"] = new Topic { Name = Unique("Topic") },
                ["event"] = new Event(),
                ["post"] = new Post { Name = Unique("Post"), Content = "Hello" },
                ["notification"] = new Garmerio.API.Models.Notifications.Notification { Name = Unique("Notification") },
                ["reminder"] = new Garmerio.API.Models.Notifications.Reminder { Name = Unique("Reminder") },
                ["data"] = new Event(),
                ["quiz"] = new Quiz { LessonId = Guid.NewGuid(), MemberId = Guid.NewGuid() },
                ["quickitem"] = null,
                ["member"] = new Member { Username = name, Email = name + "@example.com", Password = "Member-Pass-1" },
                ["user"] = new Garmerio.API.Models.User.User { Username = name + "u", Email = name + "u@example.com", Password = "User-Pass-1" },
                ["memberrole"] = new Garmerio.API.Models.User.Role.MemberRole { Name = Unique("Role") },
                ["userrole"] = new Garmerio.API.Models.User.Role.UserRole { Name = Unique("Role") },
                ["courseprogress"] = new CourseProgress { MemberId = Guid.NewGuid(), CourseId = Guid.NewGuid() },
                ["assignment"] = new Assignment { MemberId = Guid.NewGuid(), CourseId = Guid.NewGuid() },
                ["autoassignment"] = new AutoAssignment(),
                ["collection"] = new Collection { Name = Unique("Collection") },
                ["articleassignment"] = new ArticleAssignment { MemberId = Guid.NewGuid(), ArticleId = Guid.NewGuid() },
                ["courseassignment"] = new CourseAssignment { MemberId = Guid.NewGuid(), CourseId = Guid.NewGuid() },
                ["courseautoassignment"] = new CourseAutoAssignment(),
                ["coursecollection"] = new CourseCollection { Name = Unique("Collection") },
                ["contentinteraction"] = new ContentInteraction { MemberId = Guid.NewGuid(), ContentId = Guid.NewGuid() },
                ["usernotification"] = new Garmerio.API.Models.Notifications.UserNotification { UserId = Guid.NewGuid() },
                ["assignitems"] = null,
                ["assigncourses"] = null,
                ["assignarticles"] = null
            };
            foreach ((string type, DataEntity entity) in types)
            {
                JObject list = await Get($"api/{type}");
                // The message carries the route name, so a failure says which controller it was.
                Assert.True(Code(list) == 200, type + ": " + list);
                if (entity == null)
                {
                    continue; // these controllers' own posts are tested elsewhere
                }

                JObject saved = await Save(type, entity);
                Assert.True(Code(saved) == 200, type + ": " + saved);
                string id = (string)saved.SelectToken("result.id");
                JObject read = await Get($"api/{type}/{id}");
                // The read must echo the saved id as well as answer 200.
                Assert.True(Code(read) == 200 && (string)read.SelectToken("result.id") == id, type + ": " + read);
                // Course content is outlined by Children and discussable types by Posts. Other
                // types have no outline to check.
                string property = entity is CourseContent ? "Children" : entity is Garmerio.API.Models.Interfaces.IDiscussable ? "Posts" : null;
                if (property != null)
                {
                    Assert.True(Code(await Get($"api/{type}/{id}/outline?property={property}")) == 200, type + " outline");
                }
            }
        }

        /// <summary>
        /// A published course limited to one member role is visible only to members with that role.
        /// </summary>
        [Fact]
        public async Task RoleBasedContentIsHiddenFromMembersOfOtherRoles()
        {
            string Role() => Unique("Role");
            string allowed = (string)(await Save("memberrole", new Garmerio.API.Models.User.Role.MemberRole { Name = Role() })).SelectToken("result.id");
            string other = (string)(await Save("memberrole", new Garmerio.API.Models.User.Role.MemberRole { Name = Role() })).SelectToken("result.id");
            Course course = new Course { Name = Unique("Course") };
            // The role is referenced by id, and the course is published, so members' published
            // reads are the ones that get filtered.
            course.MemberRoles.Add(new Garmerio.API.Models.User.Role.MemberRole { Id = Guid.Parse(allowed) });
            string id = (string)(await Save("course", course, new Dictionary<string, string> { ["Publish"] = "true" })).SelectToken("result.id");
            (string _, string _, string insider) = await Api.NewMember(
                m => m.Roles.Add(new Garmerio.API.Models.User.Role.MemberRole { Id = Guid.Parse(allowed) }));
            (string _, string _, string outsider) = await Api.NewMember(
                m => m.Roles.Add(new Garmerio.API.Models.User.Role.MemberRole { Id = Guid.Parse(other) }));
            (string _, string _, string roleless) = await Api.NewMember();

            // The member with the allowed role reads the published copy. The member with another
            // role and the member with no role both get 404.
            Assert.Equal(200, Code(await Get($"api/course/{id}", unpublished: false, token: insider)));
            Assert.Equal(404, Code(await Get($"api/course/{id}", unpublished: false, token: outsider)));
            Assert.Equal(404, Code(await Get($"api/course/{id}", unpublished: false, token: roleless)));
            // The same filter applies to the list. total=100000 makes sure a missing id was
            // filtered, not paged out.
            Assert.Contains(id, (await Get("api/course?total=100000", unpublished: false, token: insider)).SelectToken("result").Select(c => (string)c["id"]));
            Assert.DoesNotContain(id, (await Get("api/course?total=100000", unpublished: false, token: outsider)).SelectToken("result")
                .Select(c => (string)c["id"]));
            Assert.DoesNotContain(id, (await Get("api/course?total=100000", unpublished: false, token: roleless)).SelectToken("result")
                .Select(c => (string)c["id"]));
        }

        /// <summary>
        /// Sorting, paging, tag, exclusion and category filters on articles. It also checks that
        /// every filter value the course, article and post lists accept runs for both the admin and
        /// a member.
        /// </summary>
        [Fact]
        public async Task ListsFilterPageAndSort()
        {
            // Spaces are stripped so the value can go into a query string without escaping.
            string category = Unique("Category").Replace(" ", "");
            string tag = Unique("tag").Replace(" ", "");
            List<string> ids = new List<string>();
            // The articles are saved as b, c, a, so a sorted result cannot pass by matching the
            // order they were saved in. Only "c" gets the unique tag, next to the shared "x".
            foreach (string letter in new[] { "b", "c", "a" })
            {
                ids.Add((string)(await Save("article", new Article
                {
                    Name = letter + " " + category,
                    Category = category,
                    Tags = letter == "c" ? "x," + tag : "x"
                })).SelectToken("result.id"));
            }

            // Joins the first letter of each name in list order. For example, the three articles
            // sorted by name give "a,b,c".
            string Names(JObject list) => string.Join(",", list.SelectToken("result").Select(a => ((string)a["name"])[..1]));

            Assert.Equal("c,b,a", Names(await Get($"api/article?category={category}&sort=name&sortdir=desc")));
            // start=0 with total=2 gives a and b. paging still reports all 3 results and a next
            // page.
            JObject page = await Get($"api/article?category={category}&sort=name&start=0&total=2");
            Assert.Equal("a,b", Names(page));
            Assert.Equal(3, (int)page.SelectToken("paging.totalResults"));
            Assert.NotNull((string)page.SelectToken("paging.nextPage"));
            // start=2 is the third item in name order, so only c is left.
            Assert.Equal("c", Names(await Get($"api/article?category={category}&sort=name&start=2&total=2")));
            // skip=1 with take=1 pages too, here giving just b.
            Assert.Equal("b", Names(await Get($"api/article?category={category}&sort=name&skip=1&take=1")));
            // The tag matches the "c" article, whose Tags are "x,<tag>", and not the two articles
            // tagged only "x".
            Assert.Equal("c", Names(await Get($"api/article?tag={tag}")));
            // ids[0] is the "b" article, because b was saved first. Excluding it leaves a and c.
            Assert.Equal("a,c", Names(await Get($"api/article?category={category}&sort=name&exclude={ids[0]}")));

            // Every filter value the list criteria know is a query the store runs, for the admin and for a member.
            (string member, string _, string token) = await Api.NewMember();
            // The assignment filter takes the member's own id.
            string[] queries =
            {
                "course?courses=my", "course?courses=assignedinprogress", "course?courses=favorites", "course?courses=inprogress", "course?courses=notstarted",
                "course?courses=completed", "course?courses=external", "course?courses=linked", "course?courses=unpublished", "course?courses=new",
                "course?category=x",
                "article?filter=my", "article?filter=assignedinprogress", "article?filter=favorites", "article?filter=completed", "article?filter=unpublished",
                "post?filter=all", "post?filter=private", "post?filter=pending", "post?posts=my", "post", "courseprogress?filter=completed",
                "member?filter=community", $"assignment?memberid={member}", "collection", "notification", "usernotification?filter=unread", "memberrole", "user"
            };
            foreach (string query in queries)
            {
                // Each query runs as the admin and then as the member, because the criteria are
                // built per user.
                foreach (string user in new[] { await Api.Admin(), token })
                {
                    JObject list = await Get("api/" + query, token: user);
                    Assert.True(Code(list) == 200, query + ": " + list);
                }
            }
        }

        /// <summary>
        /// A client that already has the latest content gets 412. publishdates is compared with the
        /// newest lastUpdated, and publishcount with the number of items. This holds for a single
        /// item, a list and an outline.
        /// </summary>
        [Fact]
        public async Task UnchangedContentIsAnsweredByThePublishDatesAndCount()
        {
            JObject saved = await SaveCourse();
            string id = (string)saved.SelectToken("result.id");
            DateTime updated = (DateTime)saved.SelectToken("result.lastUpdated");

            // One second after lastUpdated means the client is up to date, so the answer is 412.
            // One hour before means it is stale, so the answer is 200.
            Assert.Equal(412, Code(await Get($"api/course/{id}", header: "publishdates", value: updated.AddSeconds(1).ToString("o"))));
            Assert.Equal(200, Code(await Get($"api/course/{id}", header: "publishdates", value: updated.AddHours(-1).ToString("o"))));

            string category = Unique("Category").Replace(" ", "");
            DateTime article = (DateTime)(await Save("article", new Article { Name = Unique("Article"), Category = category }))
                .SelectToken("result.lastUpdated");
            string query = $"api/article?category={category}";
            // The fresh category holds one article, so a client count of 1 matches and gets 412,
            // while 2 does not match and gets 200.
            Assert.Equal(412, Code(await Get(query, header: "publishcount", value: "1")));
            Assert.Equal(200, Code(await Get(query, header: "publishcount", value: "2")));
            Assert.Equal(412, Code(await Get(query, header: "publishdates", value: article.AddSeconds(1).ToString("o"))));
            Assert.Equal(200, Code(await Get(query, header: "publishdates", value: article.AddHours(-1).ToString("o"))));
            string outline = $"api/course/{id}/outline";
            // For the outline, the date that counts is the lesson's, since the lesson is what the
            // outline returns.
            DateTime lesson = (DateTime)saved.SelectToken("result.children[0].lastUpdated");
            Assert.Equal(412, Code(await Get(outline, header: "publishdates", value: lesson.AddSeconds(1).ToString("o"))));
            Assert.Equal(200, Code(await Get(outline, header: "publishdates", value: lesson.AddHours(-1).ToString("o"))));
        }

        /// <summary>
        /// A course package is sent in two parts under one UploadId and saved once the second part
        /// arrives. Its two lessons are then put in reverse order by a Sort post.
        /// </summary>
        [Fact]
        public async Task AnEntityIsSavedInChunkedPartsAndItsChildrenSorted()
        {
            string name = Unique("Course");
            // The package bytes are built once, then split between the parts.
            byte[] package = Objects.Package(new Course
            {
                Name = name,
                Children = new EntityList<CourseContent> { new Lesson { Name = "first" }, new Lesson { Name = "second" } }
            });
            // UploadId ties the parts together. TotalParts tells the API when it holds the whole
            // package.
            string upload = Guid.NewGuid().ToString();
            JObject saved = null;
            for (int part = 1; part <= 2; part++)
            {
                MultipartFormDataContent form = new MultipartFormDataContent();
                // Part 1 carries bytes 0 to 9, and part 2 carries the rest. Joined, they are the
                // full package.
                form.Add(new ByteArrayContent(part == 1 ? package[..10] : package[10..]), "Data", "data.json");
                foreach ((string field, string value) in new[]
                {
                    ("UploadId", upload),
                    ("TotalParts", "2"),
                    ("PartNum", part.ToString()),
                    ("Levels", "1"),
                    ("GetLevels", "1")
                })
                {
                    form.Add(new StringContent(value), field);
                }

                saved = await Api.Json(await (await Client()).PostAsync("api/course", form));
                Assert.Equal(200, Code(saved));
                if (part == 1)
                {
                    Assert.Null((string)saved.SelectToken("result.id")); // saved once the last part arrives
                }
            }
            // The response to the last part is the saved course with both lessons, in the order
            // they were sent.
            Assert.Equal(name, (string)saved.SelectToken("result.name"));
            Assert.Equal(new[] { "first", "second" }, saved.SelectToken("result.children").Select(c => (string)c["name"]));

            // The sort body carries only the course id, its name and the lessons' ids in reversed
            // order.
            Course course = new Course
            {
                Id = Guid.Parse((string)saved.SelectToken("result.id")),
                Name = name,
                Children = new EntityList<CourseContent>(saved.SelectToken("result.children").Reverse()
                    .Select(c => new Lesson { Id = Guid.Parse((string)c["id"]) }))
            };
            // PostType Sort reorders the children. GetLevels 1 returns them, so the new order can
            // be checked.
            JObject sorted = await Save("course", course, new Dictionary<string, string> { ["PostType"] = "Sort", ["GetLevels"] = "1" });
            // The names come back unchanged from ids-only children, and the order is now second,
            // first in both the response and the outline.
            Assert.Equal(new[] { "second", "first" }, sorted.SelectToken("result.children").Select(c => (string)c["name"]));
            Assert.Equal(new[] { "second", "first" }, (await Get($"api/course/{course.Id}/outline")).SelectToken("result").Select(c => (string)c["name"]));
        }

        /// <summary>
        /// A published course is found from its route, /courses/ followed by its lower-case slug.
        /// </summary>
        [Fact]
        public async Task ContentIsFoundByItsRoute()
        {
            string name = Unique("Route Course");
            string id = (string)(await SaveCourse(name, publish: true)).SelectToken("result.id");
            string slug = name.Replace(' ', '-').ToLower();

            // The published copy answers the route with the course's id.
            Assert.Equal(id, (string)(await Get($"api/content/getbyroute?route=/courses/{slug}", unpublished: false)).SelectToken("result.id"));
            // A slug no course has answers 404, even when reading the working copy.
            Assert.Equal(404, Code(await Get($"api/content/getbyroute?route=/courses/no-{slug}")));
        }

        /// <summary>
        /// Publishing or unpublishing the course takes its lesson along only when
        /// includeDescendants is true.
        /// </summary>
        [Fact]
        public async Task PublishAndUnpublishTakeTheDescendantsWhenAsked()
        {
            JObject saved = await SaveCourse();
            string id = (string)saved.SelectToken("result.id");
            string lesson = (string)saved.SelectToken("result.children[0].id");

            // levels=1 returns the published children, showing the lesson was published with the
            // course.
            JObject published = await Get($"api/publish/{id}?includeDescendants=true&levels=1");
            Assert.Equal(lesson, (string)published.SelectToken("result.children[0].id"));
            Assert.Equal(200, Code(await Get($"api/course/{id}", unpublished: false)));
            Assert.Equal(200, Code(await Get($"api/lesson/{lesson}", unpublished: false)));

            // Unpublishing without descendants takes only the course down. Its lesson stays
            // readable in the published copy.
            await Get($"api/unpublish/{id}");
            Assert.Equal(404, Code(await Get($"api/course/{id}", unpublished: false)));
            Assert.Equal(200, Code(await Get($"api/lesson/{lesson}", unpublished: false)));
            // The course is published again first, so the next unpublish acts on a published
            // course.
            await Get($"api/publish/{id}");
            await Get($"api/unpublish/{id}?includeDescendants=true");
            Assert.Equal(404, Code(await Get($"api/lesson/{lesson}", unpublished: false)));
        }

        /// <summary>
        /// Relationships: a lesson is added to a course, removed, added again, then moved to a
        /// second course. A move to an unknown course answers 404.
        /// </summary>
        [Fact]
        public async Task RelationshipsAreAddedRemovedAndMoved()
        {
            string from = (string)(await SaveCourse()).SelectToken("result.id");
            JObject to = await SaveCourse();
            string target = (string)to.SelectToken("result.id");
            // A lesson saved on its own, with no parent, so adding it is the only link it has.
            string lesson = (string)(await Save("lesson", new Lesson { Name = Unique("Lesson") })).SelectToken("result.id");
            IEnumerable<string> Outline(JObject o) => o.SelectToken("result").Select(c => (string)c["id"]);

            Assert.Equal(200, Code(await Get($"api/addrelationship/{from}/{lesson}")));
            // Adding the relationship puts the lesson after the course's own lesson, at the end of
            // the outline.
            Assert.Equal(lesson, Outline(await Get($"api/course/{from}/outline")).Last());
            Assert.Equal(200, Code(await Get($"api/removerelationship/{from}/{lesson}")));
            Assert.DoesNotContain(lesson, Outline(await Get($"api/course/{from}/outline")));

            await Get($"api/addrelationship/{from}/{lesson}");
            // Move takes the item, its current parent and the new parent, in that order.
            Assert.Equal(200, Code(await Get($"api/move/{lesson}/{from}/{target}")));
            Assert.DoesNotContain(lesson, Outline(await Get($"api/course/{from}/outline")));
            // The moved lesson goes after the target course's existing lesson.
            Assert.Equal(new[] { (string)to.SelectToken("result.children[0].id"), lesson }, Outline(await Get($"api/course/{target}/outline")));
            Assert.Equal(404, Code(await Get($"api/move/{lesson}/{from}/{Guid.NewGuid()}")));
        }

        /// <summary>
        /// Each save adds a version. Restoring an old one brings back its values and is itself a
        /// new version. Restoring a settings object changes what the API reads next.
        /// </summary>
        [Fact]
        public async Task VersionsAreListedAndRestored()
        {
            JObject saved = await SaveCourse();
            string id = (string)saved.SelectToken("result.id");
            string first = (string)saved.SelectToken("result.name");
            // A second save with only the id and a new name makes the second version.
            await Save("course", new Course { Id = Guid.Parse(id), Name = Unique("Renamed") });

            JObject versions = await Get($"api/versions/{id}");
            // Versions are listed newest first: result[0] has the new name and result[1] is the
            // original.
            Assert.Equal(2, versions.SelectToken("result").Count());
            Assert.NotEqual(first, (string)versions.SelectToken("result[0].name"));
            string old = (string)versions.SelectToken("result[1].version");
            Assert.Equal(first, (string)(await Get($"api/versions/{id}/restore/{old}")).SelectToken("result.name"));
            Assert.Equal(first, (string)(await Get($"api/course/{id}")).SelectToken("result.name"));
            // Two saves plus one restore make three versions.
            Assert.Equal(3, (await Get($"api/versions/{id}")).SelectToken("result").Count());

            // Restoring a settings object clears the settings caches: what reads the setting next sees the restored one.
            JObject enabled = await Save("data", new NotificationsGeneralSettings { EnableNotifications = true });
            // The settings object is saved enabled, then saved again under the same id disabled,
            // so its first version is the enabled one.
            string setting = (string)enabled.SelectToken("result.id");
            await Save("data", new NotificationsGeneralSettings { Id = Guid.Parse(setting), EnableNotifications = false });
            (string member, string _, string token) = await Api.NewMember();
            // A user notification for the new member, saved as the admin, so there is an unread
            // notice to mark.
            string notice = (string)(await Save("usernotification", new Garmerio.API.Models.Notifications.UserNotification { UserId = Guid.Parse(member) }))
                .SelectToken("result.id");
            await Get("api/usernotification/markallread", token: token); // notifications are off: nothing is marked
            Assert.False((bool)(await Get($"api/usernotification/{notice}")).SelectToken("result.read"));
            // Restoring the enabled version turns notifications back on, and the next markallread
            // then marks the notice.
            Assert.Equal(200, Code(await Get($"api/versions/{setting}/restore/{(string)enabled.SelectToken("result.version")}")));
            await Get("api/usernotification/markallread", token: token);
            Assert.True((bool)(await Get($"api/usernotification/{notice}")).SelectToken("result.read"));
        }

        /// <summary>
        /// The lineage of a lesson nested two levels down lists the ancestor first, then each item
        /// down to the lesson. An id that is not an ancestor answers 404.
        /// </summary>
        [Fact]
        public async Task TheLineageRunsFromTheAncestorDownToTheItem()
        {
            JObject saved = await SaveCourse();
            string course = (string)saved.SelectToken("result.id");
            string lesson = (string)saved.SelectToken("result.children[0].id");
            // Only ParentId is sent, which places the new lesson under the course's lesson.
            string sub = (string)(await Save("lesson", new Lesson { Name = Unique("Sub") }, new Dictionary<string, string> { ["ParentId"] = lesson }))
                .SelectToken("result.id");

            // The ids come in order from the course down: course, lesson, sub.
            Assert.Equal(new[] { course, lesson, sub }, (await Get($"api/lineage/{sub}/{course}")).SelectToken("result").Select(c => (string)c["id"]));
            Assert.Equal(404, Code(await Get($"api/lineage/{sub}/{Guid.NewGuid()}")));
        }

        /// <summary>
        /// Search ranks by field weights, accepts a field:value query and can be limited to the
        /// children of a parent.
        /// </summary>
        [Fact]
        public async Task SearchWeighsFieldsTakesTheFieldValueFormAndAParent()
        {
            // A random word that only the records below contain, so no other rows match.
            string word = "w" + Guid.NewGuid().ToString("N")[..12];
            string inName = (string)(await Save("article", new Article { Name = "About " + word, Excerpt = "x" })).SelectToken("result.id");
            // One article has the word in its name. The other has it in its excerpt and as its
            // category.
            string inExcerpt = (string)(await Save("article", new Article { Name = "Other", Excerpt = "mentions " + word, Category = word }))
                .SelectToken("result.id");
            IEnumerable<string> Ids(JObject o) => o.SelectToken("result").Select(r => (string)r.SelectToken("entity.id"));

            // With name weighted 5 and excerpt 1, the name match ranks first. The next line swaps
            // the weights and so swaps the order.
            Assert.Equal(new[] { inName, inExcerpt }, Ids(await Get($"api/search/article?fields=name:5,excerpt:1&query={word}")));
            Assert.Equal(new[] { inExcerpt, inName }, Ids(await Get($"api/search/article?fields=name:1,excerpt:5&query={word}")));
            // The query category:<word> searches the category field, even though fields names only
            // name. Only the second article matches.
            Assert.Equal(new[] { inExcerpt }, Ids(await Get($"api/search/article?fields=name&query=category:{word}")));
            // A field that does not exist answers 400.
            Assert.Equal(400, Code(await Get($"api/search/article?fields=nothing&query={word}")));

            // The course name contains the word, and its lesson is named "Lesson of " plus that
            // name, so the lesson matches a name search too.
            JObject course = await SaveCourse(Unique(word));
            string parent = (string)course.SelectToken("result.id");
            // parentid with parentproperty Children limits results to this course's children. The
            // single hit carries its parentId.
            JObject under = await Get($"api/search/lesson?fields=name&query={word}&parentid={parent}&parentproperty=Children");
            Assert.Equal((string)course.SelectToken("result.children[0].id"), (string)Assert.Single(under.SelectToken("result")).SelectToken("entity.id"));
            Assert.Equal(parent, (string)under.SelectToken("result[0].entity.parentId"));
        }

        /// <summary>
        /// Counts are compared before and after rather than as absolute values, because other tests
        /// add courses to the same store.
        /// </summary>
        [Fact]
        public async Task StatisticsCountCoursesAndPeople()
        {
            JObject before = await Get("api/statistics");
            await SaveCourse(publish: true);
            JObject after = await Get("api/statistics");
            // One published course adds 1 to both the course count and the published-course count.
            Assert.Equal((int)before.SelectToken("result.numCourses") + 1, (int)after.SelectToken("result.numCourses"));
            Assert.Equal((int)before.SelectToken("result.numPublishedCourses") + 1, (int)after.SelectToken("result.numPublishedCourses"));
            // The admin user exists, so there is at least one user.
            Assert.True((int)after.SelectToken("result.numUsers") >= 1);
        }

        /// <summary>
        /// Likes and dislikes go up and down on an article. A lesson, which these counters do not
        /// apply to, answers 400.
        /// </summary>
        [Fact]
        public async Task LikesAndDislikesAreCountedOnInteractiveContentOnly()
        {
            string article = (string)(await Save("article", new Article { Name = Unique("Article") })).SelectToken("result.id");
            await Get($"api/inclikes/{article}");
            await Get($"api/inclikes/{article}");
            // Two likes up and one down leave 1. One dislike makes dislikes 1.
            await Get($"api/declikes/{article}");
            await Get($"api/incdislikes/{article}");
            JObject read = await Get($"api/article/{article}");
            Assert.Equal(1, (int)read.SelectToken("result.likes"));
            Assert.Equal(1, (int)read.SelectToken("result.dislikes"));
            // decdislikes takes dislikes from 1 back to 0.
            Assert.Equal(200, Code(await Get($"api/decdislikes/{article}")));
            Assert.Equal(0, (int)(await Get($"api/article/{article}")).SelectToken("result.dislikes"));

            // The id is that of the lesson SaveCourse saved with its course.
            Assert.Equal(400, Code(await Get($"api/inclikes/{(string)(await SaveCourse()).SelectToken("result.children[0].id")}")));
        }

        /// <summary>
        /// A settings section comes back in full for the admin. For a member, the admin-only client
        /// secret is blank but the client id is not.
        /// </summary>
        [Fact]
        public async Task SettingsBySectionBlankTheAdminOnlyFieldsForOthers()
        {
            // Waits until OktaTests has stored its authentication settings, so the section has
            // values to compare.
            await OktaTests.Settings.Value;
            JObject admin = await Get("api/settings/authentication");
            (string _, string _, string token) = await Api.NewMember();
            JObject member = await Get("api/settings/authentication", token: token);

            Assert.NotNull((string)admin.SelectToken("result[0].clientSecret"));
            Assert.Null((string)member.SelectToken("result[0].clientSecret"));
            Assert.Equal((string)admin.SelectToken("result[0].clientId"), (string)member.SelectToken("result[0].clientId"));
            // An unknown section gives an empty result, not an error code.
            Assert.Empty((await Get("api/settings/nosuchsection")).SelectToken("result"));
        }

        /// <summary>
        /// Two articles share a fresh category. uniquevalues returns that category once, with a
        /// count of 2.
        /// </summary>
        [Fact]
        public async Task UniqueValuesAreCountedPerValue()
        {
            string category = Unique("Category").Replace(" ", "");
            await Save("article", new Article { Name = Unique("Article"), Category = category });
            await Save("article", new Article { Name = Unique("Article"), Category = category });

            // search narrows the values to the fresh category, so other tests' categories do not
            // appear.
            JObject values = await Get($"api/uniquevalues/article/Category?search={category}");
            JToken value = Assert.Single(values.SelectToken("result"));
            Assert.Equal(category, (string)value["value"]);
            Assert.Equal(2, (int)value["count"]);
            // A field the type does not have answers 400.
            Assert.Equal(400, Code(await Get("api/uniquevalues/article/NoSuchField")));
        }

        /// <summary>
        /// A clone gets a new id and copies the lesson too. With background=true, the owner is told
        /// by a notification once the copy is done.
        /// </summary>
        [Fact]
        public async Task CloneCopiesInTheForegroundAndNotifiesTheOwnerFromTheBackground()
        {
            string id = (string)(await SaveCourse()).SelectToken("result.id");
            string copy = Unique("Copy");
            Assert.Equal(200, Code(await Get($"api/clone/{id}?name={Uri.EscapeDataString(copy)}")));
            // The clone is found by its new name in a list large enough to hold every course.
            JToken clone = Assert.Single((await Get("api/course?total=100000")).SelectToken("result"), c => (string)c["name"] == copy);
            Assert.NotEqual(id, (string)clone["id"]);
            // The clone's outline holds one child: the lesson was copied along with the course.
            Assert.Single((await Get($"api/course/{(string)clone["id"]}/outline")).SelectToken("result"));
            // Cloning an id that does not exist answers 400.
            Assert.Equal(400, Code(await Get($"api/clone/{Guid.NewGuid()}")));

            string background = Unique("Background Copy");
            Assert.Equal(200, Code(await Get($"api/clone/{id}?name={Uri.EscapeDataString(background)}&background=true")));
            JToken notice = null;
            // Up to 100 polls, 100 ms apart, so about ten seconds before the assertion below
            // fails.
            for (int i = 0; i < 100 && notice == null; i++)
            {
                // Each poll asks for another page size, so it is not answered from a list cached before the notification came.
                await Task.Delay(100);
                // A notice matches when its message mentions the background copy's name. A notice
                // with no message counts as an empty string.
                notice = (await Get($"api/usernotification?total={100000 + i}")).SelectToken("result")
                    .FirstOrDefault(n => ((string)n.SelectToken("notification.entity.message") ?? "").Contains(background));
            }
            Assert.NotNull(notice);
            Assert.Equal("Your duplicated item is ready", (string)notice.SelectToken("notification.entity.title"));
        }

        /// <summary>
        /// QuickItem builds a course or an article from a name and an intro for back-office users.
        /// A member is refused with 403.
        /// </summary>
        [Fact]
        public async Task QuickItemsMakeACourseOrAnArticleForBackOfficeUsers()
        {
            string name = Unique("Quick");
            // ItemType picks what is built. With Course, the result is a course with one lesson.
            JObject course = await Api.Post("api/quickitem", new QuickItem
            {
                ItemType = typeof(Course),
                Name = name,
                IntroText = "<p>Hi</p>"
            }, await Api.Admin());
            Assert.True(name == (string)course.SelectToken("result.name"), course.ToString());
            string id = (string)course.SelectToken("result.id");
            string lesson = (string)Assert.Single((await Get($"api/course/{id}/outline")).SelectToken("result"))["id"];
            // The lesson, read with levels=1, holds three units.
            Assert.Equal(3, (await Get($"api/lesson/{lesson}?levels=1")).SelectToken("result.units").Count());

            JObject article = await Api.Post("api/quickitem", new QuickItem { ItemType = typeof(Article), Name = name }, await Api.Admin());
            // An article also comes with three units.
            Assert.Equal(3, (await Get($"api/article/{(string)article.SelectToken("result.id")}?levels=1")).SelectToken("result.units").Count());

            (string _, string _, string token) = await Api.NewMember();
            // A member's token gets 403 for the same request.
            Assert.Equal(403, Code(await Api.Post("api/quickitem", new QuickItem { ItemType = typeof(Course), Name = name }, token)));
        }

        /// <summary>
        /// cleardata is refused with 404 while LiveSite is true. Otherwise it removes learner data
        /// such as quizzes and keeps content such as courses.
        /// </summary>
        [Fact]
        public async Task ClearDataRemovesLearnerDataUnlessTheSiteIsLive()
        {
            // A quiz with random lesson and member ids is enough to serve as learner data.
            string quiz = (string)(await Save("quiz", new Quiz { LessonId = Guid.NewGuid(), MemberId = Guid.NewGuid() })).SelectToken("result.id");
            string course = (string)(await SaveCourse()).SelectToken("result.id");
            IConfiguration configuration = Api.Instance.Services.GetRequiredService<IConfiguration>();
            // The setting is changed on the running API's configuration, so the next request sees
            // it.
            configuration["LiveSite"] = "true";
            try
            {
                Assert.Equal(404, Code(await Get("api/cleardata")));
            }
            finally
            {
                // LiveSite is set back even when the assertion fails, so later tests can clear
                // data.
                configuration["LiveSite"] = "false";
            }
            // The refused call left the quiz in place.
            Assert.Equal(200, Code(await Get($"api/quiz/{quiz}")));

            Assert.Equal(200, Code(await Get("api/cleardata")));
            Assert.Equal(404, Code(await Get($"api/quiz/{quiz}")));
            // The course survives the clear.
            Assert.Equal(200, Code(await Get($"api/course/{course}")));
        }

        /// <summary>
        /// Reads are served from the content cache until a save through the API clears it. A change
        /// made straight in the store is not seen before then.
        /// </summary>
        [Fact]
        public async Task RepeatedReadsComeFromTheContentCacheUntilAWriteClearsIt()
        {
            string name = Unique("Cached");
            // The first single read and list read below fill the cache with the original name.
            string id = (string)(await SaveCourse(name)).SelectToken("result.id");
            Assert.Equal(name, (string)(await Get($"api/course/{id}")).SelectToken("result.name"));
            Assert.Contains(name, (await Get("api/course?total=100000")).SelectToken("result").Select(c => (string)c["name"]));

            // Changed in the store behind the API's back: the cached reads still show the old name.
            using (SqliteConnection connection = Database.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The name is changed in SQLite directly, bypassing the API and its cache.
                command.CommandText = "UPDATE [Course] SET [Name] = @name WHERE [Id] = @id;";
                command.Parameters.AddWithValue("@name", name + " changed");
                command.Parameters.AddWithValue("@id", id);
                // At least one row must change, or the cached-read check below would prove
                // nothing.
                Assert.True(command.ExecuteNonQuery() > 0);
            }
            // Both the single read and the list still show the cached name.
            Assert.Equal(name, (string)(await Get($"api/course/{id}")).SelectToken("result.name"));
            Assert.Contains(name, (await Get("api/course?total=100000")).SelectToken("result").Select(c => (string)c["name"]));

            await Save("event", new Event()); // any save clears the cache
            // After the save, both reads show the name from the store.
            Assert.Equal(name + " changed", (string)(await Get($"api/course/{id}")).SelectToken("result.name"));
            Assert.Contains(name + " changed", (await Get("api/course?total=100000")).SelectToken("result").Select(c => (string)c["name"]));
        }

        /// <summary>
        /// Without a token, reads, actions, deletes and posts are refused with 403. With the
        /// admin's token, unknown ids answer 404.
        /// </summary>
        [Fact]
        public async Task AccessIsDeniedWithoutATokenAndUnknownIdsAreNotFound()
        {
            string id = (string)(await SaveCourse()).SelectToken("result.id");
            using HttpClient anonymous = Api.Client();
            foreach (string url in new[]
            {
                "api/course",
                $"api/course/{id}",
                $"api/course/{id}/outline",
                $"api/publish/{id}",
                $"api/versions/{id}",
                "api/statistics",
                $"api/clone/{id}"
            })
            {
                // Each refusal is reported as 403 in the body, and the message names the URL that
                // failed.
                Assert.True(Code(await Api.Json(await anonymous.GetAsync(url))) == 403, url);
            }

            Assert.Equal(403, Code(await Api.Json(await anonymous.DeleteAsync($"api/course/{id}"))));
            // Api.Post with no token sends the request without Authorization.
            Assert.Equal(403, Code(await Api.Post("api/course", new Course { Name = Unique("Course") })));

            Assert.Equal(404, Code(await Get($"api/course/{Guid.NewGuid()}")));
            Assert.Equal(404, Code(await Get($"api/course/{Guid.NewGuid()}/outline")));
            // A course id read through the article route is not found.
            Assert.Equal(404, Code(await Get($"api/article/{id}"))); // a course is not an article
            Guid unknown = Guid.NewGuid();
            foreach (string url in new[] { $"api/publish/{unknown}", $"api/unpublish/{unknown}" })
            {
                Assert.True(Code(await Get(url)) == 404, url);
            }

            // Deleting an unknown id answers 404, as publish and unpublish do above.
            Assert.Equal(404, Code(await Api.Json(await (await Client()).DeleteAsync($"api/course/{unknown}"))));
            Assert.Equal(500, Code(await Get($"api/undelete/{unknown}"))); // the controller answers any failure as an error
        }
    }
}
