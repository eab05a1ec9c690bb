/*
 * Serves course endpoints for members on top of the generic content base: purchase, reading and
 * setting a bookmark, fetching or starting course progress, and marking lesson units complete.
 * Course and lesson progress records are kept through the course status service. TrackProgress
 * chains several services: it saves the lesson progress, recomputes the percentage from the course
 * outline, and on completion asks the quiz service for a final score. Several actions clear the
 * content cache whenever a course progress record is created or a course is completed.
 */
using System;
using System.Threading.Tasks;
using Garmerio.API.Models;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Response;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.API.Services;
using Garmerio.API.Models.User;
using CMS = Garmerio.Core.Models;
using SVC = Garmerio.Core.Services;
using System.Linq;
using Halide;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class CourseController : EntityController<CMS.Content, Course>
    {
        public CourseController(Services.IControllerServiceCollection services) : base(0, services.ContentService, services.PublishedContentService, services) { }

        [HttpPost("{id}/purchase")]
        [Authorize]
        public async Task<APIResponse> Purchase([FromQuery] Guid id, [FromForm] Purchase purchaseInfo)
        {
            if (!await Authorized("Purchase")) return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());

            CMS.User currentUser = this.CurrentUser;

            // This published lookup runs outside the try block, so an exception here is not
            // converted into an error response by this action.
            var course = await this.publishedService.GetById<Course>(id);

            // A purchase needs both a published course with this id and a Member caller, and any
            // other case returns a bad request.
            if (course != null && currentUser != null && currentUser is Member)
            {
                try
                {
                    // The response body is the Member object returned by the purchase service.
                    return await services.ResponseService.CreateResponse<Member>(HttpContext, await services.PurchaseService.PurchaseCourse((Member)currentUser, course, purchaseInfo));                    
                }
                catch (Exception ex) 
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
                }
            }
            else return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
        }

        [HttpGet("{id}/bookmark")]
        [Authorize]
        public async Task<APIResponse> Bookmark(Guid id)
        {
            if (!await Authorized("Bookmark")) return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());

            CMS.User currentUser = this.CurrentUser;

            // A caller that is not a Member gets an empty success response rather than an error.
            if (currentUser is Member member)
            {
                try
                {
                    var courseProgress = await services.CourseStatusService.GetCourseProgress(member.Id.Value, id);
                    // A bookmark exists only when there is a progress record with a current
                    // content id, and without one a bad request is returned.
                    if (courseProgress != null && courseProgress.CurrentContentId.HasValue)
                    {
                        // The bookmarked item is loaded from the published service as
                        // EditableContent.
                        return await services.ResponseService.CreateResponse<EditableContent>(HttpContext, await this.publishedService.GetById<EditableContent>((Guid)courseProgress.CurrentContentId));
                    }
                    else
                    {
                        return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
                    }
                }
                catch (Exception ex)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
                }
            }
            else return await services.ResponseService.CreateResponse();
        }

        [HttpGet("{id}/bookmark/{contentid}")]
        [Authorize]
        public async Task<APIResponse> Bookmark(Guid id, Guid contentid)
        {
            if (!await Authorized("Bookmark")) return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());

            CMS.User currentUser = this.CurrentUser;

            if (currentUser is Member member)
            {
                try
                {
                    var courseProgress = await services.CourseStatusService.GetCourseProgress(member.Id.Value, id);
                    // Setting a bookmark needs an existing course progress record and never
                    // creates one, unlike Progress.
                    if (courseProgress != null)
                    {
                        courseProgress.CurrentContentId = contentid;
                        await services.CourseStatusService.SaveCourseProgress(courseProgress);

                        return await services.ResponseService.CreateResponse();
                    }
                    else
                    {
                        return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());
                    }
                }
                catch (Exception ex)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
                }
            }
            else return await services.ResponseService.CreateResponse();
        }

        [HttpGet("{id}/progress")]
        [Authorize]
        public async Task<APIResponse> Progress(Guid id)
        {
            if (!await Authorized("Progress")) return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());

            CMS.User currentUser = this.CurrentUser;

            if (currentUser is Member member)
            {
                var progress = await services.CourseStatusService.GetCourseProgress(member.Id.Value, id);
                // The first call for a member and course creates the progress record, and later
                // calls return the stored one unchanged.
                if (progress == null)
                {
                    progress = new CourseProgress()
                    {
                        MemberId = member.Id.Value,
                        CourseId = id,
                        DateStarted = DateTime.UtcNow,
                        CertificateCode = Encoders.ShrinkGuid(Guid.NewGuid())                        
                    };

                    // The cache is cleared before the new record is saved.
                    services.ContentCacheService.ClearCacheItems();
                    
                    await services.CourseStatusService.SaveCourseProgress(progress);
                }
                return await services.ResponseService.CreateResponse<CourseProgress>(HttpContext, progress);
            }
            else return await services.ResponseService.CreateResponse();
        }

        [HttpGet("{id}/trackprogress/{lessonid}/{unitid}")]
        [Authorize]
        public async Task<APIResponse> TrackProgress(Guid id, Guid lessonid, Guid unitid)
        {
            if (!await Authorized("TrackProgress")) return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());

            CMS.User currentUser = this.CurrentUser;

            // Non-members get a bad request here, whereas the other member-only actions return an
            // empty success.
            if (currentUser is Member member)
            {
                var progress = await services.CourseStatusService.GetLessonProgress(member.Id.Value, lessonid);
                // The update proceeds only when the unit is not yet recorded for this lesson, and
                // a repeated unit falls through to AlreadyExists.
                if (progress == null || !progress.CompletedUnits.Any(u => u == unitid))
                {
                    var courseProgress = await services.CourseStatusService.GetCourseProgress(member.Id.Value, id);
                    // A missing course progress record is created in memory here and saved only
                    // after the percentage is computed below.
                    if (courseProgress == null)
                    {
                        courseProgress = new CourseProgress()
                        {
                            MemberId = member.Id.Value,
                            CourseId = id,
                            DateStarted = DateTime.UtcNow,
                            CertificateCode = Encoders.ShrinkGuid(Guid.NewGuid())
                        };

                        services.ContentCacheService.ClearCacheItems();
                    }

                    if (progress == null)
                    {
                        progress = new LessonProgress()
                        {
                            MemberId = member.Id.Value,
                            CourseId = id,
                            LessonId = lessonid
                        };
                    }

                    if (!progress.CompletedUnits.Contains(unitid))
                    {
                        // CompletedUnits is replaced by a new array with the unit appended, and
                        // the lesson progress is saved with the course id before the percentage is
                        // computed.
                        progress.CompletedUnits = progress.CompletedUnits.Append(unitid).ToArray();
                        await services.CourseStatusService.SaveLessonProgress(progress, id);

                        if (courseProgress != null)
                        {
                            var course = await services.CourseStatusService.GetCourseOutline(id, member.Id.Value, services.PublishedContentService);
                            // The percentage is recomputed from the member's course outline rather
                            // than incremented.
                            courseProgress.PercentComplete = (float)await services.CourseStatusService.GetPercentComplete(course, course.Id.Value, member, false);

                            // Any value of 1 or more counts as complete. Because this runs for
                            // every newly recorded unit, a later unit on an already complete
                            // course stamps DateCompleted and FinalScore again.
                            if (courseProgress.PercentComplete >= 1) 
                            {
                                services.ContentCacheService.ClearCacheItems();

                                // Course is completed so calculate the final score...
                                courseProgress.DateCompleted = DateTime.UtcNow;
                                // The final score is computed by the quiz service over all the
                                // lessons enumerated from the outline.
                                courseProgress.FinalScore = await services.QuizService.GetFinalScore(await services.CourseStatusService.EnumerateLessons(course), member);
                            }

                            // The save covers both an existing record and one created above in
                            // this call.
                            await services.CourseStatusService.SaveCourseProgress(courseProgress);
                        }
                    }
                }
                else
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new AlreadyExistsException());
                }
                return await services.ResponseService.CreateResponse();
            }
            else return await services.ResponseService.CreateErrorResponse(HttpContext, new BadRequestException());

        }
    }
}
