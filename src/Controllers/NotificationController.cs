/*
 * Exposes Notification records through the generic entity controller, passing 0 and the entity
 * service for both service arguments.
 */
using Garmerio.API.Models.Notifications;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class NotificationController : EntityController<DataEntity, Notification>
    {
        public NotificationController(IControllerServiceCollection services) : base(0, services.EntityService, services.EntityService, services)
        {
        }
    }
}
