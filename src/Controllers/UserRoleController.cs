/*
 * Serves role entities as UserRole through the generic entity controller, giving it the role
 * service for both of its service arguments.
 */
using Garmerio.API.Models.User;
using Garmerio.API.Models.User.Role;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class UserRoleController : EntityController<Role, UserRole>
    {
        public UserRoleController(IControllerServiceCollection services) : base(0,
            services.RoleService, services.RoleService, services)
        { }
    }
}
