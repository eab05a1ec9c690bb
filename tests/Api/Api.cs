using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Garmerio.API.Models.Settings;
using Garmerio.API.Models.User;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmerio.Tests.Api
{
    /// <summary>
    /// The API in-process, started through Program.cs on the run's test store, with the first back-office user.
    /// </summary>
    public class Api : WebApplicationFactory<Program>
    {
        public static readonly Api Instance = new Api();

        public const string AdminName = "admin";
        public const string AdminPassword = "Admin-Pass-1";

        private static string adminToken;

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            TestStore.Init();
            builder.UseSetting("Core:ConnectionString", "Data Source=" + TestStore.Path);
            builder.UseSetting("API:StripeApiBase", StandIns.Url);
        }

        /// <summary>A client, signed in with the token when one is given; reading the working copy when unpublished.</summary>
        public static HttpClient Client(string token = null, bool unpublished = false)
        {
            HttpClient client = Instance.CreateClient();
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            if (unpublished)
            {
                client.DefaultRequestHeaders.Add("unpublished", "true");
            }

            return client;
        }

        /// <summary>The response's JSON.</summary>
        public static async Task<JObject> Json(HttpResponseMessage response)
        {
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        public static async Task<JObject> Get(string url, string token = null)
        {
            return await Json(await Client(token).GetAsync(url));
        }

        /// <summary>
        /// Posts an entity as the multipart form a client sends: its package in the file field "Data". With unpublished,
        /// the response is the working copy, as the back office reads back what it saved.
        /// </summary>
        public static async Task<JObject> Post(string url, object entity, string token = null, Dictionary<string, string> fields = null,
            bool unpublished = false)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(Objects.Package(entity)), "Data", "data.json");
            foreach (KeyValuePair<string, string> field in fields ?? new Dictionary<string, string>())
            {
                form.Add(new StringContent(field.Value), field.Key);
            }

            return await Json(await Client(token, unpublished).PostAsync(url, form));
        }

        /// <summary>Saves an entity through its entity route (as the admin unless a token is given); its id.</summary>
        public static async Task<string> Save(string type, object entity, string parentId = null, string parentProperty = null, bool publish = false,
            string token = null, int levels = -1)
        {
            Dictionary<string, string> fields = new Dictionary<string, string> { ["Levels"] = levels.ToString(), ["Publish"] = publish.ToString() };
            if (parentId != null)
            {
                fields["ParentId"] = parentId;
            }
            if (parentProperty != null)
            {
                fields["ParentProperty"] = parentProperty;
            }

            JObject saved = await Post("api/" + type, entity, token ?? await Admin(), fields, true);
            return (string)saved.SelectToken("result.id") ?? throw new Exception(type + " not saved: " + saved);
        }

        /// <summary>Signs in and returns the access token, or null.</summary>
        public static async Task<string> SignIn(string username, string password)
        {
            JObject result = await Get($"api/authenticate?username={Uri.EscapeDataString(username)}&password={Uri.EscapeDataString(password)}");
            return (string)result.SelectToken("$..accessToken.token");
        }

        /// <summary>The first back-office user's token, making the user when there is none.</summary>
        public static async Task<string> Admin()
        {
            if (adminToken == null)
            {
                await Post("api/user/superuser", new Garmerio.API.Models.User.User
                {
                    Username = AdminName,
                    Email = "admin@localhost",
                    Password = AdminPassword,
                    FirstName = "Ada",
                    LastName = "Admin",
                    SuperAdmin = true
                });
                adminToken = await SignIn(AdminName, AdminPassword);
            }
            return adminToken;
        }

        /// <summary>A new member saved by the admin (changed first where asked) and signed in: id, e-mail and token.</summary>
        public static async Task<(string Id, string Email, string Token)> NewMember(Action<Member> change = null)
        {
            string name = "member" + Guid.NewGuid().ToString("N")[..10];
            Member member = new Member { Username = name, Email = name + "@example.com", Password = "Member-Pass-1", FirstName = "Mo", LastName = name };
            change?.Invoke(member);
            JObject saved = await Post("api/member", member, await Admin());
            string id = (string)saved.SelectToken("result.id") ?? throw new Exception("member not saved: " + saved);
            return (id, member.Email, await SignIn(name, "Member-Pass-1"));
        }

        private static string Root([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", ".."));

        private static readonly Lazy<Task> email = new Lazy<Task>(async () =>
        {
            using Process smtp = Process.Start(Path.Combine(Root(), "stubs", "smtp", "start"));
            smtp.WaitForExit();
            Assert.Equal(0, smtp.ExitCode);
            JObject saved = await Post("api/data", new NotificationsEmailSettings
            {
                UseEmail = true,
                SenderEmail = "noreply@localhost",
                SMTPServer = "localhost",
                SMTPPort = 2525,
                SMTPUsername = "garmerio",
                SMTPPassword = "local"
            }, await Admin());
            Assert.Equal(200, (int)saved.SelectToken("status.code"));
        });

        /// <summary>The SMTP stand-in (stubs/smtp/start) running, and the stored e-mail settings pointing at it.</summary>
        public static Task Email() => email.Value;

        /// <summary>The mails to this address with this subject in the stand-in's Maildir, newest first, their quoted-printable soft line breaks joined.</summary>
        public static string[] Mails(string to, string subject)
        {
            return new DirectoryInfo(Path.Combine(Root(), "work", "smtp", "Maildir", "new")).GetFiles()
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => Regex.Replace(File.ReadAllText(f.FullName), "=\r?\n", ""))
                .Where(m => m.Contains("\nX-RcptTo: " + to + "\n") && m.Contains("\nSubject: " + subject + "\n")).ToArray();
        }
    }
}
