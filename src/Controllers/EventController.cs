/*
 * Exposes Event records through the generic entity controller, passing 0, the entity service and
 * the published entity service to its base.
 */
using Garmerio.API.Services;
using Garmerio.API.Models.Content;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class EventController : EntityController<DataEntity, Event>
    {
        public EventController(IControllerServiceCollection services) : base(0, services.EntityService, services.PublishedEntityService, services)
        {
        }
    }
}
