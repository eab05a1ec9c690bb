/*
 * Serves raw content through the generic base, backed by the content and published content
 * services, and adds a lookup by URL route.
 */
using System.Threading.Tasks;
using Garmerio.API.Models.Response;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class ContentController : EntityController<Content, Content>
    {

        public ContentController(Services.IControllerServiceCollection services) : base(0, services.ContentService, services.PublishedContentService, services) { }

        [HttpGet("getbyroute")]
        public async Task<APIResponse> GetByRoute(string route)
        {
            try
            {
                // The route is first resolved to an id, and a non-Guid result gives not found. A
                // resolved id is answered by reusing the base Get(id).
                if (await this.service.GetIdByUrl(route) is System.Guid id) return await Get(id);
                else return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
            }
            catch (System.Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

    }
}
