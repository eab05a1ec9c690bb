/*
 * Overrides the generic POST for assign-items entities, while the other endpoints come from the
 * base over the entity service. After authorization, only a caller whose user object is exactly
 * Models.User.User may proceed. The entity built from the post is then handed to the assignment
 * service together with that user.
 */
using System;
using System.Threading.Tasks;
using Garmerio.API.Models;
using Garmerio.API.Models.Response;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.API.Services;
using CMS = Garmerio.Core.Models;
using SVC = Garmerio.Core.Services;

using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class AssignItemsController : EntityController<CMS.DataEntity, AssignItems>
    {
        public AssignItemsController(Services.IControllerServiceCollection services) : base(0, services.EntityService, services.EntityService, services) { }

        [HttpPost]
        [Authorize]
        public async override Task<APIResponse> Post(DataPost post)
        {
            // The check compares exact runtime types, so a caller of any other user class,
            // including a subclass, is denied.
            if (!await Authorized("Post") || CurrentUser.GetType() != typeof(Models.User.User)) return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());

            try
            {
                // A post that yields no entity returns an empty success response without
                // processing anything.
                if (await GetEntityFromPost(post) != null)
                {
                    var processed = await services.AssignmentService.ProcessAssignments(await GetEntityFromPost(post), CurrentUser);
                    // The content cache is cleared whether or not processing succeeded, and only
                    // then does the outcome choose between success and a bad request.
                    services.ContentCacheService.ClearCacheItems();
                    if (processed)
                    {
                        return await services.ResponseService.CreateResponse();
                    }
                    else return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
                }
                else return await services.ResponseService.CreateResponse();
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }
    }
}
