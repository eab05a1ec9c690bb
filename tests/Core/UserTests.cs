/*
 * Checks the user and role services against the prepared store: sign-in by password or without
 * one, password hashing and its survival across saves, and refusal of unknown or expired tokens.
 * It also checks token lookups that return the concrete user type with its roles, and
 * case-insensitive username and email lookups. SaveLearner gives each test a uniquely named member
 * that holds a new role. StoredPassword and the expiry test work on the tables directly through
 * Database.Open to see or change what the services don't expose.
 */
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Data;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Halide;
using Microsoft.Data.Sqlite;
using Xunit;
using BackOfficeUser = Garmerio.API.Models.User.User;
using Member = Garmerio.API.Models.User.Member;

namespace Garmerio.Tests.Core
{
    public class UserTests
    {
        private readonly UserService users = new UserService(new CacheService());
        private readonly RoleService roles = new RoleService(new CacheService());

        public UserTests()
        {
            TestStore.Init();
        }

        /// <summary>A saved learner with password "right-1", holding a saved team role.</summary>
        private async Task<Member> SaveLearner()
        {
            // Role names and usernames take a fresh Guid, so every test works with names that no
            // other row uses.
            MemberRole team = new MemberRole { Name = "Team " + Guid.NewGuid().ToString("N") };
            await roles.Save(team);
            string name = "learner" + Guid.NewGuid().ToString("N");
            // The password is set in plain text. The save stores it hashed but leaves this
            // object's Password as given, and the hashing test checks both.
            Member learner = new Member { Username = name, Email = name + "@example.com", Password = "right-1", FirstName = "Ann" };
            learner.Roles.Add(team);
            await users.Save(learner);
            return learner;
        }

        private static string StoredPassword(Guid id)
        {
            using (SqliteConnection connection = Database.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Several Member rows may share an Id, so the most recent one by LastUpdated is
                // the one read.
                command.CommandText = "SELECT [Password] FROM [Member] WHERE [Id] = @id ORDER BY [LastUpdated] DESC LIMIT 1";
                command.Parameter("@id", id);
                return (string)command.ExecuteScalar();
            }
        }

        [Fact]
        public async Task SignInNeedsTheRightPasswordUnlessTrusted()
        {
            Member learner = await SaveLearner();

            // Sign-in matches the username regardless of case and also accepts the email. A wrong
            // or null password yields no token, while passing true as the third argument signs in
            // with no password at all.
            AuthResult<User> byName = await users.Authenticate<User>(learner.Username.ToUpper(), "right-1");
            AuthResult<Member> byEmail = await users.Authenticate<Member>(learner.Email, "right-1", false);
            AuthResult<User> wrong = await users.Authenticate<User>(learner.Username, "wrong-1");
            AuthResult<User> noPassword = await users.Authenticate<User>(learner.Username, null);
            AuthResult<Member> trusted = await users.Authenticate<Member>(learner.Username, null, true);

            Assert.Equal(learner.Id, byName.User.Id);
            // A successful sign-in issues a token whose Expiration lies after now.
            Assert.True(byName.AccessToken.Expiration > DateTime.UtcNow);
            Assert.Equal(learner.Id, byEmail.User.Id);
            Assert.Null(wrong.AccessToken);
            Assert.Null(noPassword.AccessToken);
            Assert.Equal(learner.Id, trusted.User.Id);
            Assert.NotNull(trusted.AccessToken);
        }

        [Fact]
        public async Task PasswordsAreStoredHashedAndKeptBySavesWithoutOne()
        {
            Member learner = await SaveLearner();
            // The stored value carries the pbkdf2-sha256$ prefix rather than the plain text.
            Assert.StartsWith("pbkdf2-sha256$", StoredPassword(learner.Id.Value));
            Assert.Equal("right-1", learner.Password);

            Member loaded = await users.GetById<Member>(learner.Id.Value);
            // A loaded member comes back without its password.
            Assert.Null(loaded.Password);
            loaded.FirstName = "Bea";
            // Saving the loaded member with a null Password keeps the stored hash, which is why
            // signing in with the old password still yields a token.
            await users.Save(loaded);
            Assert.NotNull((await users.Authenticate<User>(learner.Username, "right-1")).AccessToken);
        }

        [Fact]
        public async Task UnknownOrExpiredTokensAreRefused()
        {
            Member learner = await SaveLearner();
            Guid token = (await users.Authenticate<User>(learner.Username, "right-1")).AccessToken.Token;
            using (SqliteConnection connection = Database.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Expires the token by writing a past Expiration straight into its AccessToken
                // row.
                command.CommandText = "UPDATE [AccessToken] SET [Expiration] = @past WHERE [Token] = @token";
                command.Parameter("@past", DateTime.UtcNow.AddMinutes(-1));
                command.Parameter("@token", token);
                command.ExecuteNonQuery();
            }

            // An unknown Guid and the expired token are both refused. Each lookup gives no user,
            // no token and no roles.
            Assert.Null(await users.VerifyToken<User>(Guid.NewGuid()));
            Assert.Null(await users.VerifyToken<User>(token));
            Assert.Null((await users.AuthenticateWithToken<User>(token)).AccessToken);
            Assert.Empty(await roles.GetRolesForToken<Role>(token));
        }

        [Fact]
        public async Task TheTokensUserComesBackAsItsConcreteTypeWithRoles()
        {
            Member learner = await SaveLearner();
            Guid token = (await users.Authenticate<User>(learner.Username, "right-1")).AccessToken.Token;

            // Although the service is asked for the base User type, it returns a Member with its
            // fields filled, its password left null and its one role typed as MemberRole.
            User user = await users.VerifyToken<User>(token);

            Member verified = Assert.IsType<Member>(user);
            Assert.Equal("Ann", verified.FirstName);
            Assert.Null(verified.Password);
            Assert.Equal(learner.Roles[0].Name, Assert.IsType<MemberRole>(Assert.Single(verified.Roles)).Name);
        }

        [Fact]
        public async Task GetRolesForTokenGivesTheUsersRoles()
        {
            Member learner = await SaveLearner();
            Guid token = (await users.Authenticate<User>(learner.Username, "right-1")).AccessToken.Token;

            // The token yields exactly the learner's single role, returned as its concrete
            // MemberRole type.
            Role role = Assert.Single(await roles.GetRolesForToken<Role>(token));

            Assert.IsType<MemberRole>(role);
            Assert.Equal(learner.Roles[0].Name, role.Name);
        }

        [Fact]
        public async Task EmailAndUsernameLookupsIgnoreCase()
        {
            Member learner = await SaveLearner();

            // Username and email lookups ignore case.
            Assert.True(await users.UsernameInUse(learner.Username.ToUpper()));
            Assert.False(await users.UsernameInUse("nobody" + Guid.NewGuid().ToString("N")));
            Assert.True(await users.EmailInUse(learner.Email.ToUpper(), typeof(Member)));
            // The type argument limits email lookups. A member's email is not in use for
            // back-office users, and GetByEmail for that type returns null.
            Assert.False(await users.EmailInUse(learner.Email, typeof(BackOfficeUser)));
            Assert.Equal(learner.Id, (await users.GetByEmail<Member>(learner.Email.ToUpper())).Id);
            Assert.Null(await users.GetByEmail<BackOfficeUser>(learner.Email));
        }
    }
}
