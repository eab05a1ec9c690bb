/*
 * Exposes ArticleAssignment entities over the API; every action comes from the generic
 * EntityController, which receives the entity service in both service slots.
 */
using Garmerio.API.Models.Content;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class ArticleAssignmentController : EntityController<DataEntity, ArticleAssignment>
    {
        public ArticleAssignmentController(IControllerServiceCollection services) : base(0, services.EntityService, services.EntityService, services)
        {
        }
    }
}
