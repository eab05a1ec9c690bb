/*
 * Exposes Lesson records through the generic entity controller, passing 0, the content service and
 * the published content service to its base.
 */
using Garmerio.API.Services;
using Garmerio.API.Models.Content;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class LessonController : EntityController<Content, Lesson>
    {
        public LessonController(IControllerServiceCollection services) : base(0, services.ContentService, services.PublishedContentService, services)
        {
        }
    }
}
