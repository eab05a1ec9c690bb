/*
 * Content-interaction endpoints come from the generic base over the entity service, mapped under
 * the explicit route api/[controller].
 */
using API = Garmerio.API.Models.Content;
using SVC = Garmerio.Core.Services;
using CMS = Garmerio.Core.Models;

using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ContentInteractionController : EntityController<CMS.DataEntity, API.Models.Content.ContentInteraction>
    {
        public ContentInteractionController(Services.IControllerServiceCollection services) : base(0, services.EntityService, services.EntityService, services) { }

    }
}
