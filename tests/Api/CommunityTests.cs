/*
 * Fresh members and topics, made under unique names through the static Api helper, drive the
 * community endpoints, so tests that share one store and one running API do not see each other's
 * rows. Posts and replies go through api/post with ParentId and ParentProperty "Posts", where the
 * parent is a topic or another post. Reads use the outline of a topic, the post list and single
 * gets, with each caller's own token. AnonymousPosts skips HTTP and calls the services directly to
 * get the list a caller with no user would receive. Moderation settings are stored through
 * api/data, and mail checks call NotificationService directly and then read the Maildir through
 * Api.Mails.
 */
using Garmerio.API.Models.Community;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Notifications;
using Garmerio.API.Models.Settings;
using Garmerio.API.Models.User;
using Garmerio.API.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmerio.Tests.Api
{
    /// <summary>
    /// Posts and replies under topics and posts (api/post, api/topic/{id}/outline?property=Posts), moderation, dislikes
    /// and likes, and the notifications and reminders that the JobService sends through the SMTP stand-in.
    /// </summary>
    public class CommunityTests
    {
        /// <summary>The API's services, as JobService and the controllers get them.</summary>
        private static IControllerServiceCollection Services => Api.Instance.Services.GetRequiredService<IControllerServiceCollection>();

        /// <summary>
        /// The "N" format adds 32 hex digits with no hyphens. Names and slugs built from it are
        /// therefore unique in the store, which other tests also write to.
        /// </summary>
        private static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Saves and publishes a topic as the admin and returns its id. If the response has no
        /// result.id, it throws with the whole response, so a failed save is visible at the point
        /// of setup.
        /// </summary>
        private static async Task<string> NewTopic()
        {
            // The slug is the name in lower case with its space replaced by a hyphen. For example,
            // "Topic 3fa8…" becomes "topic-3fa8…".
            string name = Unique("Topic");
            // The topic is published so that members, who read the published copy by default, can
            // find it and post under it.
            JObject saved = await Api.Post("api/topic", new Topic { Name = name, Slug = name.Replace(' ', '-').ToLower() }, await Api.Admin(),
                new Dictionary<string, string> { ["Publish"] = "true" });
            return (string)saved.SelectToken("result.id") ?? throw new Exception("topic not saved: " + saved);
        }

        /// <summary>A post by the member under the parent's Posts; the saved post.</summary>
        private static async Task<JToken> NewPost(string token, string memberId, string parentId, bool isPrivate = false)
        {
            // Content is HTML. IsPrivate is passed through so one test can check that a private
            // post stays out of other callers' lists.
            Post post = new Post { Name = Unique("Post"), Content = "<p>Hello</p>", IsPrivate = isPrivate };
            // The member is referenced by id only. The save links to the existing member rather
            // than sending a full member record.
            post.Member.Entity = new Member { Id = Guid.Parse(memberId) };
            // The token of the posting member is used, not the admin's. The parent can be a topic
            // or a post, so the same helper makes both top-level posts and replies.
            JObject saved = await Api.Post("api/post", post, token, new Dictionary<string, string> { ["ParentId"] = parentId, ["ParentProperty"] = "Posts" });
            // Only a JSON object counts as a saved post. A null or any other token throws with the
            // response text.
            return saved.SelectToken("result") is JObject result ? result : throw new Exception("post not saved: " + saved);
        }

        /// <summary>The ids of the posts under a topic as this caller sees them.</summary>
        private static async Task<string[]> Posts(string topic, string token)
        {
            // Lists only the direct children under Posts, as filtered for this token. A reply
            // under a post does not appear in its topic's outline.
            return (await Api.Get($"api/topic/{topic}/outline?property=Posts", token)).SelectToken("result").Select(p => (string)p["id"]).ToArray();
        }

        /// <summary>The ids of the posts the post list gives a caller with no user for the query (its criteria and store call).</summary>
        private static async Task<string[]> AnonymousPosts(string query)
        {
            // A bare DefaultHttpContext has no user, so the criteria are built as they would be
            // for an anonymous request. Only the query string is set.
            DefaultHttpContext context = new DefaultHttpContext();
            context.Request.QueryString = new QueryString(query);
            // GetListCriteria turns the query string into store criteria for Post, with null given
            // for the user. This tests the criteria and the store call themselves, without the
            // controller in between.
            List<Garmerio.Core.Models.QueryParameter> criteria = Services.ResponseService.GetListCriteria(typeof(Post), context, null);
            // The ids come from the Content of the store's result, in the order the store returns
            // them.
            return (await Services.EntityService.GetAll<Post>(criteria, null, true)).Content.Select(p => p.Id.ToString()).ToArray();
        }

        /// <summary>Runs the action with these moderation settings, and the defaults again after it.</summary>
        private static async Task Moderated(CommunityModerationSettings settings, Func<Task> action)
        {
            // The save must return 200 before the action runs. Otherwise the action would run
            // under whatever settings were already stored, and its assertions would prove nothing.
            Assert.Equal(200, (int)(await Api.Post("api/data", settings, await Api.Admin())).SelectToken("status.code"));
            try
            {
                // Anything the action leaves on the posts, such as awaiting approval or hidden by
                // dislikes, stays after the settings are reset below.
                await action();
            }
            finally
            {
                // A new CommunityModerationSettings restores the defaults even when the action
                // throws, so later tests do not run with new posts hidden or a dislike limit in
                // force.
                await Api.Post("api/data", new CommunityModerationSettings(), await Api.Admin());
            }
        }

        /// <summary>
        /// A post under a topic and a reply under that post. The counts and member lists on both
        /// ancestors follow the reply being added and then deleted.
        /// </summary>
        [Fact]
        public async Task PostsAndRepliesCountOnTheirAncestorsUntilDeleted()
        {
            string topic = await NewTopic();
            (string author, string _, string authorToken) = await Api.NewMember();
            (string replier, string _, string replierToken) = await Api.NewMember();

            string post = (string)(await NewPost(authorToken, author, topic))["id"];
            string reply = (string)(await NewPost(replierToken, replier, post))["id"];

            JToken topicRead = (await Api.Get($"api/topic/{topic}", replierToken))["result"];
            // The topic has one direct post and two posts in all: the post and the reply under it.
            Assert.Equal((1, 2), ((int)topicRead["numDirectPosts"], (int)topicRead["numTotalPosts"]));
            // A topic's members are the authors of the posts under it, in the order they posted.
            Assert.Equal(new[] { author, replier }, topicRead["members"].Select(m => (string)m).ToArray());
            JToken postRead = (await Api.Get($"api/post/{post}", replierToken))["result"];
            Assert.Equal((1, 1), ((int)postRead["numDirectPosts"], (int)postRead["numTotalPosts"]));
            // A post's members list only the authors of its replies. The post's own author is not
            // among them.
            Assert.Equal(new[] { replier }, postRead["members"].Select(m => (string)m).ToArray());
            Assert.Equal(topic, (string)postRead.SelectToken("parent.id"));
            // The topic outline holds only the direct post. The reply appears only in the post's
            // outline, on the next line.
            Assert.Equal(new[] { post }, await Posts(topic, replierToken));
            Assert.Equal(reply, (string)(await Api.Get($"api/post/{post}/outline?property=Posts", authorToken)).SelectToken("result[0].id"));

            // The replier deletes their own reply with their own token, and the response must say
            // 200.
            Assert.Equal(200, (int)(await Api.Json(await Api.Client(replierToken).DeleteAsync($"api/post/{reply}"))).SelectToken("status.code"));

            topicRead = (await Api.Get($"api/topic/{topic}", replierToken))["result"];
            // After the delete, the topic goes from (1, 2) to (1, 1) and the post from (1, 1) to
            // (0, 0).
            Assert.Equal((1, 1), ((int)topicRead["numDirectPosts"], (int)topicRead["numTotalPosts"]));
            postRead = (await Api.Get($"api/post/{post}", replierToken))["result"];
            Assert.Equal((0, 0), ((int)postRead["numDirectPosts"], (int)postRead["numTotalPosts"]));
        }

        /// <summary>
        /// Checks that a deleted post and a private post stay out of lists for everyone except, in
        /// the private case, the author.
        /// </summary>
        [Fact]
        public async Task PostListsKeepRemovedAndPrivatePostsFromOthers()
        {
            string topic = await NewTopic();
            (string author, string _, string authorToken) = await Api.NewMember();
            (string _, string _, string otherToken) = await Api.NewMember();
            string live = (string)(await NewPost(authorToken, author, topic))["id"];
            string removed = (string)(await NewPost(authorToken, author, topic))["id"];
            string secret = (string)(await NewPost(authorToken, author, topic, true))["id"];
            // The delete response is not checked here. The loop below shows its effect: the
            // removed post is missing from every list.
            await Api.Client(authorToken).DeleteAsync($"api/post/{removed}");

            // With filter=all, the author sees their own private post and the other member does
            // not.
            Assert.Contains(secret, (await Api.Get("api/post?filter=all", authorToken)).SelectToken("result").Select(p => (string)p["id"]));
            Assert.DoesNotContain(secret, (await Api.Get("api/post?filter=all", otherToken)).SelectToken("result").Select(p => (string)p["id"]));
            // The empty query is the default list. Even filter=private gives a caller with no user
            // only the live post.
            foreach (string query in new[] { "", "?filter=all", "?filter=private" })
            {
                string[] posts = await AnonymousPosts(query);
                Assert.Contains(live, posts);
                Assert.DoesNotContain(removed, posts);
                Assert.DoesNotContain(secret, posts);
            }
        }

        /// <summary>
        /// With HideNewPosts on, a member's new post is kept from others and a moderator is
        /// notified. Once the post is saved again by the admin, it is shown and counted.
        /// </summary>
        [Fact]
        public async Task ANewPostIsHiddenUntilAModeratorApprovesIt()
        {
            string admin = await Api.Admin();
            // The admin's own user id comes from api/user/me, so the admin is the moderator who
            // receives the notice.
            string moderator = (string)(await Api.Get("api/user/me", admin)).SelectToken("result.id");
            CommunityModerationSettings settings = new CommunityModerationSettings { HideNewPosts = true };
            settings.Moderators.Add(new User { Id = Guid.Parse(moderator) });
            string topic = await NewTopic();
            (string author, string _, string authorToken) = await Api.NewMember(m => m.FirstName = "Ann & Bo");
            (string _, string _, string otherToken) = await Api.NewMember();
            // The id is captured outside the lambda because the assertions run after Moderated has
            // put the default settings back. This shows that the hidden state stays with the post
            // and is not worked out again from the current settings.
            string post = null;

            await Moderated(settings, async () =>
            {
                JToken saved = await NewPost(authorToken, author, topic);
                post = (string)saved["id"];
                // The save response already marks the post as awaiting approval.
                Assert.True((bool)saved["awaitingApproval"]);
            });

            Assert.Empty(await Posts(topic, otherToken));
            // total=1000 asks for a large page, so a missing post means it was hidden rather than
            // paged out.
            Assert.DoesNotContain(post, (await Api.Get("api/post?total=1000", otherToken)).SelectToken("result").Select(p => (string)p["id"]));
            // The author still sees their own pending post in the topic outline.
            Assert.Equal(new[] { post }, await Posts(topic, authorToken));
            // levels=1 loads each notice's notification entity. The notice for this post is picked
            // by its related item, and Single fails if there is not exactly one.
            JToken notice = (await Api.Get("api/usernotification?levels=1&total=1000", admin)).SelectToken("result")
                .Single(n => (string)n.SelectToken("relatedItem.entity.id") == post);
            // The message holds an approve link ending in the post id and a closing quote, as in
            // an HTML attribute.
            Assert.Contains($"/community/approve/{post}\"", (string)notice.SelectToken("notification.entity.message"));
            // The message starts with the author's first name, with its ampersand HTML-encoded as
            // &amp;.
            Assert.StartsWith("<p>Ann &amp; Bo ", (string)notice.SelectToken("notification.entity.message"));

            // The admin saves the post again, with the member set once more; in this test that
            // save is what approves the post. The response must be 200.
            Post approved = new Post { Id = Guid.Parse(post), Name = "Approved", Content = "<p>Hello</p>" };
            approved.Member.Entity = new Member { Id = Guid.Parse(author) };
            Assert.Equal(200, (int)(await Api.Post("api/post", approved, admin)).SelectToken("status.code"));

            // After approval, other members see the post and the topic counts it as one direct
            // post and one in total.
            Assert.Equal(new[] { post }, await Posts(topic, otherToken));
            JToken topicRead = (await Api.Get($"api/topic/{topic}", otherToken))["result"];
            Assert.Equal((1, 1), ((int)topicRead["numDirectPosts"], (int)topicRead["numTotalPosts"]));
        }

        /// <summary>
        /// Two dislikes reach DislikeHideCount = 2. From then on, the post is gone for other
        /// readers, but its author still sees it, flagged.
        /// </summary>
        [Fact]
        public async Task APostIsHiddenOnceItHasTheDislikeHideCount()
        {
            string topic = await NewTopic();
            (string author, string _, string authorToken) = await Api.NewMember();
            (string _, string _, string readerToken) = await Api.NewMember();
            string post = (string)(await NewPost(authorToken, author, topic))["id"];
            // The defaults are stored first, so the count below starts from known settings. This
            // response is not checked.
            await Api.Post("api/data", new CommunityModerationSettings(), await Api.Admin());

            await Moderated(new CommunityModerationSettings { DislikeHideCount = 2 }, async () =>
            {
                // A settings type is one stored object: the settings page shows the one that is in force.
                Assert.Equal(2, (int)(await Api.Get("api/settings/community", await Api.Admin())).SelectToken("result[0].dislikeHideCount"));
                // One dislike is below the limit of 2, so the reader still sees the post.
                await Api.Get($"api/incdislikes/{post}", readerToken);
                Assert.Equal(new[] { post }, await Posts(topic, readerToken));

                // The author's dislike counts too. This is the second dislike, which reaches the
                // limit.
                await Api.Get($"api/incdislikes/{post}", authorToken);

                Assert.Empty(await Posts(topic, readerToken));
                // A direct read by another member answers 404, not only a missing list entry.
                Assert.Equal(404, (int)(await Api.Get($"api/post/{post}", readerToken)).SelectToken("status.code"));
                JToken own = (await Api.Get($"api/post/{post}", authorToken))["result"];
                // The author's read shows the post marked deleted with its threshold reached,
                // which is how reaching the limit hides it.
                Assert.True((bool)own["deleted"] && (bool)own["dislikeThresholdReached"]);
                Assert.Equal(2, (int)own["dislikes"]);
            });
        }

        /// <summary>
        /// A member's like on a post comes back on that member's reads, in both the single get and
        /// the outline, and not on other members' reads.
        /// </summary>
        [Fact]
        public async Task AMembersOwnInteractionComesBackOnReads()
        {
            string topic = await NewTopic();
            (string author, string _, string authorToken) = await Api.NewMember();
            (string reader, string _, string readerToken) = await Api.NewMember();
            string post = (string)(await NewPost(authorToken, author, topic))["id"];

            // The reader records a like through api/contentinteraction, with their own token.
            JObject saved = await Api.Post("api/contentinteraction", new ContentInteraction
            {
                MemberId = Guid.Parse(reader),
                ContentId = Guid.Parse(post),
                Liked = true
            }, readerToken);
            string interaction = (string)saved.SelectToken("result.id");

            JToken read = (await Api.Get($"api/post/{post}", readerToken))["result"];
            // The read carries the interaction's id and its liked flag, as one tuple.
            Assert.Equal((interaction, true), ((string)read.SelectToken("interaction.id"), (bool)read.SelectToken("interaction.liked")));
            Assert.Equal(interaction,
                (string)(await Api.Get($"api/topic/{topic}/outline?property=Posts", readerToken)).SelectToken("result[0].interaction.id"));
            // The author has no interaction of their own, so the field is a JSON null rather than
            // missing or holding the reader's interaction.
            Assert.Equal(JTokenType.Null, (await Api.Get($"api/post/{post}", authorToken)).SelectToken("result.interaction").Type);
        }

        /// <summary>
        /// A due notification to two members becomes a user notification for both, but is mailed
        /// only to the one with EmailNotifications set. Marking all read then empties that member's
        /// unread list.
        /// </summary>
        [Fact]
        public async Task DueNotificationsAreQueuedAndMailedAndMarkedRead()
        {
            // Starts the local SMTP server and stores the mail settings once. Later calls reuse
            // the same Lazy task.
            await Api.Email();
            (string mailed, string mailedEmail, string mailedToken) = await Api.NewMember(m => m.EmailNotifications = true);
            (string quiet, string quietEmail, string quietToken) = await Api.NewMember();
            // A send date one minute in the past makes the notification due when SendNotifications
            // runs below.
            Notification notification = new Notification
            {
                Name = Unique("News"),
                Title = Unique("News"),
                Message = "<p>Hello</p>",
                SendDate = DateTime.UtcNow.AddMinutes(-1)
            };
            // Both members are targeted by id. Only the first one asked for e-mail notifications.
            notification.Members.AddRange(new[] { new Member { Id = Guid.Parse(mailed) }, new Member { Id = Guid.Parse(quiet) } });
            Assert.Equal(200, (int)(await Api.Post("api/notification", notification, await Api.Admin())).SelectToken("status.code"));

            Services.ContentCacheService.UpdateLastJobRun("notifications"); // as JobService does
            // The send runs directly here rather than waiting for the background job.
            await Services.NotificationService.SendNotifications();

            Assert.Single(Api.Mails(mailedEmail, notification.Title));
            // The member without EmailNotifications gets no mail with this title.
            Assert.Empty(Api.Mails(quietEmail, notification.Title));
            foreach (string token in new[] { mailedToken, quietToken })
            {
                // Both members still get an unread user notification. levels=1 loads the
                // notification entity, so its title can be read.
                Assert.Contains(notification.Title, (await Api.Get("api/usernotification?filter=unread&levels=1", token)).SelectToken("result")
                    .Select(n => (string)n.SelectToken("notification.entity.title")));
            }

            Assert.Equal(200, (int)(await Api.Get("api/usernotification/markallread", mailedToken)).SelectToken("status.code"));
            // markallread empties this member's unread list.
            Assert.Empty((await Api.Get("api/usernotification?filter=unread", mailedToken)).SelectToken("result"));
        }

        /// <summary>
        /// A not-started reminder reaches both the member and the manager they report to. Running
        /// the reminder job twice still sends each of them one mail.
        /// </summary>
        [Fact]
        public async Task AReminderIsMailedToTheMemberAndTheManagerOnceNotTwice()
        {
            await Api.Email();
            string admin = await Api.Admin();
            (string manager, string managerEmail, string _) = await Api.NewMember(m => m.EmailNotifications = true);
            (string member, string memberEmail, string memberToken) = await Api.NewMember(m =>
            {
                m.EmailNotifications = true;
                // ReportsTo points at the manager by id. NotifyManager on the reminder below uses
                // this link.
                m.ReportsTo.Entity = new Member { Id = Guid.Parse(manager) };
            });
            // The course is published so that an assignment to it counts as a course to start.
            string course = (string)(await Api.Post("api/course", new Course { Name = Unique("Course") }, admin,
                new Dictionary<string, string> { ["Publish"] = "true" })).SelectToken("result.id");
            // Assigned two days ago and not started since.
            await Api.Post("api/assignment", new Assignment
            {
                MemberId = Guid.Parse(member),
                CourseId = Guid.Parse(course),
                StartDate = DateTime.UtcNow.AddDays(-2),
                DateCreated = DateTime.UtcNow.AddDays(-2)
            }, admin);
            // Reminders for course assignments not started within one day of assignment. The
            // assignment above is two days old, so it qualifies.
            Reminder reminder = new Reminder
            {
                Name = Unique("Reminder"),
                Title = Unique("Not started"),
                Message = "<p>Please start your course.</p>",
                CourseAssigments = true,
                Action = "notstarted",
                Days = 1,
                NotifyManager = true
            };
            Assert.Equal(200, (int)(await Api.Post("api/reminder", reminder, admin)).SelectToken("status.code"));

            // Two runs in a row: the second must send nothing new, as the Single checks below
            // show.
            for (int run = 0; run < 2; run++)
            {
                Services.ContentCacheService.UpdateLastJobRun("reminders"); // as JobService does, once a day
                await Services.NotificationService.SendReminders();
            }

            // Exactly one mail reached the member, and its body carries the reminder message.
            Assert.Contains("<p>Please start your course.</p>", Assert.Single(Api.Mails(memberEmail, reminder.Title)));
            Assert.Single(Api.Mails(managerEmail, reminder.Title));
            // Exactly one user notification with this title also reaches the member.
            Assert.Single((await Api.Get("api/usernotification?levels=1", memberToken)).SelectToken("result"),
                n => (string)n.SelectToken("notification.entity.title") == reminder.Title);
        }
    }
}
