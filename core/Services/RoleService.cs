using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Halide;

namespace Garmerio.Core.Services
{
    public class RoleService : DataService<Role>, IRoleService
    {
        public RoleService(ICacheService cache) : base(cache, false) { }

        /// <summary>The roles (as their concrete types) of the user of an unexpired token; empty otherwise.</summary>
        public async Task<IEnumerable<T>> GetRolesForToken<T>(Guid token) where T : Role
        {
            AccessToken found = await Tokens.Find(token, false);
            User user = found == null ? null : await GetById<User>(found.UserId);
            return user?.Roles?.OfType<T>().ToList() ?? new List<T>();
        }
    }
}
