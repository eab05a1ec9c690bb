/*
 * Exposes plain data entities through the generic base, writing through the entity service and
 * reading through the published entity service.
 */
using API = Garmerio.API.Models.Forum;
using SVC = Garmerio.Core.Services;
using CMS = Garmerio.Core.Models;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{   [ApiController]
    public class DataController : EntityController<CMS.DataEntity, CMS.DataEntity>
    {
        public DataController(Services.IControllerServiceCollection services) : base(0, services.EntityService, services.PublishedEntityService, services) { }
    }
}
