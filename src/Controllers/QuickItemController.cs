/*
 * Builds a full content item from one quick form post. Only an authorized caller whose exact type
 * is User may post. The posted QuickItem becomes either a Course holding a single Lesson or an
 * Article. Both carry the same three units: a section, the intro text and the attached file. The
 * new content is saved, the content cache is cleared and the created item is returned.
 */
using Garmerio.API.Models;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Response;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.API.Models.User;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Halide;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class QuickItemController : EntityController<DataEntity, QuickItem>
    {
        public QuickItemController(IControllerServiceCollection services) : base(0, services.EntityService, services.EntityService, services)
        {
        }

        [HttpPost]
        [Authorize]
        public override async Task<APIResponse> Post(DataPost post)
        {
            bool authorized = await Authorized("Post");
            // The type comparison is exact, so Members and any subclass of User are refused.
            if (!authorized || CurrentUser.GetType() != typeof(Models.User.User))
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try
            {
                QuickItem item = await GetEntityFromPost(post);
                if (item != null)
                {
                    Content quickItem = null;
                    // ItemType decides what is built; any type other than Course or Article leaves
                    // quickItem null and produces a bad request below.
                    if (item.ItemType == typeof(Course))
                    {
                        // Course fields are copied straight from the form, and its one lesson
                        // repeats the item's name and excerpt.
                        quickItem = new Course()
                        {
                            Name = item.Name,
                            Excerpt = item.Excerpt,
                            Description = item.Description,
                            Category = item.Category,
                            Instructor = item.Instructor,
                            Thumbnail = item.Thumbnail,
                            CardThumbnail = item.CardThumbnail,
                            Children = new EntityList<CourseContent>
                            {
                                new Lesson
                                {
                                    Name = item.Name,
                                    Excerpt = item.Excerpt,
                                    Units = new PropertyList<UnitBase>
                                    {
                                        new SectionUnit { SortOrder = 0 },
                                        new RichTextUnit { SortOrder = 1, Markup = item.IntroText, Expanded = true },
                                        new FileAttachmentUnit { SortOrder = 2, Name = item.Name, File = item.File, Expanded = true }
                                    }
                                }
                            }
                        };
                    }
                    else if (item.ItemType == typeof(Article))
                    {
                        quickItem = new Article()
                        {
                            Name = item.Name,
                            Excerpt = item.Excerpt,
                            Category = item.Category,
                            Thumbnail = item.Thumbnail,
                            DatePublished = DateTime.UtcNow,
                            Units = new PropertyList<UnitBase>
                            {
                                new SectionUnit { SortOrder = 0 },
                                new RichTextUnit { SortOrder = 1, Markup = item.IntroText, Expanded = true },
                                new FileAttachmentUnit { SortOrder = 2, Name = item.Name, File = item.File, Expanded = true }
                            }
                        };
                    }

                    if (quickItem != null)
                    {
                        // Saved with 99 and the current user's id. The cache is cleared only after
                        // the save returns, and any exception from either call is caught below as
                        // an error response.
                        await services.ContentService.Save(quickItem, 99, CurrentUser.Id);
                        services.ContentCacheService.ClearCacheItems();
                        return await services.ResponseService.CreateResponse(HttpContext, quickItem);
                    }
                    else
                    {
                        return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
                    }
                }
                else
                {
                    // A post that yields no item returns an empty response instead of an error.
                    return await services.ResponseService.CreateResponse();
                }
            }
            catch (Exception e)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, e);
            }
        }
    }
}
