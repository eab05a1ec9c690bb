/*
 * Article endpoints come entirely from the generic base, which writes through the content service
 * and reads published articles through the published content service.
 */
using Microsoft.AspNetCore.Mvc;
using API = Garmerio.API.Models;
using CMS = Garmerio.Core.Models;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class ArticleController : EntityController<CMS.Content, API.Models.Content.Article>
    {

        public ArticleController(Services.IControllerServiceCollection services) : base(0, services.ContentService, services.PublishedContentService, services) { }

    }
}
