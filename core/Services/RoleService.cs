using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Halide;

namespace Garmerio.Core.Services
{
	public class RoleService : DataService<Role>, IRoleService
	{
		public RoleService(ICacheService cache) : base(cache, false) { }

		public Task<IEnumerable<T>> GetRolesForToken<T>(Guid token) where T : Role
		{
			throw new NotImplementedException();
		}
	}
}
