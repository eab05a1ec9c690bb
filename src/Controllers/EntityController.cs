/*
 * Serves one entity type T, stored under the base type S, through these endpoints: list, single
 * item, child outline, delete, and a form-upload endpoint that either saves or sorts. Each read
 * follows the same path. It checks authorization and then looks in the content cache, keyed by
 * type or id, user, published flag and paging settings. On a miss it queries a data service and
 * caches the result. It then compares dates sent by the client so it can reply "content
 * unchanged", and finally adds per-member progress, interactions or post ancestry to the results.
 * Uploads are unpacked from packaged bytes, sometimes assembled from several parts. Embedded
 * base64 images are written to disk, type-specific side effects run, and the whole content cache
 * is cleared.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Garmerio.API.Models.Attributes;
using Garmerio.API.Models.Community;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Interfaces;
using Garmerio.API.Models.Response;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.API.Models.Settings;
using Garmerio.API.Models.User;
using Garmerio.API.Models.User.Role;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using Garmerio.Core.Models.Exceptions;
using Garmerio.Core.Services;
using Halide;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using IFormFile = Microsoft.AspNetCore.Http.IFormFile;

namespace Garmerio.API.Controllers
{
    /// <summary>
    /// S is the type the data services are typed to, and T is the concrete type returned through
    /// their generic GetAll&lt;T&gt; and GetById&lt;T&gt; calls. Because T must derive from S, a
    /// single service can hold several concrete entity types while each derived controller works
    /// with one of them.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class EntityController<S, T> : RootController where S : DataEntity, new() where T: S, new()
    {
        /// <summary>
        /// The unpublished data service. Saves, the post-counter updates, lineage lookups, settings
        /// reads and sorting always go through this field, whatever the request header says.
        /// </summary>
        protected readonly IDataService<S> service;
        /// <summary>
        /// The published data service. Reads use it through the Service property whenever the
        /// request does not set UnpublishedHeader.
        /// </summary>
        protected readonly IDataService<S> publishedService;

        /// <summary>
        /// The relationship depth used whenever a request passes levels as -1. This applies to
        /// reading by id, to saving, and to reloading the entity after a save.
        /// </summary>
        protected int DefaultLevels { get; set; }

        public EntityController(int defaultLevels,
                                IDataService<S> service,
                                IDataService<S> publishedService,
                                IControllerServiceCollection services) : base(services)
        {
            DefaultLevels = defaultLevels;
            this.service = service;
            this.publishedService = publishedService;
        }

        /// <summary>
        /// Chosen per request: requests that set UnpublishedHeader read drafts, and all others read
        /// published data. Code that must always reach drafts uses the service field directly
        /// instead.
        /// </summary>
        protected IDataService<S> Service
        {
            get
            {
                return UnpublishedHeader ? service : publishedService;
            }
        }

        /// <summary>
        /// Same header-based choice as Service, but for content services. ProcessPost passes it
        /// when it builds a course outline to recalculate completion times.
        /// </summary>
        protected IContentService ContentService
        {
            get
            {
                return UnpublishedHeader ? services.ContentService : services.PublishedContentService;
            }
        }

        /// <summary>
        /// Lists every T that matches the request's filters. Callers who are not authorized, and
        /// non-admins asking for a type marked AdminOnly, get an access-denied response before any
        /// query runs.
        /// </summary>
        [HttpGet]
        [Authorize]
        public virtual async Task<APIResponse> Get([FromQuery] Guid? courseid = null)
        {
            if (!await Authorized())
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }
            // The AdminOnly attribute is read from the concrete type T, so one controller type can
            // be admin-only while another sharing the same S is not.
            if (typeof(T).GetCustomAttribute<AdminOnly>() != null && !IsAdmin)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }
            try
            {
                string start = APIParameters.Start(HttpContext);
                string total = APIParameters.Total(HttpContext);
                string levels = APIParameters.Levels(HttpContext);
                string sort = APIParameters.Sort(HttpContext);
                string sortdir = APIParameters.SortDir(HttpContext);
                string skip = APIParameters.Skip(HttpContext);
                string take = APIParameters.Take(HttpContext);
                ListResult<T> entity = null;
                // Builds the extra cache key from the first value of seven filter query
                // parameters, joined with "|" in a fixed order. A missing parameter becomes an
                // empty string, so filter=a together with tag=b gives "a|||||b|". This key keeps
                // cached lists for different filters apart.
                string cacheKey = string.Join("|", new string[]
                {
                    Request.Query["filter"].Any() ? Request.Query["filter"].First() : string.Empty,
                    Request.Query["courses"].Any() ? Request.Query["courses"].First() : string.Empty,
                    Request.Query["exclude"].Any() ? Request.Query["exclude"].First() : string.Empty,
                    Request.Query["posts"].Any() ? Request.Query["posts"].First() : string.Empty,
                    Request.Query["category"].Any() ? Request.Query["category"].First() : string.Empty,
                    Request.Query["tag"].Any() ? Request.Query["tag"].First() : string.Empty,
                    Request.Query["memberid"].Any() ? Request.Query["memberid"].First() : string.Empty
                });
                // The cache entry is per user (CurrentUser?.Id) and per published or draft view
                // (!UnpublishedHeader). The paging and sort strings are also part of the key, so
                // each page and each sort order is cached separately.
                object cache = await services.ContentCacheService.GetCacheItem(typeof(T).Name,
                                                                               null,
                                                                               CurrentUser?.Id,
                                                                               !UnpublishedHeader,
                                                                               start,
                                                                               total,
                                                                               levels,
                                                                               sort,
                                                                               sortdir,
                                                                               skip,
                                                                               take,
                                                                               cacheKey);
                if (cache != null)
                {
                    entity = (ListResult<T>)cache;
                }
                else
                {
                    List<QueryParameter> criteria = services.ResponseService.GetListCriteria(typeof(T), HttpContext, CurrentUser);
                    ListSettings listSettings = APIParameters.GetListSettings(HttpContext);
                    // The final flag is true only when T is Post. The same flag is passed in the
                    // single-item and outline reads whenever posts are being fetched.
                    ListResult<T> results = await Service.GetAll<T>(criteria, listSettings, typeof(T) == typeof(Post));
                    // A null result is not cached and leaves entity null.
                    if (results != null)
                    {
                        entity = results;
                        await services.ContentCacheService.SetCacheItem(typeof(T).Name,
                                                                        entity,
                                                                        null,
                                                                        CurrentUser?.Id,
                                                                        !UnpublishedHeader,
                                                                        start,
                                                                        total,
                                                                        levels,
                                                                        sort,
                                                                        sortdir,
                                                                        skip,
                                                                        take,
                                                                        cacheKey);
                    }
                }
                string publishDates = APIParameters.PublishDates(HttpContext);
                string publishCount = APIParameters.PublishCount(HttpContext);
                // If the client sends the total it already holds and that total matches the
                // current TotalResults, the client is told nothing changed. For example,
                // publishCount=12 with 12 results gives ContentUnchangedException.
                if (publishCount != null && int.TryParse(publishCount, out int count) && count == entity.TotalResults)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new ContentUnchangedException());
                }
                // An empty publishDates value means the client holds no items. If the query also
                // returns none, the response is "unchanged".
                if (publishDates != null && publishDates.Length == 0 && !entity.Content.Any())
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new ContentUnchangedException());
                }
                else if (Strings.HasValue(publishDates))
                {
                    // The comma-separated dates are compared position by position against the
                    // results sorted oldest LastUpdated first, and only when the counts match.
                    // With dates "d1,d2", d1 is checked against the oldest item and d2 against the
                    // next. If any sent date is earlier than its item's LastUpdated, the full list
                    // is returned; otherwise the response is "unchanged".
                    string[] dates = publishDates.Split(',');
                    if (dates.Length == entity.Content.Count())
                    {
                        IOrderedEnumerable<DataEntity> content = entity.Content.OrderBy(c => c.LastUpdated);
                        bool hasChanges = false;
                        for (int i = 0; i < content.Count(); i++)
                        {
                            DataEntity item = content.ElementAt(i);
                            DateTime date = DateTime.Parse(dates[i]);
                            if (date < item.LastUpdated)
                            {
                                hasChanges = true;
                                break;
                            }
                        }
                        if (!hasChanges)
                        {
                            return await services.ResponseService.CreateErrorResponse(HttpContext, new ContentUnchangedException());
                        }
                    }
                }
                // The response is created here, and the branches below then set fields on the
                // items. The Course and Collection branches work on entity.Content, while the
                // other branches iterate response.Result cast to EntityList<T>.
                APIResponse response = await services.ResponseService.CreateResponse(HttpContext,
                                                                                      entity.Content,
                                                                                      entity.TotalResults);
                // Only members get course progress, looked up per course by the member's id and
                // the course id.
                if (typeof(T) == typeof(Course) && CurrentUser != null && CurrentUser is Member)
                {
                    IEnumerable<T> courses = entity.Content;
                    foreach (Course course in courses.Select(c => (Course)(object)c))
                    {
                        course.CourseProgress = await services.CourseStatusService.GetCourseProgress(CurrentUser.Id.Value,
                                                                                                    course.Id.Value);
                    }
                } else if (typeof(T) == typeof(Collection) && CurrentUser != null && CurrentUser is Member)
                {
                    // For collections, only the items that are courses get progress. Other item
                    // types are left as they are.
                    IEnumerable<T> collections = entity.Content;
                    foreach (Collection collection in collections.Select(c => (Collection)(object)c))
                    {
                        foreach (Course c in collection.Items.Where(i => i is Course).Select(i => (Course)i))
                        {
                            c.CourseProgress = await services.CourseStatusService.GetCourseProgress(CurrentUser.Id.Value,
                                                                                                    c.Id.Value);
                        }
                    }
                }
                else if (typeof(T) == typeof(Post))
                {
                    // Ancestors map onto the post this way: the first is Parent, the last is
                    // RootContent, and the one before the last is TopContent. For ancestors [A, B,
                    // C] that gives Parent A, TopContent B, RootContent C. With a single ancestor,
                    // all three point at it. Posts with no ancestors keep their stored values.
                    foreach (T content in (EntityList<T>)response.Result)
                    {
                        if (content is Post post)
                        {
                            EntityList<DataEntity> ancestors = await Service.GetAncestors(post.Id.Value);
                            if (ancestors.Any())
                            {
                                post.Parent = (IDiscussable)ancestors.First();
                                post.RootContent = (IDiscussable)ancestors.Last();
                                if (ancestors.Count > 1)
                                {
                                    post.TopContent = (IDiscussable)ancestors.ElementAt(ancestors.Count - 2);
                                }
                                else
                                {
                                    post.TopContent = (IDiscussable)ancestors.First();
                                }
                            }
                        }
                    }
                }
                else if (typeof(T) == typeof(Lesson) && CurrentUser != null && CurrentUser is Member)
                {
                    // Members get each lesson's progress and its unit count. The count comes from
                    // GetNumUnits with the flag set to true.
                    foreach (T content in (EntityList<T>)response.Result)
                    {
                        if (content is Lesson lesson)
                        {
                            lesson.Progress = await services.CourseStatusService.GetLessonProgress(CurrentUser.Id.Value,
                                                                                                   lesson.Id.Value);
                            lesson.NumUnits = await services.CourseStatusService.GetNumUnits(lesson, true);
                        }
                    }
                }
                else if (typeof(T).IsSubclassOf(typeof(Assignment)))
                {
                    // This branch matches only strict subclasses of Assignment, because
                    // IsSubclassOf is false when T is Assignment itself. A course assignment gets
                    // the assigned member's course progress. Otherwise, an article assignment gets
                    // that member's signature for the article.
                    foreach (T content in (EntityList<T>)response.Result)
                    {
                        if (content is Assignment assignment)
                        {
                            if (assignment.CourseId.HasValue)
                            {
                                assignment.Progress = await services.CourseStatusService.GetCourseProgress(assignment.MemberId,
                                                                                                           assignment.CourseId.Value);
                            }
                            else if (assignment.ArticleId.HasValue)
                            {
                                assignment.Signature = await services.SignatureService.GetSignature(assignment.ArticleId.Value,
                                                                                                    assignment.MemberId);
                            }
                        }
                    }
                }
                // This runs for every type that implements IInteractive, independent of the
                // branches above, and attaches the current user's interaction record to each item.
                if (typeof(T).GetInterfaces().Contains(typeof(IInteractive)))
                {
                    foreach (T content in (EntityList<T>)response.Result)
                    {
                        if (content is IInteractive interactive)
                        {
                            interactive.Interaction = await services.CommunityService.GetContentInteraction(CurrentUser.Id.Value,
                                                                                                            content.Id.Value);
                        }
                    }
                }

                return response;
            }
            catch (Exception e)
            {
                // Any exception raised after the authorization checks is turned into an error
                // response by the response service.
                return await services.ResponseService.CreateErrorResponse(HttpContext, e);
            }
        }

        /// <summary>
        /// Returns one T by id. The course context can come from the path ({courseid}/{id}) or from
        /// the query. levels -1 means DefaultLevels.
        /// </summary>
        [HttpGet("{id}")]
        [HttpGet("{courseid}/{id}")]
        [Authorize]
        public virtual async Task<APIResponse> Get(Guid id, [FromQuery] Guid? courseid = null, [FromQuery] int levels = -1)
        {
            if (!await Authorized())
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }
            if (typeof(T).GetCustomAttribute<AdminOnly>() != null && !IsAdmin)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }
            try
            {
                // The cache key is "TypeName.id", and the raw levels string is part of the key. A
                // request with the default -1 is therefore cached apart from one that passes the
                // default depth explicitly.
                object cache = await services.ContentCacheService.GetCacheItem(typeof(T).Name + "." + id.ToString(),
                                                                               null,
                                                                               CurrentUser?.Id,
                                                                               !UnpublishedHeader,
                                                                               levels: levels.ToString());
                T entity;
                if (cache != null)
                {
                    entity = (T)cache;
                }
                else
                {
                    // RelationshipType.None and the null arguments are passed unchanged. Only the
                    // depth and the Post flag vary with the request.
                    entity = await Service.GetById<T>(id,
                                                      null,
                                                      levels == -1 ? DefaultLevels : levels,
                                                      RelationshipType.None,
                                                      null,
                                                      null,
                                                      typeof(T) == typeof(Post));
                    if (entity != null)
                    {
                        await services.ContentCacheService.SetCacheItem(typeof(T).Name + "." + id.ToString(),
                                                                        entity,
                                                                        null,
                                                                        CurrentUser?.Id,
                                                                        !UnpublishedHeader,
                                                                        levels: levels.ToString());
                    }
                }
                if (entity == null)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
                }
                // Collects the caller's member roles from two places: those nested inside any
                // UserRole the caller holds, and member roles held directly. Union removes
                // duplicate entries.
                IEnumerable<MemberRole> memberRoles = CurrentUser.Roles.Where(r => r is UserRole).SelectMany(r => ((UserRole)r).MemberRoles)
                                                                       .Union(CurrentUser.Roles.Where(r => r is MemberRole).Select(r => (MemberRole)r));
                if (entity is IRoleBased roleEntity)
                {
                    // For role-restricted entities, access is refused as NotFound (the item is
                    // hidden rather than forbidden) when the entity lists roles, the caller has
                    // member roles or is a Member, and no role ids match. A caller with no member
                    // roles who is not a Member passes this check. An entity with an empty
                    // MemberRoles list is open to everyone.
                    if (roleEntity.MemberRoles.Any() && (memberRoles.Any() || CurrentUser is Member) &&
                        !roleEntity.MemberRoles.Any(r => memberRoles.Any(mr => mr.Id == r.Id)))
                    {
                        return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
                    }
                }
                string publishDates = APIParameters.PublishDates(HttpContext);
                if (publishDates != null)
                {
                    // Here publishDates is a single date. If the client's copy is at least as new
                    // as LastUpdated, the client is told nothing changed.
                    DateTime date = DateTime.Parse(publishDates);
                    if (date >= entity.LastUpdated)
                    {
                        return await services.ResponseService.CreateErrorResponse(HttpContext, new ContentUnchangedException());
                    }
                }
                // Course content is given its place in a course outline: the root course, the
                // previous and next items, and member progress.
                if (entity is CourseContent courseContent)
                {
                    Course course = null;
                    if (!courseid.HasValue && !(entity is Course))
                    {
                        // When no course id is given, the first entry of the entity's lineage is
                        // used as the course. A Course is skipped here because its own id is used
                        // further down.
                        courseid = (await service.GetContentLineage(entity.Id.Value))?.First().Id;
                    }
                    if (courseid.HasValue)
                    {
                        course = await services.CourseStatusService.GetCourseOutline(courseid.Value,
                                                                                     CurrentUser.Id.Value,
                                                                                     services.PublishedContentService);
                    }
                    else if (entity is Course)
                    {
                        course = await services.CourseStatusService.GetCourseOutline(entity.Id.Value,
                                                                                     CurrentUser.Id.Value,
                                                                                     services.PublishedContentService);
                    }
                    if (course != null)
                    {
                        // The outline is cloned before its children are cleared, because the
                        // original outline with its children is still needed for the
                        // previous-item, next-item and unit-count calls below. The cleared clone
                        // gives RootContent the course details without the whole tree.
                        Course courseRoot = Objects.Clone(course);
                        courseRoot.Children.Clear();
                        courseContent.RootContent.Entity = courseRoot;
                        courseContent.PrevContent.Entity = await services.CourseStatusService.GetPrevContent(course, id);
                        // When the previous item is the course itself (this is the first item in
                        // the course), there is no previous content to link to, so it is cleared.
                        if (courseContent.PrevContent.Entity != null && courseContent.PrevContent.Entity is Course)
                        {
                            courseContent.PrevContent.Entity = null;
                        }
                        courseContent.NextContent.Entity = await services.CourseStatusService.GetNextContent(course, id);
                        if (courseContent.NextContent.Entity != null)
                        {
                            // Tells the client whether the caller may open the next item yet,
                            // judged against the full outline.
                            courseContent.NextContentAccessible = await services.CourseStatusService.IsContentAccessible(course,
                                                                                                                         courseContent.NextContent.Entity.Id.Value,
                                                                                                                         CurrentUser);
                        }
                        if (CurrentUser != null)
                        {
                            if (CurrentUser is Member member)
                            {
                                if (entity is Course resultCourse)
                                {
                                    // Unit totals come from the outline. The completed count is
                                    // capped at the total, so 12 completed out of 10 units is
                                    // reported as 10.
                                    resultCourse.TotalUnits = await services.CourseStatusService.GetNumUnits(course);
                                    resultCourse.CompletedUnits = await services.CourseStatusService.GetNumUnitsCompleted(course.Id.Value,
                                                                                                                          course,
                                                                                                                          member);
                                    resultCourse.TotalQuizzes = await services.CourseStatusService.GetNumQuizzes(course);
                                    if (resultCourse.CompletedUnits > resultCourse.TotalUnits)
                                    {
                                        resultCourse.CompletedUnits = resultCourse.TotalUnits;
                                    }
                                }
                                if (entity is Lesson lesson)
                                {
                                    lesson.Progress = await services.CourseStatusService.GetLessonProgress(member.Id.Value,
                                                                                                           lesson.Id.Value);
                                    // The member's quizzes for this lesson are attached to every
                                    // QuizUnit. If there are none, the units keep whatever Quizzes
                                    // value they already had.
                                    IEnumerable<Quiz> quizzes = await services.QuizService.GetQuizzes(member.Id.Value,
                                                                                                      lesson.Id.Value);
                                    List<Quiz> quizList = quizzes.ToList();
                                    if (quizList != null && quizList.Count > 0)
                                    {
                                        foreach (QuizUnit unit in lesson.Units.Where(u => u is QuizUnit).Select(u => (QuizUnit)u))
                                        {
                                            unit.Quizzes = quizList;
                                        }
                                    }
                                    // NumUnits here is the plain count of the lesson's loaded
                                    // units, unlike the list endpoint, which asks the course
                                    // status service.
                                    lesson.NumUnits = lesson.Units.Count();
                                }
                                // course.Id is used rather than courseid because, for a Course
                                // entity read without a course id, only the outline holds the id.
                                courseContent.CourseProgress = await services.CourseStatusService.GetCourseProgress(member.Id.Value,
                                                                                                                    course.Id.Value);
                            }
                        }
                    }
                }
                else if (entity is CourseCompletionContent courseCompleteContent)
                {
                    // Completion content only needs the course details. It uses the same lineage
                    // fallback and the same cleared-clone approach as course content.
                    if (!courseid.HasValue)
                    {
                        courseid = (await service.GetContentLineage(entity.Id.Value))?.First().Id;
                    }
                    if (courseid.HasValue)
                    {
                        Course course = await services.CourseStatusService.GetCourseOutline(courseid.Value,
                                                                                            CurrentUser.Id.Value,
                                                                                            services.PublishedContentService);
                        if (course != null)
                        {
                            Course courseRoot = Objects.Clone(course);
                            courseRoot.Children.Clear();
                            courseCompleteContent.Course = courseRoot;
                        }
                    }
                }
                // Unlike the list endpoint, the single-item read attaches interactions only for
                // members.
                if (entity is IInteractive interactive && CurrentUser != null && CurrentUser is Member member1)
                {
                    interactive.Interaction = await services.CommunityService.GetContentInteraction(member1.Id.Value,
                                                                                                    entity.Id.Value);
                }
                if (entity is Post post)
                {
                    // A member may see a deleted post only if they wrote it. Everyone else gets
                    // NotFound, so the post appears not to exist.
                    if (CurrentUser is Member && post.Deleted)
                    {
                        if (post.Member.Entity.Id != CurrentUser.Id)
                        {
                            return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
                        }
                    }
                    // Ancestors are mapped onto the post in the same way as in the list endpoint.
                    EntityList<DataEntity> ancestors = await Service.GetAncestors(post.Id.Value);
                    if (ancestors.Count > 0)
                    {
                        post.Parent = (IDiscussable)ancestors.First();
                        post.RootContent = (IDiscussable)ancestors.Last();
                        if (ancestors.Count > 1)
                        {
                            post.TopContent = (IDiscussable)ancestors.ElementAt(ancestors.Count - 2);
                        }
                        else
                        {
                            post.TopContent = (IDiscussable)ancestors.First();
                        }
                    }
                } else if (entity is Assignment assignment)
                {
                    // The same progress-or-signature choice as in the list endpoint, made for the
                    // assigned member rather than the caller.
                    if (assignment.CourseId.HasValue)
                    {
                        assignment.Progress = await services.CourseStatusService.GetCourseProgress(assignment.MemberId,
                                                                                                   assignment.CourseId.Value);
                    }
                    else if (assignment.ArticleId.HasValue)
                    {
                        assignment.Signature = await services.SignatureService.GetSignature(assignment.ArticleId.Value,
                                                                                            assignment.MemberId);
                    }
                } else if (entity is ExternalCourse externalCourse)
                {
                    // Detects the package format from the files in the uploaded file's media
                    // directory. If imsmanifest.xml is present, the type is AiccScorm. Otherwise,
                    // if tincan.xml is present, it is TinCan. If neither is present, the stored
                    // Type is kept.
                    if (externalCourse.File.Entity != null)
                    {
                        string dir = await services.MediaService.GetDirectory(externalCourse.File.Entity.Id.Value);
                        if (System.IO.File.Exists(dir + @"/imsmanifest.xml"))
                        {
                            externalCourse.Type = ExternalCourseType.AiccScorm;
                        }
                        else if (System.IO.File.Exists(dir + @"/tincan.xml"))
                        {
                            externalCourse.Type = ExternalCourseType.TinCan;
                        }
                    }
                }
                return await services.ResponseService.CreateResponse(HttpContext, entity);
            }
            catch (Exception e)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, e);
            }
        }

        /// <summary>
        /// Lists the children held in one property of an entity (Children by default) as an
        /// outline. For members in a course context, it also works out which children are
        /// accessible and how far along each one is.
        /// </summary>
        [HttpGet("{id}/outline")]
        [HttpGet("{courseid}/{id}/outline")]
        [Authorize]
        public virtual async Task<APIResponse> GetChildren(Guid id, [FromQuery] Guid? courseid = null, [FromQuery] string property = null, [FromQuery] int levels = 0)
        {
            if (!await Authorized())
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }
            // The parent entity is cached under its bare id with levels "0". Unlike Get, the key
            // carries no type name.
            object cache = await services.ContentCacheService.GetCacheItem(id.ToString(),
                                                                           null,
                                                                           CurrentUser?.Id,
                                                                           !UnpublishedHeader,
                                                                           levels: "0");
            T entity;
            if (cache != null)
            {
                entity = (T)cache;
            }
            else
            {
                // Deleted or pending posts are part of the fetch only when T is discussable and
                // the Posts property is requested.
                entity = await Service.GetById<T>(id,
                                                  null,
                                                  0,
                                                  RelationshipType.None,
                                                  null,
                                                  null,
                                                  typeof(T).GetInterfaces().Any(i => i == typeof(IDiscussable)) && property == "Posts");
                if (entity != null)
                {
                    await services.ContentCacheService.SetCacheItem(id.ToString(),
                                                                    entity,
                                                                    null,
                                                                    CurrentUser?.Id,
                                                                    !UnpublishedHeader,
                                                                    levels: "0");
                }
            }
            if (entity != null)
            {
                string start = APIParameters.Start(HttpContext);
                string total = APIParameters.Total(HttpContext);
                string sort = APIParameters.Sort(HttpContext);
                string sortdir = APIParameters.SortDir(HttpContext);
                string skip = APIParameters.Skip(HttpContext);
                string take = APIParameters.Take(HttpContext);
                try
                {
                    ListResult<DataEntity> children = new ListResult<DataEntity>();
                    ListSettings listSettings = APIParameters.GetListSettings(HttpContext);
                    // Child lists are cached under the parent id plus "children" or
                    // "children:Property", together with the paging and sort values and levels.
                    object cacheChildren = await services.ContentCacheService.GetCacheItem(id.ToString(),
                                                                                           null,
                                                                                           CurrentUser?.Id,
                                                                                           !UnpublishedHeader,
                                                                                           start,
                                                                                           total,
                                                                                           levels.ToString(),
                                                                                           sort,
                                                                                           sortdir,
                                                                                           skip,
                                                                                           take,
                                                                                           "children" + (!string.IsNullOrEmpty(property) ? ":" + property : string.Empty));
                    if (cacheChildren != null)
                    {
                        children = (ListResult<DataEntity>)cacheChildren;
                    }
                    else
                    {
                        // When a member lists posts, the criteria admit a post only if it is
                        // neither deleted nor awaiting approval, or if the member wrote it. Other
                        // callers and other properties get no extra criteria, so postParams stays
                        // null.
                        List<QueryParameter> postParams = null;
                        if (typeof(T).GetInterfaces().Any(i => i == typeof(IDiscussable)) && property == "Posts" && CurrentUser is Member)
                        {
                            postParams = new List<QueryParameter>()
                            {
                                new QueryParameter()
                                {
                                    OrGroup = new List<QueryParameter>()
                                    {
                                        new QueryParameter()
                                        {
                                            AndGroup = new List<QueryParameter>()
                                            {
                                                new QueryParameter()
                                                {
                                                    Field = "Deleted",
                                                    Operator = QueryOperator.Equal,
                                                    Value = false
                                                },
                                                new QueryParameter()
                                                {
                                                    Field = "AwaitingApproval",
                                                    Operator = QueryOperator.Equal,
                                                    Value = false
                                                },
                                            }
                                        },
                                        new QueryParameter()
                                        {
                                            RelatedObject = typeof(Member),
                                            RelatedOperator = RelatedOperator.IsNotNull,
                                            RelatedField = "Member",
                                            RelatedParameters = new List<QueryParameter>()
                                            {
                                                new QueryParameter()
                                                {
                                                    Field = "Id",
                                                    Operator = QueryOperator.Equal,
                                                    Value = CurrentUser.Id
                                                }
                                            }
                                        }
                                    }
                                }
                            };
                        }
                        // Fetches the children by parent id, version and property name. The
                        // element type passed is the generic argument of the entity property whose
                        // name matches case-insensitively. For example, property "posts" finds the
                        // Posts property, and its list's element type is passed.
                        children = await Service.GetAll<DataEntity>(postParams,
                                                                    listSettings,
                                                                    typeof(T).GetInterfaces().Any(i => i == typeof(IDiscussable)) && property == "Posts",
                                                                    id,
                                                                    entity.Version.Value,
                                                                    property ?? "Children",
                                                                    entity.GetType().GetProperties().FirstOrDefault(p => p.Name.ToLower() == (property ?? "children").ToLower()).PropertyType.GetGenericArguments()[0]);
                        EntityList<DataEntity> entityChildren = new EntityList<DataEntity>();
                        // Drops children whose type has a MetaData attribute with HideFromLists
                        // set. Children of type T are always kept.
                        entityChildren.AddRange(children.Content.Where(r => r.GetType() == typeof(T) || r.GetType().GetCustomAttribute<MetaData>() == null || !r.GetType().GetCustomAttribute<MetaData>().HideFromLists));
                        children.Content = entityChildren;
                        // Only reads of a named property are stored. A default Children read is
                        // fetched again on every cache miss.
                        if (!string.IsNullOrEmpty(property))
                        {
                            await services.ContentCacheService.SetCacheItem(id.ToString(),
                                                                            children,
                                                                            null,
                                                                            CurrentUser?.Id,
                                                                            !UnpublishedHeader,
                                                                            start,
                                                                            total,
                                                                            levels.ToString(),
                                                                            sort,
                                                                            sortdir,
                                                                            skip,
                                                                            take,
                                                                            "children:"+ property);
                        }
                    }
                    // Uses the same publish-date comparison as the list endpoint, applied to the
                    // children.
                    string publishDates = APIParameters.PublishDates(HttpContext);
                    if (publishDates != null && publishDates.Length == 0 && !children.Content.Any())
                    {
                        return await services.ResponseService.CreateErrorResponse(HttpContext, new ContentUnchangedException());
                    }
                    else if (Strings.HasValue(publishDates))
                    {
                        string[] dates = publishDates.Split(',');
                        if (dates.Length == children.Content.Count())
                        {
                            IOrderedEnumerable<DataEntity> content = children.Content.OrderBy(c => c.LastUpdated);
                            bool hasChanges = false;
                            for (int i = 0; i < content.Count(); i++)
                            {
                                DataEntity item = content.ElementAt(i);
                                DateTime date = DateTime.Parse(dates[i]);
                                if (date < item.LastUpdated)
                                {
                                    hasChanges = true;
                                    break;
                                }
                            }
                            if (!hasChanges)
                            {
                                return await services.ResponseService.CreateErrorResponse(HttpContext, new ContentUnchangedException());
                            }
                        }
                    }
                    // Gating, unit counts, progress and interactions are worked out only for
                    // members, and only when there are children to report on.
                    if (CurrentUser != null && CurrentUser is Member member && children.Content.Any())
                    {
                        PropertyInfo childProperty = entity.GetType().GetProperty(property ?? "Children");
                        // Gating needs a course id and a child property of type EntityList<>.
                        // Without these, only the progress and interaction loop below runs for
                        // members.
                        if (childProperty != null && childProperty.PropertyType.GetGenericTypeDefinition() == typeof(EntityList<>) && courseid.HasValue)
                        {
                            Course course = await services.CourseStatusService.GetCourseOutline(courseid.Value,
                                                                                                member.Id.Value,
                                                                                                services.PublishedContentService);
                            CourseContent previousChild = null;
                            CourseContent parent = await services.CourseStatusService.GetParent(course, children.Content.First().Id.Value);
                            // Course-content children are visited in SortOrder, so each one is
                            // judged against the sibling just before it.
                            foreach (CourseContent child in children.Content.Where(c => c.GetType().IsSubclassOf(typeof(CourseContent))).OrderBy(c => c.SortOrder))
                            {
                                // In an ungated course every child is accessible. In a gated
                                // course, a child opens when the previous sibling is finished
                                // (PercentComplete >= 1) if MustCompleteLessons is set, or merely
                                // started (> 0) if it is not. For example, a previous sibling at
                                // 0.5 blocks the next child only when MustCompleteLessons is set.
                                if (!course.Gated ||
                                    (previousChild != null &&
                                     ((course.MustCompleteLessons && previousChild.PercentComplete >= 1) ||
                                      (!course.MustCompleteLessons && previousChild.PercentComplete > 0))))
                                {
                                    child.Accessible = true;
                                }
                                else
                                {
                                    if (previousChild != null)
                                    {
                                        child.Accessible = false;
                                    }
                                    else
                                    {
                                        // The first child has no sibling before it, so the
                                        // previous item in the whole course outline is used. If
                                        // that item is the course itself, the child is the
                                        // course's first item and is open. If there is no previous
                                        // item, Accessible is left unchanged.
                                        CourseContent prevProgress = await services.CourseStatusService.GetPrevContent(course,
                                                                                                                       child.Id.Value);
                                        if (prevProgress != null)
                                        {
                                            if (prevProgress is Course)
                                            {
                                                child.Accessible = true;
                                            }
                                            else
                                            {
                                                double percentComplete = await services.CourseStatusService.GetPercentComplete(course,
                                                                                                                               prevProgress.Id.Value,
                                                                                                                               CurrentUser,
                                                                                                                               true);
                                                // The same thresholds as for siblings, applied to
                                                // the previous item's percentage from the course
                                                // status service.
                                                child.Accessible = course.MustCompleteLessons && percentComplete >= 1 ||
                                                                   !course.MustCompleteLessons && percentComplete > 0;
                                            }
                                        }
                                    }
                                }
                                // Counts come from the matching item in the outline rather than
                                // the child as read, with completed units capped at the total.
                                CourseContent contentItem = await services.CourseStatusService.FindContentItemInCourse(course,
                                                                                                                       child.Id.Value);
                                if (contentItem != null)
                                {
                                    child.TotalUnits = await services.CourseStatusService.GetNumUnits(contentItem);
                                    child.CompletedUnits = await services.CourseStatusService.GetNumUnitsCompleted(course.Id.Value,
                                                                                                                   contentItem,
                                                                                                                   member);
                                    if (child.CompletedUnits > child.TotalUnits)
                                    {
                                        child.CompletedUnits = child.TotalUnits;
                                    }
                                    if (child is Lesson lesson)
                                    {
                                        // A lesson's NumUnits uses the variant of GetNumUnits with
                                        // the flag set to true, which is separate from TotalUnits.
                                        lesson.NumUnits = await services.CourseStatusService.GetNumUnits(contentItem, true);
                                    }
                                }
                                previousChild = child;
                            }
                        }
                        // This loop covers every child, including those that are not course
                        // content and including requests with no course id.
                        foreach (DataEntity child in children.Content)
                        {
                            if (child is Lesson lesson)
                            {
                                lesson.Progress = await services.CourseStatusService.GetLessonProgress(member.Id.Value,
                                                                                                        lesson.Id.Value);
                            }
                            if (child is IInteractive interactive)
                            {
                                interactive.Interaction = await services.CommunityService.GetContentInteraction(member.Id.Value,
                                                                                                                child.Id.Value);
                            }
                        }
                    }
                    else
                    {
                        // Callers who are not members, or who have no children, see every
                        // course-content child as accessible.
                        foreach (CourseContent child in children.Content.Where(c => c.GetType().IsSubclassOf(typeof(CourseContent))).OrderBy(c => c.SortOrder))
                        {
                            child.Accessible = true;
                        }
                    }
                    return await services.ResponseService.CreateResponse(HttpContext, children.Content, children.TotalResults);
                }
                catch (Exception e)
                {
                    return await services.ResponseService.CreateErrorResponse(HttpContext, e);
                }
            }
            // Reached when the parent entity is not found. The cache read and GetById at the top
            // sit outside the try block, so their exceptions are not turned into error responses
            // here.
            return await services.ResponseService.CreateErrorResponse(HttpContext, new NotFoundException());
        }

        /// <summary>
        /// Deletes one entity by id, then adjusts the post counters and clears the whole content
        /// cache.
        /// </summary>
        [HttpDelete("{id}")]
        [HttpDelete("{courseid}/{id}")]
        [Authorize]
        public virtual async Task<APIResponse> Delete(Guid id, [FromQuery] Guid? courseid = null)
        {
            if (!await Authorized())
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }
            try
            {
                // Before a user is deleted, six hex characters from a new GUID are appended to the
                // username. For example, "user1" becomes "user1_" followed by six hex characters,
                // so the old username can be registered again.
                if (typeof(T) == typeof(Garmerio.Core.Models.User) || typeof(T).IsSubclassOf(typeof(Garmerio.Core.Models.User)))
                {
                    // A missing user raises KeyNotFoundException, which the catch block maps to
                    // NotFound.
                    Garmerio.Core.Models.User user = await services.UserService.GetById<Garmerio.Core.Models.User>(id) ?? throw new KeyNotFoundException();
                    user.Username += "_" + Guid.NewGuid().ToString("n").Substring(0, 6);
                    await services.UserService.Save<Garmerio.Core.Models.User>(user);
                }
                // The delete uses the header-selected service. The ancestor lookup for posts below
                // always uses the unpublished one.
                await Service.Delete(id, CurrentUser.Id);
                if (typeof(T) == typeof(Post))
                {
                    // Each discussable ancestor loses one from NumTotalPosts. Only the first
                    // discussable ancestor also loses one from NumDirectPosts. For ancestors
                    // [Thread, Forum], the Thread loses one direct and one total post, and the
                    // Forum loses one total post.
                    EntityList<DataEntity> ancestors = await service.GetAncestors(id);
                    if (ancestors.Count() > 0)
                    {
                        bool first = true;
                        foreach (DataEntity ancestor in ancestors.Where(a => a is IDiscussable))
                        {
                            if (first)
                            {
                                first = false;
                                await service.AddToField(ancestor.Id.Value, "NumDirectPosts", -1);
                            }
                            await service.AddToField(ancestor.Id.Value, "NumTotalPosts", -1);
                        }
                    }
                }
                // Every cache item is cleared, not just this entity's, because cached lists and
                // outlines elsewhere may include it.
                services.ContentCacheService.ClearCacheItems();
                return await services.ResponseService.CreateResponse();
            }
            catch (Exception e)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, e is KeyNotFoundException ? new NotFoundException() : e);
            }
        }

        /// <summary>
        /// Accepts one uploaded part. Earlier parts of a multi-part upload give a null entity and
        /// an empty success response. The final part is unpacked and processed.
        /// </summary>
        [HttpPost]
        [Authorize]
        public virtual async Task<APIResponse> Post([FromForm] DataPost post)
        {
            if (!await Authorized())
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }
            try
            {
                T entity = await GetEntityFromPost(post);
                if (entity != null)
                {
                    return await ProcessPost(post, entity);
                }
            }
            catch (Exception e)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, e);
            }
            return await services.ResponseService.CreateResponse();
        }

        /// <summary>
        /// Saves or sorts the unpacked entity and returns it as read back from the store.
        /// creatingSuper skips the SuperAdmin stripping so a super admin can be created on purpose.
        /// </summary>
        protected async Task<APIResponse> ProcessPost(DataPost post, T entity, bool creatingSuper = false)
        {
            switch (post.PostType)
            {
                case PostType.Save:
                    // This is recorded before ReplaceEmbeddedImages runs, because that method
                    // gives a new entity an Id when it stores images. Checking afterwards would
                    // treat a new entity with pasted images as already existing.
                    bool isNew = !entity.Id.HasValue;
                    try
                    {
                        // Slugs are stored lowercase.
                        if (entity is EditableContent content && Strings.HasValue(content.Slug))
                        {
                                content.Slug = content.Slug.ToLower();
                        }
                        await ReplaceEmbeddedImages(entity);
                        if (!creatingSuper)
                        {
                            // The SuperAdmin flag can be set only by a caller who is a
                            // Models.User.User with SuperAdmin set. Anonymous callers and all
                            // other callers have it cleared before saving.
                            if (entity is Models.User.User user)
                            {
                                if (CurrentUser != null)
                                {
                                    Models.User.User currentUser = CurrentUser as Models.User.User;
                                    if (currentUser == null || !(currentUser?.SuperAdmin ?? false))
                                    {
                                        user.SuperAdmin = false;
                                    }
                                }
                                else
                                {
                                    user.SuperAdmin = false;
                                }
                            }
                        }
                        // With moderation on, a new post is saved as awaiting approval. Existing
                        // posts keep their state.
                        if (entity is Post newPost && isNew)
                        {
                            CommunityModerationSettings moderationSettings = await services.EntityService.GetSetting<CommunityModerationSettings>();
                            if (moderationSettings.HideNewPosts)
                            {
                                newPost.AwaitingApproval = true;
                            }
                        }
                        // Saves always go to the unpublished service. post.Levels -1 means
                        // DefaultLevels. The parent id, property and relationship come from the
                        // form, which defaults them to Children and OneToMany.
                        await service.Save<T>(entity,
                                              post.Levels == -1 ? DefaultLevels : post.Levels,
                                              CurrentUser?.Id,
                                              post.ParentId,
                                              post.ParentProperty,
                                              post.ParentRelationship);
                    }
                    catch (UniqueFieldConflictException e)
                    {
                        return await services.ResponseService.CreateErrorResponse(HttpContext, new AlreadyExistsException());
                    }
                    catch (Exception e)
                    {
                        return await services.ResponseService.CreateErrorResponse(HttpContext, new DataException());
                    }
                    // For users, SaveActivity is called with 5 and the new entity's id on
                    // creation. Members saved by a Models.User.User go through auto-assignment,
                    // and the user cache is then cleared.
                    if (entity is Garmerio.Core.Models.User)
                    {
                        if (isNew)
                        {
                            await service.SaveActivity(5, entity.Id, entity.Id);
                        }
                        if (entity is Member member && CurrentUser is Models.User.User)
                        {
                            await services.AssignmentService.ProcessAutoAssignments(member);
                        }
                        ClearUserCache(true);
                    }
                    else if (entity is Lesson)
                    {
                        // When a lesson whose outermost ancestor is a Course is saved, every
                        // course-content ancestor has its CompletionTime recalculated from a fresh
                        // outline.
                        EntityList<DataEntity> ancestors = await service.GetAncestors(entity.Id.Value);
                        if (ancestors.Count() > 0 && ancestors.Last() is Course)
                        {
                            Course course = await services.CourseStatusService.GetCourseOutline(ancestors.Last().Id.Value,
                                                                                                CurrentUser.Id.Value,
                                                                                                ContentService);
                            foreach (DataEntity c in ancestors.Where(a => a.GetType().IsSubclassOf(typeof(CourseContent))))
                            {
                                int completionTime = await services.CourseStatusService.GetCompletionTime(course, c.Id.Value);
                                await service.UpdateField(c.Id.Value, "CompletionTime", completionTime);
                            }
                        }
                    }
                    else if (entity is Post post1 && isNew)
                    {
                        // A new post adds one to NumTotalPosts on every discussable ancestor, and
                        // one to NumDirectPosts on the first. The author is then added to each
                        // ancestor's Members list. When the author is already listed, continue
                        // skips only that ancestor's Members update, because its counters were
                        // already changed.
                        EntityList<DataEntity> ancestors = await service.GetAncestors(entity.Id.Value);
                        if (ancestors.Count() > 0)
                        {
                            bool first = true;
                            foreach (DataEntity ancestor in ancestors.Where(a => a is IDiscussable))
                            {
                                if (first)
                                {
                                    first = false;
                                    await service.AddToField(ancestor.Id.Value, "NumDirectPosts", 1);
                                }
                                await service.AddToField(ancestor.Id.Value, "NumTotalPosts", 1);
                                IDiscussable discussable = (IDiscussable)await services.EntityService.GetById<DataEntity>(ancestor.Id.Value);
                                if (discussable.Members != null)
                                {
                                    if (discussable.Members.Contains(post1.Member.Entity.Id.Value)) continue;
                                }
                                discussable.Members = discussable.Members == null ? new Guid[] { post1.Member.Entity.Id.Value } : discussable.Members.Append(post1.Member.Entity.Id.Value).ToArray();
                                await services.EntityService.UpdateField(discussable.Id.Value, "Members", discussable.Members);
                            }
                        }
                        if (isNew)
                        {
                            // With moderation on, each configured moderator is notified with a
                            // link to approve the post.
                            CommunityModerationSettings moderationSettings = await services.EntityService.GetSetting<CommunityModerationSettings>();
                            if (moderationSettings.HideNewPosts)
                            {
                                if (moderationSettings.Moderators.Any())
                                {
                                    foreach (Models.User.User mod in moderationSettings.Moderators)
                                    {
                                        // The author's full name is HTML-encoded before it goes
                                        // into the notification body.
                                        await services.NotificationService.SendNotification(mod.Id.Value,
                                                                                            $"A new comment has been submitted for review",
                                                                                            $"<p>{System.Net.WebUtility.HtmlEncode(((UserBase)CurrentUser).FullName)} submitted a new <a href=\"{services.ClientRoutes.ApprovePostUrl(entity.Id)}\">comment</a> that needs to be reviewed.</p>",
                                                                                            entity,
                                                                                            true);
                                    }
                                }
                            }
                        }
                    }
                    else if (entity is CourseProgress progress)
                    {
                        // These two branches put the saved progress or interaction straight into
                        // their services' caches.
                        services.CourseStatusService.SetCourseProgressCache(progress);
                    }
                    else if (entity is ContentInteraction interaction)
                    {
                       services.CommunityService.SetContentInteractionCache(interaction);
                    }
                    // Types marked SettingsObject have their settings cache cleared so that later
                    // GetSetting calls see the saved values.
                    if (entity.GetType().GetCustomAttribute<SettingsObject>() != null)
                    {
                        service.ClearSettingCache(entity.GetType());
                    }
                    // Only Content entities are published, and only when the form asked for it.
                    if (post.Publish && entity is Garmerio.Core.Models.Content)
                    {
                        await services.ContentService.Publish(entity, false, CurrentUser.Id);
                    }
                    break;
                case PostType.Sort:
                    // Sorting hands the unpacked entity to SortChildren.
                    await service.SortChildren(entity);
                    break;

            }
            // The reload after the cache is cleared uses the header-selected service and
            // post.GetLevels, where -1 means DefaultLevels.
            services.ContentCacheService.ClearCacheItems();
            return await services.ResponseService.CreateResponse(HttpContext, await Service.GetById<T>(entity.Id.Value, levels: post.GetLevels == -1 ? DefaultLevels : post.GetLevels));
        }

        /// <summary>
        /// Finds every string property marked RichTextField and replaces inline base64 images in it
        /// with saved files. It then recurses into entities held in PropertyList and PropertyItem
        /// properties, so nested content is handled too.
        /// </summary>
        protected async Task ReplaceEmbeddedImages(DataEntity entity)
        {
            IEnumerable<PropertyInfo> properties = entity.GetType().GetProperties().Where(p => p.PropertyType == typeof(string) && p.GetCustomAttribute<RichTextField>() != null);
            if (properties.Any())
            {
                Regex regex = new Regex(@"src=""data:image\/([^;]+);base64,([^""]+)""");
                foreach (PropertyInfo property in properties)
                {
                    await ProcessRichContent(entity, property);
                }
            }
            IEnumerable<PropertyInfo> propertyLists = entity.GetType().GetProperties().Where(p => p.PropertyType.IsGenericType && (p.PropertyType.GetGenericTypeDefinition() == typeof(PropertyList<>) || p.PropertyType.GetGenericTypeDefinition() == typeof(PropertyItem<>)));
            foreach (PropertyInfo p in propertyLists)
            {
                if (p.PropertyType.GetGenericTypeDefinition() == typeof(PropertyList<>))
                {
                    // Each item in a PropertyList is processed as its own entity.
                    foreach (DataEntity listItem in (System.Collections.IEnumerable)p.GetValue(entity))
                    {
                        await ReplaceEmbeddedImages(listItem);
                    }
                }
                else
                {
                    // Reads the wrapped Entity through reflection, since the generic argument is
                    // only known at runtime. An empty wrapper is skipped.
                    object prop = p.PropertyType.GetProperty("Entity").GetValue(p.GetValue(entity));
                    if (prop != null)
                    {
                        await ReplaceEmbeddedImages((DataEntity)prop);
                    }
                }
            }
        }

        /// <summary>
        /// Writes each data:image URI in one rich-text property to the media directory and points
        /// the HTML at the stored file. Capture group 1 is the image subtype, for example png, and
        /// group 2 is the base64 payload.
        /// </summary>
        protected async Task ProcessRichContent(DataEntity entity, PropertyInfo property)
        {
            Models.Settings.MediaImageSettings mediaSettings = await service.GetSetting<Models.Settings.MediaImageSettings>();
            Regex regex = new Regex(@"src=""data:image\/([^;]+);base64,([^""]+)""");
            MatchCollection matches = regex.Matches((string)property.GetValue(entity) ?? string.Empty);
            // This is the directory counted below. The save path is built from the same root, the
            // same setting and the same separator.
            string mediaDirectory = $@"{await MediaService.GetApplicationRoot()}{Path.DirectorySeparatorChar}{services.CoreSettings.MediaDirectory}";
            // Numbers go on from the entity's images already in the folder, so no image is written over.
            int imageNum = entity.Id == null || !Directory.Exists(mediaDirectory) ? 0 : Directory.GetFiles(mediaDirectory, entity.Id.ToString().Replace("-", "").ToLower() + "-*").Length;
            // A new entity gets its Id here so its image filenames can use it. Save later persists
            // the entity under this Id.
            if (entity.Id == null)
            {
                entity.Id = Guid.NewGuid();
            }
            foreach (Match match in matches)
            {
                byte[] bytes = Convert.FromBase64String(match.Groups[2].Value);
                // Filenames have the form "<id without dashes, lowercase>-<n>.<subtype>". For
                // example, the third image of an entity with two images already stored is
                // "<id>-2.png".
                string filename = entity.Id.ToString().Replace("-", "").ToLower() + "-" + imageNum.ToString() + "." + match.Groups[1].Value.ToLower();
                // The subtype comes from the request body. Names that contain invalid characters,
                // or that resolve to anything other than a bare file name, are rejected with
                // BadRequest before anything is written.
                if (filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Path.GetFileName(filename) != filename)
                {
                    throw new BadRequestException();
                }
                string saveLocation = $@"{await MediaService.GetApplicationRoot()}{Path.DirectorySeparatorChar}{services.CoreSettings.MediaDirectory}{Path.DirectorySeparatorChar}{filename}";
                using (MemoryStream stream = new MemoryStream(bytes))
                {
                    Image image = Image.FromStream(stream);
                    // Images wider than SizeLarge are scaled to that width. The height is passed
                    // as 0, and the unscaled image is disposed.
                    if (image.Width > mediaSettings.SizeLarge)
                    {
                        Image oldImage = image;
                        image = Images.ResizeImage(image, mediaSettings.SizeLarge, 0);
                        oldImage.Dispose();
                    }
                    image.Save(saveLocation);
                    image.Dispose();
                }
                // The whole matched src attribute is replaced with the URL from
                // RichtextMediaUrlTemplate, with {file} filled in. The property is re-read each
                // time, so earlier replacements are kept.
                property.SetValue(entity, ((string)property.GetValue(entity)).Replace(match.Value, "src=\"" + services.CoreSettings.RichtextMediaUrlTemplate.Replace("{file}", filename) + "\""));
                imageNum++;
            }
        }

        /// <summary>
        /// Turns the uploaded form file into a T. A single-part upload is read into memory. A
        /// multi-part upload is appended to a temp file named after UploadId and unpacked only when
        /// PartNum equals TotalParts. A request with no data is a BadRequest.
        /// </summary>
        protected async Task<T> GetEntityFromPost(DataPost post)
        {
            if (post.Data != null && post.Data.Length > 0)
            {
                string filepath = null;
                byte[] filebytes = null;
                if (post.TotalParts > 1)
                {
                    string tempDir = await MediaService.GetApplicationRoot() + Path.DirectorySeparatorChar + services.Settings.TempDirectoryName;
                    if (!Directory.Exists(tempDir))
                    {
                        Directory.CreateDirectory(tempDir);
                    }
                    filepath = Path.Combine(tempDir, post.UploadId.ToString());
                    // Each part is appended in the order it arrives, so the parts must be sent in
                    // sequence and all with the same UploadId.
                    using (FileStream fs = new FileStream(filepath, FileMode.Append))
                    {
                        post.Data.CopyTo(fs);
                    }
                }
                else
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        post.Data.CopyTo(stream);
                        filebytes = stream.ToArray();
                    }
                }
                // Any part that is not the last returns null, and Post then replies with an empty
                // success.
                if (post.PartNum == post.TotalParts)
                {
                    T entity = null;
                    try
                    {
                        // A payload that cannot be unpacked becomes BadRequest. The temp file of a
                        // multi-part upload is deleted whether or not unpacking succeeds.
                        entity = post.TotalParts == 1 ? Objects.UnPackage<T>(filebytes) : Objects.UnPackage<T>(System.IO.File.ReadAllBytes(filepath));
                    }
                    catch
                    {
                        throw new BadRequestException();
                    }
                    finally
                    {
                        if (post.TotalParts > 1)
                        {
                            System.IO.File.Delete(filepath);
                        }
                    }
                    return entity;
                }
                else
                {
                    return null;
                }
            }
            throw new BadRequestException();
        }

        /// <summary>
        /// Chooses what ProcessPost does with the unpacked entity: save it with its side effects,
        /// or re-sort its children.
        /// </summary>
        public enum PostType
        {
            Save,
            Sort
        }

        /// <summary>
        /// Form fields bound for Post. The defaults describe a single-part save under the parent's
        /// Children property.
        /// </summary>
        public class DataPost
        {
            public IFormFile Data { get; set; }
            /// <summary>
            /// Defaults to a fresh GUID for each request. Multi-part uploads must send the same
            /// value with every part so the parts land in one temp file.
            /// </summary>
            public Guid UploadId { get; set; } = Guid.NewGuid();
            /// <summary>
            /// TotalParts and PartNum both default to 1, so a plain upload counts as its own final
            /// part.
            /// </summary>
            public int TotalParts { get; set; } = 1;
            public int PartNum { get; set; } = 1;
            public PostType PostType { get; set; }
            public Guid? ParentId { get; set; } = null;
            public string ParentProperty { get; set; } = "Children";
            public RelationshipType ParentRelationship { get; set; } = RelationshipType.OneToMany;
            public bool Publish { get; set; } = false;
            public int Levels { get; set; } = -1; // -1 = default
            /// <summary>
            /// The depth used when reading the entity back for the response, separate from Levels,
            /// which is the depth used when saving.
            /// </summary>
            public int GetLevels { get; set; } = -1; // -1 = default
        }
    }
}
