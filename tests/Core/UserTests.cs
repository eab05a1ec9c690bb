using Garmerio.Core.Data;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Halide;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Garmerio.Tests.Core
{
    public class SampleLearner : User
    {
        public string FirstName { get; set; }
        public EntityItem<SampleLearner> ReportsTo { get; set; } = new EntityItem<SampleLearner>();
    }

    public class SampleTeam : Role
    {
    }

    public class UserTests
    {
        private readonly UserService users = new UserService(new CacheService());
        private readonly RoleService roles = new RoleService(new CacheService());

        public UserTests()
        {
            TestStore.Init();
        }

        /// <summary>A saved learner with password "right-1", holding a saved team role.</summary>
        private async Task<SampleLearner> SaveLearner()
        {
            SampleTeam team = new SampleTeam { Name = "Team " + Guid.NewGuid().ToString("N") };
            await roles.Save(team);
            string name = "learner" + Guid.NewGuid().ToString("N");
            SampleLearner learner = new SampleLearner { Username = name, Email = name + "@example.com", Password = "right-1", FirstName = "Ann" };
            learner.Roles.Add(team);
            await users.Save(learner);
            return learner;
        }

        private static string StoredPassword(Guid id)
        {
            using (SqliteConnection connection = Database.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT [Password] FROM [SampleLearner] WHERE [Id] = @id ORDER BY [LastUpdated] DESC LIMIT 1";
                command.Parameter("@id", id);
                return (string)command.ExecuteScalar();
            }
        }

        [Fact]
        public async Task SignInNeedsTheRightPasswordUnlessTrusted()
        {
            SampleLearner learner = await SaveLearner();

            AuthResult<User> byName = await users.Authenticate<User>(learner.Username.ToUpper(), "right-1");
            AuthResult<SampleLearner> byEmail = await users.Authenticate<SampleLearner>(learner.Email, "right-1", false);
            AuthResult<User> wrong = await users.Authenticate<User>(learner.Username, "wrong-1");
            AuthResult<User> noPassword = await users.Authenticate<User>(learner.Username, null);
            AuthResult<SampleLearner> trusted = await users.Authenticate<SampleLearner>(learner.Username, null, true);

            Assert.Equal(learner.Id, byName.User.Id);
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
            SampleLearner learner = await SaveLearner();
            Assert.StartsWith("pbkdf2-sha256$", StoredPassword(learner.Id.Value));
            Assert.Equal("right-1", learner.Password);

            SampleLearner loaded = await users.GetById<SampleLearner>(learner.Id.Value);
            Assert.Null(loaded.Password);
            loaded.FirstName = "Bea";
            await users.Save(loaded);
            await users.Save(new SampleLearner { Username = "report" + Guid.NewGuid().ToString("N"), ReportsTo = { Entity = loaded } });
            Assert.NotNull((await users.Authenticate<User>(learner.Username, "right-1")).AccessToken);
        }

        [Fact]
        public async Task UnknownOrExpiredTokensAreRefused()
        {
            SampleLearner learner = await SaveLearner();
            Guid token = (await users.Authenticate<User>(learner.Username, "right-1")).AccessToken.Token;
            using (SqliteConnection connection = Database.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE [AccessToken] SET [Expiration] = @past WHERE [Token] = @token";
                command.Parameter("@past", DateTime.UtcNow.AddMinutes(-1));
                command.Parameter("@token", token);
                command.ExecuteNonQuery();
            }

            Assert.Null(await users.VerifyToken<User>(Guid.NewGuid()));
            Assert.Null(await users.VerifyToken<User>(token));
            Assert.Null((await users.AuthenticateWithToken<User>(token)).AccessToken);
            Assert.Empty(await roles.GetRolesForToken<Role>(token));
        }

        [Fact]
        public async Task TheTokensUserComesBackAsItsConcreteTypeWithRoles()
        {
            SampleLearner learner = await SaveLearner();
            Guid token = (await users.Authenticate<User>(learner.Username, "right-1")).AccessToken.Token;

            User user = await users.VerifyToken<User>(token);

            SampleLearner verified = Assert.IsType<SampleLearner>(user);
            Assert.Equal("Ann", verified.FirstName);
            Assert.Null(verified.Password);
            Assert.Equal(learner.Roles[0].Name, Assert.IsType<SampleTeam>(Assert.Single(verified.Roles)).Name);
        }

        [Fact]
        public async Task GetRolesForTokenGivesTheUsersRoles()
        {
            SampleLearner learner = await SaveLearner();
            Guid token = (await users.Authenticate<User>(learner.Username, "right-1")).AccessToken.Token;

            Role role = Assert.Single(await roles.GetRolesForToken<Role>(token));

            Assert.IsType<SampleTeam>(role);
            Assert.Equal(learner.Roles[0].Name, role.Name);
        }

        [Fact]
        public async Task EmailAndUsernameLookupsIgnoreCase()
        {
            SampleLearner learner = await SaveLearner();

            Assert.True(await users.UsernameInUse(learner.Username.ToUpper()));
            Assert.False(await users.UsernameInUse("nobody" + Guid.NewGuid().ToString("N")));
            Assert.True(await users.EmailInUse(learner.Email.ToUpper(), typeof(SampleLearner)));
            Assert.False(await users.EmailInUse(learner.Email, typeof(SampleGuest)));
            Assert.Equal(learner.Id, (await users.GetByEmail<SampleLearner>(learner.Email.ToUpper())).Id);
            Assert.Null(await users.GetByEmail<SampleGuest>(learner.Email));
        }
    }

    public class SampleGuest : User
    {
    }
}
