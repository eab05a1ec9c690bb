/*
 * Exposes MemberRole records through the generic entity controller, passing 0 and the role service
 * for both service arguments.
 */
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Garmerio.API.Models.User.Role;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class MemberRoleController : EntityController<Role, MemberRole>
    {
        public MemberRoleController(IControllerServiceCollection services) : base(0, services.RoleService, services.RoleService, services)
        {
        }
    }
}
