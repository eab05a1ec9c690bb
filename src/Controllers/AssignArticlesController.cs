/*
 * Handles a post that assigns articles. It checks authorization and the caller's user type, passes
 * the posted entity to the assignment service, then clears the content cache and returns an empty
 * success response.
 */
using Garmerio.API.Models;
using Garmerio.API.Models.Response;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.API.Models.User;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class AssignArticlesController : EntityController<DataEntity, AssignArticles>
    {
        public AssignArticlesController(IControllerServiceCollection services) : base(0, services.EntityService, services.EntityService, services)
        {
        }

        [HttpPost]
        [Authorize()]
        public async override Task<APIResponse> Post(DataPost post)
        {
            var accessAllowed = await Authorized("Post");
            // The exact type comparison rejects subclasses of User as well as other user types,
            // even when Authorized returned true.
            if (!accessAllowed || CurrentUser.GetType() != typeof(Models.User.User))
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            try
            {
                var service = services.AssignmentService;
                var entity = await GetEntityFromPost(post);
                await service.ProcessArticleAssignments(entity, CurrentUser);
                // Reached only after processing succeeds; a throw skips the cache clear and
                // becomes an error response below.
                services.ContentCacheService.ClearCacheItems();
                return await services.ResponseService.CreateResponse();
            }
            catch (System.Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }
    }
}
