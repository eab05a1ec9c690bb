using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.Core.Data;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Halide;

namespace Garmerio.Core.Services
{
    /// <summary>
    /// Users of every persisted User subtype, their sign-in and access tokens. Passwords are stored only as hashes
    /// (see Passwords) and every read returns users with Password null. Usernames and e-mails compare case-insensitively.
    /// </summary>
    public class UserService : DataService<User>, IUserService
    {
        public UserService(ICacheService cache) : base(cache, false) { }

        /// <summary>The user of an unexpired token as its concrete type, roles loaded two levels deep; null otherwise.</summary>
        public async Task<T> VerifyToken<T>(Guid token, bool extend = true) where T : User
        {
            AccessToken found = await Tokens.Find(token, extend);
            return found == null ? null : await GetById<User>(found.UserId, null, 2) as T;
        }

        /// <summary>
        /// Signs in by username or e-mail. A trusted sign-in (single sign-on) needs no password. On failure the result
        /// has neither user nor token.
        /// </summary>
        public async Task<AuthResult<T>> Authenticate<T>(string username, string password, bool trusted = false) where T : User
        {
            foreach (Account account in (await Find(username)).Where(a => !a.Deleted).OrderByDescending(a => a.ByUsername))
            {
                if ((trusted || Passwords.Verify(password, account.Password)) && await GetById<User>(account.Id, null, 2) is T user)
                {
                    return new AuthResult<T> { User = user, AccessToken = await Tokens.Create(account.Id) };
                }
            }
            return new AuthResult<T>();
        }

        /// <summary>Signs in again with an unexpired access token: the same token, extended, and its user.</summary>
        public async Task<AuthResult<T>> AuthenticateWithToken<T>(Guid token) where T : User
        {
            AccessToken found = await Tokens.Find(token, true);
            T user = found == null ? null : await GetById<User>(found.UserId, null, 2) as T;
            return user == null ? new AuthResult<T>() : new AuthResult<T> { User = user, AccessToken = found };
        }

        /// <summary>Whether a live user of the given type (or a subtype) has this e-mail.</summary>
        public async Task<bool> EmailInUse(string email, Type userType)
        {
            return (await Find(email)).Any(a => !a.Deleted && a.ByEmail && IsA(a.EntityClass, userType));
        }

        /// <summary>Whether any user, deleted ones included, has this username.</summary>
        public async Task<bool> UsernameInUse(string username)
        {
            return (await Find(username)).Any(a => a.ByUsername);
        }

        public async Task<T> GetByEmail<T>(string email) where T : User
        {
            foreach (Account account in (await Find(email)).Where(a => !a.Deleted && a.ByEmail && IsA(a.EntityClass, typeof(T))))
            {
                if (await GetById<User>(account.Id) is T user)
                {
                    return user;
                }
            }
            return null;
        }

        /// <summary>
        /// Saves with passwords hashed, for the entity and the users saved with it (to the given depth): a new password is
        /// hashed, an empty one keeps the stored hash. The caller's objects keep the passwords they were given.
        /// A username that another live user has throws UniqueFieldConflictException.
        /// </summary>
        public override async Task Save<T>(T entity, int depth = 1, Guid? modifiedBy = null, Guid? parentId = null, string parentProperty = null,
            RelationshipType parentRelationship = RelationshipType.OneToMany)
        {
            List<(User User, string Given)> saved = new List<(User, string)>();
            Collect(entity, depth, saved, new HashSet<object>(ReferenceEqualityComparer.Instance));
            foreach ((User user, string given) in saved)
            {
                if ((await Find(user.Username)).Any(a => a.ByUsername && !a.Deleted && a.Id != user.Id))
                {
                    throw new Models.Exceptions.UniqueFieldConflictException("Username");
                }
                // An empty password is saved as null: EntityWriter.Save then keeps the stored hash.
                user.Password = string.IsNullOrEmpty(given) ? null : Passwords.IsHash(given) ? given : Passwords.Hash(given);
            }
            try
            {
                await base.Save(entity, depth, modifiedBy, parentId, parentProperty, parentRelationship);
            }
            finally
            {
                foreach ((User user, string given) in saved)
                {
                    user.Password = given;
                }
            }
        }

        private class Account
        {
            public Guid Id;
            public string EntityClass;
            public bool Deleted;
            public string Password;
            public bool ByUsername;
            public bool ByEmail;
        }

        /// <summary>The current version of every user (deleted ones included) whose username or e-mail is the given text.</summary>
        private static async Task<List<Account>> Find(string login)
        {
            if (string.IsNullOrWhiteSpace(login))
            {
                return new List<Account>();
            }
            return await Sql.Query($@"SELECT u.[Id], t.[EntityClass], s.[Deleted], u.[Password],
                    lower(u.[Username]) = lower(@login), lower(u.[Email]) = lower(@login)
                FROM {Database.Source(typeof(User))} u
                INNER JOIN {Sql.Table(typeof(Status))} s ON s.[EntityId] = u.[Id] AND s.[LatestVersion] = u.[Version]
                LEFT JOIN {Sql.Table(typeof(EntityType))} t ON t.[EntityTypeId] = s.[EntityTypeId]
                WHERE lower(u.[Username]) = lower(@login) OR lower(u.[Email]) = lower(@login)",
                r => new Account
                {
                    Id = Sql.Value<Guid>(r, 0),
                    EntityClass = Sql.Value<string>(r, 1),
                    Deleted = Sql.Value<bool>(r, 2),
                    Password = Sql.Value<string>(r, 3),
                    ByUsername = Sql.Value<bool>(r, 4),
                    ByEmail = Sql.Value<bool>(r, 5)
                },
                ("@login", login.Trim()));
        }

        /// <summary>Whether a stored concrete class name is the given type or one of its subtypes.</summary>
        private static bool IsA(string entityClass, Type type)
        {
            return entityClass == type.Name || Database.DataTypes.Any(t => t.Name == entityClass && type.IsAssignableFrom(t));
        }

        /// <summary>The users among an entity and its related entities to the given depth, with their passwords.</summary>
        private static void Collect(DataEntity entity, int depth, List<(User, string)> users, HashSet<object> seen)
        {
            if (entity == null || !seen.Add(entity))
            {
                return;
            }
            if (entity is User user)
            {
                users.Add((user, user.Password));
            }
            foreach (DataEntity child in depth > 0 ? Related(entity) : Enumerable.Empty<DataEntity>())
            {
                Collect(child, depth - 1, users, seen);
            }
        }

        /// <summary>The entities in an entity's relationship containers.</summary>
        private static IEnumerable<DataEntity> Related(DataEntity entity)
        {
            return Database.Relationships(entity.GetType()).SelectMany(property => EntityReader.Children(entity, property));
        }
    }
}
