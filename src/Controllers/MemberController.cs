/*
 * Manages Member users through the generic entity controller, using the user service for both base
 * services, and adds a second signup step and a lookup by email. SignupStep2 accepts only a
 * six-digit code. It builds the member from the posted form and rejects a username already in use.
 * It then compares the code with the one cached under the member's email and deletes the cached
 * code on a match. Finally it saves the member and signs them in with the posted credentials.
 */
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Garmerio.API.Models.User;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Garmerio.API.Models.Response;
using Garmerio.Core.Models.Exceptions;
using Halide;
using System;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.API.Models;
using Microsoft.AspNetCore.Http;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class MemberController : EntityController<Core.Models.User, Member>
    {
        public MemberController(IControllerServiceCollection services) : base(0, services.UserService, services.UserService, services)
        {
        }

        [HttpPost]
        [Authorize]
        public override async Task<APIResponse> Post([FromForm] DataPost post)
        {
            // Clears the user cache before the base class saves the posted member.
            ClearUserCache(false);
            return await base.Post(post);
        }

        [HttpPost("signup-step-2")]
        public async Task<APIResponse> SignupStep2([FromForm] DataPost post, string code)
        {
            // Example: "012345" passes, while "12345", "12a456" or a missing code all fall through
            // to "No code provided".
            if (code?.Length == 6 && code.IsPureNumeric())
            {
                try
                {
                    Member item = (await GetEntityFromPost(post));

                    if (item != null && await services.UserService.UsernameInUse(item.Username))
                    {
                        return await services.ResponseService.CreateErrorResponse(HttpContext, new AlreadyExistsException(), "That username is already in use");
                    }

                    if (item != null)
                    {
                        string emailCacheKey = "signup/" + item.Email;
                        // When no cache entry exists for this email, the request is reported as an
                        // expired code.
                        if (services.CacheService.Exists(emailCacheKey))
                        {
                            string cacheValue = services.CacheService.Value<string>(emailCacheKey);
                            if (cacheValue == code)
                            {
                                // Deleting the entry on a match means each code can be used only
                                // once.
                                services.CacheService.Delete(emailCacheKey);
                            }
                            else
                            {
                                // The wrong attempt is recorded under the same cache key before
                                // the error is returned.
                                CountWrongCode(emailCacheKey);
                                return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException(), "Code is invalid");
                            }
                        }
                        else
                        {
                            return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException(), "Code has expired");
                        }

                        await ProcessPost(post, item);
                        // Signs in with the posted email and password, so the response carries the
                        // new member's authentication result.
                        return await services.ResponseService.CreateResponse(await services.UserService.Authenticate<UserBase>(item.Email, item.Password, false));
                    }
                }
                catch (Exception e)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, e);
                }
            }
            else
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException(), "No code provided");
            }

            // Reached only when the post yields no member, and returns an empty response.
            return await services.ResponseService.CreateResponse();
        }

        [HttpGet("getbyemail")]
        [Authorize]
        public async Task<APIResponse> GetByEmail(string email)
        {
            // Authorization is checked again inside the action, and a failure returns an
            // access-denied response instead of a bare status code.
            if (!await Authorized())
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }
            try
            {
                return await services.ResponseService.CreateResponse(HttpContext, await services.UserService.GetByEmail<Member>(email));
            }
            catch (Exception e)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, e);
            }
        }

    }
}
