/*
 * Serves user entities through the generic entity controller and adds endpoints for the signed-in
 * user and for creating the first super admin. Both super-admin endpoints start with the same
 * lookup for any user flagged SuperAdmin. One endpoint reports the answer, and the other refuses
 * to create a second super admin. Creating a user first clears the caller's cached token-to-user
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Response;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Microsoft.AspNetCore.Mvc;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.API.Models.User;
using Halide;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using User = Garmerio.API.Models.User.User;



namespace Garmerio.API.Controllers
{
    [ApiController]
    public class UserController : EntityController<Core.Models.User, User>
    {
        public UserController(IControllerServiceCollection services) : base(0,
            services.UserService, services.UserService, services)
        { }

        /// <summary>
        /// Filters all users on SuperAdmin equal to true and treats any first result as proof that
        /// one exists. Query exceptions reach the caller, which turns them into error responses.
        /// </summary>
        private async Task<bool> SuperUserExists()
        {
            // Users don't actually have access to this collection, because
            // it is the initial load. So, we are getting around the permissions
            // check by just sending in a collection.
            var users =
                await services.UserService.GetAll<User>(new List<QueryParameter>() {
                    new() {
                        Field = "SuperAdmin",
                        Value = true
                    },
                });
            return users.Content.FirstOrDefault() != null;
        }

        [HttpGet("hassuperuser")]
        public async Task<APIResponse> HasSuperUser()
        {
            try {
                // An existing super admin gives an empty success response, and none gives a
                // not-found error, so callers can tell the two cases apart.
                if (await SuperUserExists()) {
                    return await services.ResponseService.CreateResponse();
                }
                return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }
            catch (Exception ex) {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

        [Authorize]
        [HttpGet("me")]
        public async Task<APIResponse> Me() {
            // When no role values apply, Authorized succeeds only for a super admin or when the
            // bearer token resolves to a user. Either way Token is set, so Token.Value below has a
            // value.
            var authorized = await Authorized();
            if (!authorized) {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            // Calls VerifyToken again instead of reading CurrentUser, so the reply comes from a
            // fresh lookup rather than the day-long cached user.
            return await services.ResponseService.CreateResponse(HttpContext,
                await services.UserService.VerifyToken<Core.Models.User>(Token.Value));
        }

        [HttpPost]
        [Authorize]
        public override async Task<APIResponse> Post([FromForm] DataPost post) {
            // Drops only the caller's own token and user cache entries, so the next CurrentUser
            // read reloads them through VerifyToken.
            ClearUserCache(false);
            return await base.Post(post);
        }

        /// <summary>
        /// Has no Authorize attribute and never calls Authorized; the only check is that no super
        /// admin exists yet.
        /// </summary>
        [HttpPost("superuser")]
        public async Task<APIResponse> PostSuperUser([FromForm] DataPost post) {

            try {
                if (await SuperUserExists()) {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new AlreadyExistsException());
                }
            }
            catch (Exception ex) {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
            ClearUserCache(false);
            try {
                // A null entity from the post skips processing and falls through to an empty
                // success response.
                User user = await GetEntityFromPost(post);
                if (user != null) {
                    return await ProcessPost(post, user, true);
                }
            }
            catch (Exception ex) {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
            return await services.ResponseService.CreateResponse();
        }
    }
}
