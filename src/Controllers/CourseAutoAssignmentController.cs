/*
 * Exposes CourseAutoAssignment entities through the generic EntityController, which supplies every
 * action and receives the entity service in both service slots.
 */
using Garmerio.API.Models.Content;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class CourseAutoAssignmentController : EntityController<DataEntity, CourseAutoAssignment>
    {
        public CourseAutoAssignmentController(IControllerServiceCollection services) : base(0, services.EntityService, services.EntityService, services)
        {
        }
    }
}
