/*
 * Runs the API's account flows end to end over HTTP through the Api helper: the first back-office
 * user, sign-in and tokens, member sign-up, e-mail change, username reminder, password reset,
 * member saves, and reusing a username. Parameters that these endpoints take encrypted are built
 * by Encrypt, which reads the AES key and IV from the running API's own configuration. Mailed
 * codes are read back by Mail and Code, which poll for a matching mail before the test goes on.
 * NewMember gives most tests their own member with a random suffix. Activities counts ActivityLog
 * rows straight from the database to check what a call logged.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Garmerio.API.Models.Settings;
using Garmerio.API.Models.User;
using Garmerio.Core.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmerio.Tests.Api
{
    /// <summary>
    /// Accounts and sign-in (ActionController, UserController, MemberController), with the mails that the
    /// SMTP stand-in (stubs/smtp/start) writes to work/smtp/Maildir.
    /// </summary>
    public class AccountTests
    {
        /// <summary>
        /// The password of every member these tests make; the password-reset test checks that it
        /// stops working once the reset succeeds.
        /// </summary>
        private const string Password = "Secret-Pass-1";

        /// <summary>A parameter as the client sends it: AES-256-CBC with the API's Security keys, Base64, URL-escaped.</summary>
        private static string Encrypt(string text)
        {
            IConfiguration config = Api.Instance.Services.GetRequiredService<IConfiguration>();
            using Aes aes = Aes.Create();
            // The key and IV are the settings' raw UTF-8 bytes, so Aes accepts them only if the
            // key comes to 16, 24 or 32 bytes and the IV to 16; any other length throws here.
            aes.Key = Encoding.UTF8.GetBytes(config["Security:SymmetricKey"]);
            aes.IV = Encoding.UTF8.GetBytes(config["Security:InitVector"]);
            byte[] plain = Encoding.UTF8.GetBytes(text);
            // Aes defaults to CBC with PKCS7 padding. The Base64 text is escaped because its '+',
            // '/' and '=' would otherwise be misread in a query string, where '+' becomes a space.
            return Uri.EscapeDataString(Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)));
        }

        /// <summary>The newest mail to this address with this subject, waiting for it a while.</summary>
        private static async Task<string> Mail(string to, string subject)
        {
            // Fifty tries 100 ms apart give a mail about five seconds to arrive, since it may be
            // written after the request that sends it has returned.
            for (int i = 0; i < 50; i++)
            {
                string found = Api.Mails(to, subject).FirstOrDefault();
                if (found != null)
                {
                    return found;
                }

                await Task.Delay(100);
            }
            throw new Xunit.Sdk.XunitException($"No mail \"{subject}\" to {to}");
        }

        private static async Task<string> Code(string to, string subject)
        {
            // The code is the first six digits inside <strong>. If the mail has none,
            // Groups[1].Value is an empty string, so the test posts an empty code and fails on a
            // later assertion rather than here.
            return Regex.Match(await Mail(to, subject), @"<strong>(\d{6})</strong>").Groups[1].Value;
        }

        private static int Activities(string userId, int type)
        {
            using SqliteConnection connection = Database.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM [ActivityLog] WHERE [UserId] = @user AND [ActivityType] = @type";
            command.Parameters.AddWithValue("@user", userId);
            command.Parameters.AddWithValue("@type", type);
            // SQLite returns COUNT(*) as a 64-bit integer, which is narrowed to int here.
            return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>A member saved by the admin, with a unique username and e-mail, and the password above.</summary>
        private static async Task<Member> NewMember()
        {
            await Api.Email();
            // The first ten hex digits of a new GUID keep the username and address of each new
            // member apart from every other test's.
            string s = Guid.NewGuid().ToString("N")[..10];
            Member member = new Member { Username = "m" + s, Email = $"m{s}@example.com", Password = Password, FirstName = "Mia", LastName = "M" + s };
            // Saving takes the admin's token, and success shows in the JSON body's status.code,
            // not in the HTTP status.
            JObject saved = await Api.Post("api/member", member, await Api.Admin());
            Assert.Equal(200, (int)saved.SelectToken("status.code"));
            member.Id = Guid.Parse((string)saved.SelectToken("result.id"));
            return member;
        }

        [Fact]
        public async Task TheFirstBackOfficeUserIsMadeOnce()
        {
            // Making sure the admin exists first means hassuperuser answers 200 here.
            await Api.Admin();
            Assert.Equal(200, (int)(await Api.Get("api/user/hassuperuser")).SelectToken("status.code"));
            string store = Database.ConnectionString;
            try
            {
                // Database.ConnectionString is pointed at a new, empty temp file that
                // DataSynchronizer fills. The 404 that follows relies on the API reading this
                // connection string on each call.
                Database.ConnectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), "garmerio-empty-" + Guid.NewGuid().ToString("N") + ".db");
                new DataSynchronizer().Run();
                Assert.Equal(404, (int)(await Api.Get("api/user/hassuperuser")).SelectToken("status.code"));
            }
            finally
            {
                // The shared store is put back in finally, so a failed assertion above cannot
                // leave the following calls on the empty file.
                Database.ConnectionString = store;
            }

            // With the real store back, a superuser already exists, so asking for another one gets
            // 409.
            JObject again = await Api.Post("api/user/superuser", new User
            {
                Username = "second" + Guid.NewGuid().ToString("N"),
                Password = Password,
                SuperAdmin = true
            });
            Assert.Equal(409, (int)again.SelectToken("status.code"));
        }

        [Fact]
        public async Task SignInGivesATokenThatVerifiesAndShowsTheUser()
        {
            Member member = await NewMember();

            // The wrong password and the right one differ only in text, so the 403 checked below
            // comes from the password alone.
            JObject wrong = await Api.Get($"api/authenticate?username={member.Username}&password=Wrong-Pass-1");
            JObject signedIn = await Api.Get($"api/authenticate?username={member.Username}&password={Password}");
            string token = (string)signedIn.SelectToken("result.accessToken.token");
            JObject again = await Api.Get("api/authwithtoken?token=" + token);

            Assert.Equal(403, (int)wrong.SelectToken("status.code"));
            Assert.Equal(member.Email, (string)signedIn.SelectToken("result.user.email"));
            Assert.Equal(token, (string)again.SelectToken("result.accessToken.token"));
            // The member is new, so the two UserLogin entries counted here come from the calls
            // made above.
            Assert.Equal(2, Activities(member.Id.ToString(), (int)Garmerio.Core.Models.System.ActivityLogType.UserLogin));
            Assert.Equal(member.Email, (string)(await Api.Get("api/verifytoken", token)).SelectToken("result.email"));
            Assert.Equal(member.Email, (string)(await Api.Get("api/user/me", token)).SelectToken("result.email"));
            // A random GUID is not an issued token, so verifytoken refuses it with 403.
            Assert.Equal(403, (int)(await Api.Get("api/verifytoken", Guid.NewGuid().ToString())).SelectToken("status.code"));
        }

        [Fact]
        public async Task SignUpMailsACodeThatMakesAndSignsInTheMember()
        {
            await Api.Email();
            string s = Guid.NewGuid().ToString("N")[..10];
            Member member = new Member { Username = "s" + s, Email = $"s{s}@example.com", Password = Password, FirstName = "Sam", LastName = "S" + s };

            JObject step1 = await Api.Get($"api/signup-step-1?email={Encrypt(member.Email)}&type=member");
            Assert.Equal(200, (int)step1.SelectToken("status.code"));
            string code = await Code(member.Email, "Your sign-up code");
            JObject step2 = await Api.Post("api/member/signup-step-2?code=" + code, member);

            Assert.Equal(200, (int)step2.SelectToken("status.code"));
            string token = (string)step2.SelectToken("result.accessToken.token");
            Assert.Equal(member.Username, (string)(await Api.Get("api/user/me", token)).SelectToken("result.username"));
            // The type is passed as the literal 5 here, not through ActivityLogType as above.
            Assert.Equal(1, Activities((string)step2.SelectToken("result.user.id"), 5));
        }

        [Fact]
        public async Task SignUpRefusesABadEmailAWrongOrExpiredCodeAndATakenUsername()
        {
            Member taken = await NewMember();
            string s = Guid.NewGuid().ToString("N")[..10];
            Member member = new Member { Username = "r" + s, Email = $"r{s}@example.com", Password = Password };

            JObject badEmail = await Api.Get($"api/signup-step-1?email={Encrypt("not-an-email")}&type=member");
            await Api.Get($"api/signup-step-1?email={Encrypt(member.Email)}&type=member");
            string code = await Code(member.Email, "Your sign-up code");
            // The wrong code is picked so that it can never equal the mailed one: 000001 if the
            // real code is 000000, otherwise 000000.
            JObject wrongCode = await Api.Post("api/member/signup-step-2?code=" + (code == "000000" ? "000001" : "000000"), member);
            // The taken username is sent in upper case, so the 409 shows that usernames are
            // compared without regard to case.
            JObject usernameTaken = await Api.Post("api/member/signup-step-2?code=" + code, new Member
            {
                Username = taken.Username.ToUpper(),
                Email = member.Email,
                Password = Password
            });

            Assert.Equal("Invalid email address format.", (string)badEmail.SelectToken("status.message"));
            // The same request without type=member gets this generic message instead of a mailed
            // code.
            Assert.Equal("Houston, we have a problem.", (string)(await Api.Get($"api/signup-step-1?email={Encrypt(member.Email)}")).SelectToken("status.message"));
            Assert.Equal("Code is invalid", (string)wrongCode.SelectToken("status.message"));
            Assert.Equal(409, (int)usernameTaken.SelectToken("status.code"));

            string other = $"x{s}@example.com";
            // A zero-minute lifetime makes a newly mailed code already expired when it is
            // submitted. The default settings are posted back in finally so that later sign-ups
            // get codes that work again.
            JObject zero = await Api.Post("api/data", new AdvancedTimeoutSettings { SignUpCodeMinutes = 0 }, await Api.Admin());
            try
            {
                Assert.Equal(200, (int)zero.SelectToken("status.code"));
                await Api.Get($"api/signup-step-1?email={Encrypt(other)}&type=member");
                string expired = await Code(other, "Your sign-up code");
                JObject late = await Api.Post("api/member/signup-step-2?code=" + expired, new Member
                {
                    Username = "x" + s,
                    Email = other,
                    Password = Password
                });
                Assert.Equal("Code has expired", (string)late.SelectToken("status.message"));
            }
            finally
            {
                await Api.Post("api/data", new AdvancedTimeoutSettings(), await Api.Admin());
            }
        }

        [Fact]
        public async Task EmailChangeMailsACodeToTheNewAddress()
        {
            Member member = await NewMember();
            string token = await Api.SignIn(member.Username, Password);
            // Prefixing "new" keeps the same domain and gives an address no other member has.
            string newEmail = "new" + member.Email;

            JObject request = await Api.Get($"api/request-email-change?email={Encrypt(newEmail)}&type=member", token);
            Assert.Equal(200, (int)request.SelectToken("status.code"));
            string code = await Code(newEmail, "Confirm your new e-mail address");
            // A wrong code is tried first, with the same rule as in the sign-up test, to show it
            // is refused before the right one succeeds.
            JObject wrong = await Api.Get($"api/submit-email-change?email={Encrypt(newEmail)}&code={(code == "000000" ? "000001" : "000000")}", token);
            JObject submit = await Api.Get($"api/submit-email-change?email={Encrypt(newEmail)}&code={code}", token);

            Assert.Equal("Invalid confirmation code.", (string)wrong.SelectToken("status.message"));
            Assert.Equal(200, (int)submit.SelectToken("status.code"));
            Assert.Equal(member.Id.ToString(), (string)(await Api.Get("api/member/getbyemail?email=" + newEmail, token)).SelectToken("result.id"));
            // After the change, the old address finds no member at all, and the result is JSON
            // null.
            Assert.Equal(JTokenType.Null, (await Api.Get("api/member/getbyemail?email=" + member.Email, token)).SelectToken("result").Type);
            // Without a token, the same lookup is refused with 403.
            Assert.Equal(403, (int)(await Api.Get("api/member/getbyemail?email=" + newEmail)).SelectToken("status.code"));
        }

        [Fact]
        public async Task UsernameReminderMailsTheUsername()
        {
            Member member = await NewMember();

            JObject request = await Api.Get($"api/request-username?email={Encrypt(member.Email)}&type=member");

            Assert.Equal(200, (int)request.SelectToken("status.code"));
            Assert.Contains(member.Username, await Mail(member.Email, "Your username"));
        }

        [Fact]
        public async Task PasswordResetMailsACodeThatSetsTheNewPassword()
        {
            Member member = await NewMember();
            const string newPassword = "Other-Pass-2";

            string Submit(string code) => $"api/submit-password-change?email={Encrypt(member.Email)}&password={Encrypt(newPassword)}&code={code}&type=member";
            await Api.Get($"api/request-password-change?email={Encrypt(member.Email)}&type=member");
            string guessed = await Code(member.Email, "Reset your password");
            // Five wrong submissions in a row. After them the right code is answered as expired,
            // so these failures void it.
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal("Invalid confirmation code.", (string)(await Api.Get(Submit(guessed == "000000" ? "000001" : "000000"))).SelectToken("status.message"));
            }
            Assert.Equal("Confirmation code has expired.", (string)(await Api.Get(Submit(guessed))).SelectToken("status.message"));

            // A second request mails a new code. The loop reads the newest reset mail until its
            // code differs from the voided one, for up to about five seconds. If the new code were
            // to match the old one, the loop would end and submit it anyway.
            JObject request = await Api.Get($"api/request-password-change?email={Encrypt(member.Email)}&type=member");
            Assert.Equal(200, (int)request.SelectToken("status.code"));
            string code = guessed;
            for (int i = 0; i < 50 && code == guessed; i++)
            {
                await Task.Delay(100);
                code = await Code(member.Email, "Reset your password");
            }
            JObject submit = await Api.Get(Submit(code));

            Assert.Equal(200, (int)submit.SelectToken("status.code"));
            // SignIn gives null on a failed sign-in, so the new password must work and the old one
            // must fail.
            Assert.NotNull(await Api.SignIn(member.Username, newPassword));
            Assert.Null(await Api.SignIn(member.Username, Password));
        }

        [Fact]
        public async Task MemberSaveClearsTheUserCache()
        {
            string admin = await Api.Admin();
            Member member = await NewMember();
            string token = await Api.SignIn(member.Username, Password);
            Assert.Equal("Mia", (string)(await Api.Get("api/verifytoken", token)).SelectToken("result.firstName"));

            member.FirstName = "Maya";
            // The admin saves the same member with only the first name changed.
            Assert.Equal(200, (int)(await Api.Post("api/member", member, admin)).SelectToken("status.code"));

            // The token signed in before the save now shows the new name, so the save has dropped
            // any cached copy of the user.
            Assert.Equal("Maya", (string)(await Api.Get("api/verifytoken", token)).SelectToken("result.firstName"));
        }

        [Fact]
        public async Task AUsernameIsFreeOnlyOnceItsUserIsDeleted()
        {
            Member member = await NewMember();
            string admin = await Api.Admin();
            // The back-office user takes the member's username in upper case with a different
            // address, so only the username can clash.
            User user = new User { Username = member.Username.ToUpper(), Email = "u" + member.Email, Password = Password };

            Assert.Equal(409, (int)(await Api.Post("api/user", user, admin)).SelectToken("status.code"));
            // DeleteAsync returns the raw HTTP response, so its StatusCode is checked here rather
            // than a status.code in a JSON body.
            Assert.Equal(200, (int)(await Api.Client(admin).DeleteAsync("api/member/" + member.Id)).StatusCode);
            // Once the member is deleted, the same user saves, so the name is checked across
            // members and back-office users alike.
            Assert.Equal(200, (int)(await Api.Post("api/user", user, admin)).SelectToken("status.code"));
        }
    }
}
