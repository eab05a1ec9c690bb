/*
 * Runs the Okta sign-on and the member CSV import against the in-process API, then checks the
 * members they leave behind. Settings stores the Okta settings once per run. NoRedirects awaits
 * Settings before handing out a client that returns 302s unfollowed, so each Location can be read.
 * SignOn walks the whole flow: the API's GET okta redirect, the sign-in page fetched over plain
 * HTTP with a login hint, then the scraped code and state posted back. MemberByEmail and Import
 * act as admin, and the import tests tag every row with a fresh random suffix because the member
 * store is shared.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Garmerio.API.Models.Settings;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmerio.Tests.Api
{
    /// <summary>
    /// Okta sign-on (GET and POST okta) against the Okta stand-in, whose users are in
    /// stubs/Hosts/okta-users.json, and the member import (POST ingest/members) that both end in.
    /// </summary>
    public class OktaTests
    {
        /// <summary>
        /// The target the API is asked to return to; successful and failed sign-ons must come back
        /// to exactly this string with a query appended.
        /// </summary>
        private const string Redirect = "http://127.0.0.1:3000/signed-in/~"; // its state in Base64 holds a "+"

        /// <summary>The stored AuthenticationOktaSettings pointing at the stand-in (once a run; the settings test reads them too).</summary>
        internal static readonly Lazy<Task> Settings = new Lazy<Task>(async () =>
        {
            // RedirectUrl must equal the form action that SignOn asserts, since the sign-in page
            // posts its code there.
            JObject saved = await Api.Post("api/data", new AuthenticationOktaSettings
            {
                OAuthUrl = StandIns.Url + "/oauth2/default/v1",
                ClientId = "garmerio-local",
                ClientSecret = "garmerio-local-secret",
                RedirectUrl = "http://localhost/okta"
            }, await Api.Admin());
            // Checks the status code inside the JSON envelope, not the HTTP status.
            Assert.Equal(200, (int)saved.SelectToken("status.code"));
        });

        /// <summary>A client of the API that hands redirects back instead of following them.</summary>
        private static async Task<HttpClient> NoRedirects()
        {
            await Settings.Value;
            // With auto-redirect off, a 302 comes back as-is and its Location header holds the
            // next URL.
            return Api.Instance.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        }

        private static string State(string redirect)
        {
            // Builds a state as the ASCII Base64 of a redirect URL, so the failure test can post
            // states without going through GET okta.
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(redirect));
        }

        /// <summary>The whole sign-on of the stand-in's user with this e-mail; the API's final redirect. The code goes back from another browser when asked.</summary>
        private static async Task<Uri> SignOn(string email, bool otherBrowser = false)
        {
            HttpClient api = await NoRedirects();
            // The API answers GET okta with a redirect to the authorize URL, which is read here,
            // not followed.
            Uri authorize = (await api.GetAsync("okta?redirect=" + Uri.EscapeDataString(Redirect))).Headers.Location;

            // The person signs in at the stand-in; its page form-posts the code and the state back to the API.
            using HttpClient browser = new HttpClient();
            // Appends with "&" because the authorize URL already carries a query; login_hint picks
            // which test user signs in.
            string page = await browser.GetStringAsync(authorize + "&login_hint=" + Uri.EscapeDataString(email));
            // Returns the first capture, HTML-decoded; with no match it yields an empty string, so
            // a missing field is posted empty instead of failing here.
            string Field(string pattern) => WebUtility.HtmlDecode(Regex.Match(page, pattern).Groups[1].Value);
            Assert.Equal("http://localhost/okta", Field("action=\"([^\"]*)\""));
            // With otherBrowser, a newly created client posts the code and carries nothing from
            // the client that started the sign-on; the failure test expects that to end in
            // error=authissue.
            HttpResponseMessage back = await (otherBrowser ? await NoRedirects() : api).PostAsync("okta", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = Field("name=\"code\" value=\"([^\"]*)\""),
                ["state"] = Field("name=\"state\" value=\"([^\"]*)\"")
            }));
            // Success and failure both end in a 302, and callers compare only its Location.
            Assert.Equal(HttpStatusCode.Redirect, back.StatusCode);
            return back.Headers.Location;
        }

        /// <summary>The member with this e-mail, read by an admin one level down (roles, manager), or null.</summary>
        private static async Task<JToken> MemberByEmail(string email)
        {
            // When no member has the e-mail, result is absent or a JSON null, and both give null.
            JToken found = (await Api.Get("api/member/getbyemail?email=" + Uri.EscapeDataString(email), await Api.Admin())).SelectToken("result");
            if (found == null || found.Type == JTokenType.Null)
            {
                return null;
            }

            // Read again by id with levels=1 so roles and reportsTo come back expanded.
            return (await Api.Get($"api/member/{found["id"]}?levels=1", await Api.Admin())).SelectToken("result");
        }

        [Fact]
        public async Task SignOnCreatesTheMemberAndHandsOutAWorkingToken()
        {
            await Settings.Value;
            // Precondition: this member must not exist yet, since the sign-on below is what
            // creates it.
            Assert.Null(await MemberByEmail("tobin.ash@example.com"));

            // The manager's user signs on first, so that member exists before the second sign-on;
            // the last assertion checks the second member's reportsTo against it.
            await SignOn("mara.quill@example.com");
            Uri signedIn = await SignOn("tobin.ash@example.com");

            Assert.StartsWith(Redirect + "?token=", signedIn.ToString());
            string token = Regex.Match(signedIn.Query, "token=([^&]+)").Groups[1].Value;
            Assert.Matches("&expires=\\d{4}-\\d\\d-\\d\\d", signedIn.Query);
            JObject me = await Api.Get("api/user/me", token);
            Assert.Equal("tobin.ash@example.com", (string)me.SelectToken("result.email"));
            Assert.Equal("00uokta0002", (string)me.SelectToken("result.externalId"));

            JToken tobin = await MemberByEmail("tobin.ash@example.com");
            JToken mara = await MemberByEmail("mara.quill@example.com");
            // Username: first letter of the given name, the surname, then 1, lower-cased; the
            // import tests check the same pattern.
            Assert.Equal("tash1", (string)tobin["username"]);
            Assert.Equal("Tobin", (string)tobin["firstName"]);
            Assert.Equal("Trainer", (string)tobin["jobTitle"]);
            // Location is the city and the state joined with ", ".
            Assert.Equal("York, Yorkshire", (string)tobin["location"]);
            Assert.Contains(tobin["roles"], r => (string)r["name"] == "Training");
            Assert.Equal((string)mara["id"], (string)tobin.SelectToken("reportsTo.entity.id"));
        }

        [Fact]
        public async Task AFailedExchangeRedirectsWithAuthIssue()
        {
            HttpClient api = await NoRedirects();
            // Posting the code from a different client ends in the authissue redirect, not a
            // token.
            Assert.Equal(Redirect + "?error=authissue", (await SignOn("mara.quill@example.com", otherBrowser: true)).ToString());
            HttpResponseMessage elsewhere = await api.PostAsync("okta", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = "not-a-code-the-stand-in-gave",
                ["state"] = State("http://elsewhere.example/signed-in")
            }));
            // A state whose redirect is on another host gets 400, with no redirect at all.
            Assert.Equal(HttpStatusCode.BadRequest, elsewhere.StatusCode);

            HttpResponseMessage response = await api.PostAsync("okta", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = "not-a-code-the-stand-in-gave",
                ["state"] = State(Redirect)
            }));

            // An unknown code with a valid state still redirects to the target, flagged with
            // error=authissue.
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal(Redirect + "?error=authissue", response.Headers.Location.ToString());
        }

        /// <summary>
        /// Every import row must follow this column order; ManagerId names another row's
        /// ExternalId, not a member id.
        /// </summary>
        private const string Header = "ExternalId,EmailAddress,GivenName,Surname,Title,Department,City,State,ManagerId\n";

        private static async Task<HttpResponseMessage> Import(string csv)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            // The file goes in the multipart field "files", and Header is prepended so callers
            // pass data rows only.
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(Header + csv)), "files", "members.csv");
            return await Api.Client(await Api.Admin()).PostAsync("ingest/members", form);
        }

        [Fact]
        public async Task ImportCreatesThenUpdatesMembersWithRoleAndManager()
        {
            // Eight hex characters of a new Guid go into every id, e-mail and surname, so rows
            // never clash with other tests' members.
            string s = Guid.NewGuid().ToString("N")[..8];

            // The manager row comes first with an empty ManagerId; the second row's ManagerId m{s}
            // refers to it by ExternalId.
            HttpResponseMessage first = await Import(
                $"m{s},lena.{s}@example.com,Lena,Marsh{s},Director,Dept {s},Hull,Yorkshire,\n" +
                $"r{s},owen.{s}@example.com,Owen,Reed{s},Analyst,Dept {s},Hull,,m{s}\n");

            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            JToken lena = await MemberByEmail($"lena.{s}@example.com");
            JToken owen = await MemberByEmail($"owen.{s}@example.com");
            Assert.Equal($"oreed{s}1", (string)owen["username"]);
            Assert.Equal($"r{s}", (string)owen["externalId"]);
            Assert.Equal("Analyst", (string)owen["jobTitle"]);
            // An empty State leaves the location as the city alone, while the first row gives
            // "Hull, Yorkshire".
            Assert.Equal("Hull", (string)owen["location"]);
            Assert.Equal("Hull, Yorkshire", (string)lena["location"]);
            // The department becomes a role of the same name, held exactly once.
            Assert.Single(owen["roles"], r => (string)r["name"] == $"Dept {s}");
            Assert.Equal((string)lena["id"], (string)owen.SelectToken("reportsTo.entity.id"));

            // Same ExternalId and e-mail again, with a new title and city, so the row must update
            // the existing member rather than add one.
            HttpResponseMessage second = await Import($"r{s},owen.{s}@example.com,Owen,Reed{s},Lead Analyst,Dept {s},Leeds,,m{s}\n");

            Assert.Equal(HttpStatusCode.OK, second.StatusCode);
            JToken again = await MemberByEmail($"owen.{s}@example.com");
            // The same id and unchanged username show an update; the role stays single and the
            // manager link survives the re-import.
            Assert.Equal((string)owen["id"], (string)again["id"]);
            Assert.Equal($"oreed{s}1", (string)again["username"]);
            Assert.Equal("Lead Analyst", (string)again["jobTitle"]);
            Assert.Equal("Leeds", (string)again["location"]);
            Assert.Single(again["roles"], r => (string)r["name"] == $"Dept {s}");
            Assert.Equal((string)lena["id"], (string)again.SelectToken("reportsTo.entity.id"));
        }

        [Fact]
        public async Task ImportTakesPartialRowsAndRefusesAnAnonymousCaller()
        {
            string s = Guid.NewGuid().ToString("N")[..8];

            // Three partial rows: one without an e-mail, one complete, one without a given name;
            // only the last two are looked up.
            HttpResponseMessage response = await Import(
                $"x{s},,Nell,Noemail{s},Clerk,,,,\n" +
                $"p{s},pia.{s}@example.com,Pia,Park{s},Clerk,,,,\n" +
                $"g{s},gil.{s}@example.com,,Gray{s},Clerk,,,,\n");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            JToken pia = await MemberByEmail($"pia.{s}@example.com");
            Assert.NotNull(pia);
            Assert.Equal($"ppark{s}1", (string)pia["username"]);
            // With no given name the username drops the initial: gray{s} followed by 1.
            Assert.Equal($"gray{s}1", (string)(await MemberByEmail($"gil.{s}@example.com"))["username"]);

            MultipartFormDataContent anonymous = new MultipartFormDataContent();
            anonymous.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(Header + $"a{s},ann.{s}@example.com,Ann,Ash{s},,,,,\n")), "files", "members.csv");
            // Api.Client with no token is refused with 403, and the lookup after it shows the row
            // was not stored.
            Assert.Equal(HttpStatusCode.Forbidden, (await Api.Client().PostAsync("ingest/members", anonymous)).StatusCode);
            Assert.Null(await MemberByEmail($"ann.{s}@example.com"));
        }
    }
}
