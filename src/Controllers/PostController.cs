/*
 * Exposes community Post records through the generic entity controller, passing 0 and the entity
 * service for both service arguments.
 */
using Garmerio.API.Models.Community;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class PostController : EntityController<DataEntity, Post>
    {
        public PostController(IControllerServiceCollection services) : base(0, services.EntityService, services.EntityService, services)
        {
        }
    }
}
