/*
 * Assignment endpoints are inherited unchanged from the generic base, which both reads and writes
 * them through the entity service.
 */
using API = Garmerio.API.Models.Content;
using SVC = Garmerio.Core.Services;
using CMS = Garmerio.Core.Models;

using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class AssignmentController : EntityController<CMS.DataEntity, API.Models.Content.Assignment>
    {
        public AssignmentController(Services.IControllerServiceCollection services) : base(0, services.EntityService, services.EntityService, services) { }
    }
}
