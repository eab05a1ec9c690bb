/*
 * Serves Topic entities, stored as Content, through the generic entity controller, which receives
 * both the content service and the published content service.
 */
using Garmerio.API.Models.Community;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class TopicController : EntityController<Content, Topic>
    {
        public TopicController(IControllerServiceCollection services) : base(0,
            services.ContentService, services.PublishedContentService, services)
        { }
    }
}
