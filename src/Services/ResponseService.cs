/*
 * Builds the APIResponse envelopes that wrap API results and errors, and turns list-request
 * query-string options into QueryParameter criteria. The CreateResponse overloads fill a 200
 * Success status with paging facts; the list overload reads start and total from the request and
 * builds previous and next links by changing the start value. CreateErrorResponse picks a status
 * code and message from the exception and writes the code onto the HTTP response. GetListCriteria
 * stands apart from the envelope methods: it returns criteria for a model type by adding per-type
 * visibility and filter options, then shared exclude, hidden-subtype and role checks.
 */
using Garmerio.API.Models.Interfaces;
using Garmerio.API.Models.Response;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Models;
using Halide;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Garmerio.API.Services
{
    /// <summary>
    /// Holds no instance fields; each method works only from its arguments and the page-size
    /// constant.
    /// </summary>
    public class ResponseService : IResponseService
    {
        /// <summary>
        /// Page size reported by the single-result envelopes; the list overload does not use it and
        /// falls back to 1000 when no total is given.
        /// </summary>
        const int DEFAULT_PAGE_SIZE = 25;
        /// <summary>
        /// Empty success envelope: status 200, an empty Paging object and a null Result, for calls
        /// that return no payload.
        /// </summary>
        public async Task<APIResponse> CreateResponse()
        {
            // The envelope is built inside Task.Run and awaited, so the work is queued on the
            // thread pool; no request data is read.
            return await Task.Run(() =>
            {
                return new APIResponse()
                {
                    Status = new Status() { Code = 200, Message = "Success" },
                    Paging = new Paging() { },
                    Result = null
                };
            });
        }

        /// <summary>
        /// Wraps an authentication result as a one-item page. The constraint limits T to
        /// Core.Models.User types, and the whole AuthResult, not only its user, becomes Result.
        /// </summary>
        public async Task<APIResponse> CreateResponse<T>(AuthResult<T> result) where T : Core.Models.User
        {
            return await Task.Run(() =>
            {
                // Paging here is fixed: one total, one returned, StartIndex 1 and no links,
                // whatever the result holds.
                return new APIResponse()
                {
                    Status = new Status() { Code = 200, Message = "Success" },
                    Paging = new Paging() { TotalResults = 1, ReturnedResults = 1, PageSize = DEFAULT_PAGE_SIZE, StartIndex = 1, PreviousPage = null, NextPage = null },
                    Result = result
                };
            });
        }

        /// <summary>
        /// Wraps a single entity; context is accepted but not read, so the paging values are the
        /// same fixed one-item values as in the auth overload.
        /// </summary>
        public async Task<APIResponse> CreateResponse<T>(HttpContext context, T entity)
        {
            return await Task.Run(() =>
            {
                return new APIResponse()
                {
                    Status = new Status() { Code = 200, Message = "Success" },
                    Paging = new Paging() { TotalResults = 1, ReturnedResults = 1, PageSize = DEFAULT_PAGE_SIZE, StartIndex = 1, PreviousPage = null, NextPage = null },
                    Result = entity
                };
            });
        }

        /// <summary>
        /// List envelope. totalRecords is the count of all matching records, while entities is the
        /// one page the caller already fetched; they are reported separately as TotalResults and
        /// ReturnedResults.
        /// </summary>
        public async Task<APIResponse> CreateResponse<T>(HttpContext context, IEnumerable<T> entities, int totalRecords)
        {
            // start and total arrive as raw strings through APIParameters; they are parsed below,
            // and a missing or non-numeric value falls back to a default.
            var start = APIParameters.Start(context);
            var total = APIParameters.Total(context);

            // PageSize takes the total value, default 1000; StartIndex takes start, default 0.
            // With start=abc and total=10 the result is StartIndex 0, PageSize 10.
            // entities.Count() enumerates the sequence, so a deferred query runs at this point.
            Paging paging = new Paging()
            {
                PageSize = (total.HasValue() && int.TryParse(total, out int resultTotal)) ? resultTotal : 1000,
                StartIndex = (start.HasValue() && int.TryParse(start, out int currentStart)) ? currentStart : 0,
                TotalResults = totalRecords,
                ReturnedResults = entities.Count()
            };

            // The previous link exists only when StartIndex is above 0, and its start is clamped
            // at 0. Start 50 with size 25 gives start=25; start 10 with size 25 gives start=0. The
            // new start value is passed to SetUrlParameterValue on the context to form the link.
            paging.PreviousPage = paging.StartIndex > 0 ? context.SetUrlParameterValue("start", ((paging.StartIndex - paging.PageSize) < 0 ? 0 : paging.StartIndex - paging.PageSize).ToString()) : null;
            // The next link is left out once start plus page size reaches totalRecords. With start
            // 25, size 25 and total 50, there is no next page. A page size of 0 or less reads every
            // record from start on, so it has no next page either.
            paging.NextPage = paging.PageSize <= 0 || (paging.StartIndex + paging.PageSize) >= totalRecords ? null : context.SetUrlParameterValue("start", (paging.StartIndex + paging.PageSize).ToString());

            // Paging and both links are computed on the calling thread before this point; only
            // assembling the envelope is queued.
            return await Task.Run(() =>
            {
                return new APIResponse()
                {
                    Status = new Status() { Code = 200, Message = "Success" },
                    Paging = paging,
                    Result = entities
                };
            });
        }

        /// <summary>
        /// Turns any exception into an error envelope and sets the HTTP status code to match.
        /// message, when given, replaces the text for an APIException, and for other exceptions
        /// when no debugger is attached.
        /// </summary>
        public async Task<APIResponse> CreateErrorResponse(HttpContext context, Exception ex, string message = null)
        {
            // Three cases. An APIException keeps its own Code and uses message or its own Message.
            // Any other exception gets the Code of a new default APIException; with a debugger
            // attached the raw ex.Message is shown and message is ignored, otherwise message or
            // the default APIException message is used. An InvalidOperationException with message
            // null and no debugger yields the default code and default text.
            Status status = (ex is APIException) ? new Status() { Code = ((APIException)ex).Code, Message = message ?? ((APIException)ex).Message } :
                                             (Debugger.IsAttached ? new Status() { Code = new APIException().Code, Message = ex.Message } : new Status() { Code = new APIException().Code, Message = message ?? new APIException().Message });

            // The code is written to context.Response before the envelope is built, so the HTTP
            // status and Status.Code always agree; ASP.NET Core only accepts this before the
            // response has started.
            context.Response.StatusCode = status.Code;

            return await Task.Run(() =>
            {
                // Error envelopes carry an empty Paging and no Result.
                return new APIResponse()
                {
                    Status = status,
                    Paging = new Paging() { },
                    Result = null
                };
            });
        }

        /// <summary>
        /// Builds the criteria for listing records of type. The per-type branch runs first and
        /// matches by exact type, so a subclass passed as type gets none of it; then come the
        /// shared exclude option, the hidden-subtype exclusions and, last, role checks for callers
        /// who are not super admins. currentUser is null for anonymous callers; many branches use
        /// currentUser?.Id, which then compares against a null id.
        /// </summary>
        public List<QueryParameter> GetListCriteria(Type type, HttpContext context, Core.Models.User currentUser)
        {
            // Each top-level entry is one condition; an entry may itself be an OrGroup or AndGroup
            // of nested parameters, and entries left null inside a group mark options that do not
            // apply to this caller.
            List<QueryParameter> parameters = new List<QueryParameter>();
            // Only an API User with SuperAdmin set counts; a Member or a null user gives false,
            // and isSuper only gates the role checks at the end.
            var isSuper = (currentUser as API.Models.User.User)?.SuperAdmin == true;

            // Post criteria come in layers: a visibility group for members and anonymous callers,
            // a privacy option from filter, and a reply option from posts.
            if (type == typeof(API.Models.Community.Post))
            {
                // Members and anonymous callers see live posts: not deleted, not awaiting approval,
                // under a topic and article that are not deleted. Members also see their own
                // posts, even when pending or deleted, as long as the topic and article are not
                // deleted. Back-office users get no visibility filter here.
                if (currentUser == null || currentUser is API.Models.User.Member)
                    parameters.Add(new QueryParameter()
                    {
                        OrGroup = new List<QueryParameter>() {
                        new QueryParameter() {
                            // First arm of the OrGroup: all five conditions must hold. The second
                            // arm is null for anonymous callers, so they get only this arm.
                            AndGroup = new List<QueryParameter>() {
                                new QueryParameter() { Field = nameof(API.Models.Community.Post.Deleted), Operator = QueryOperator.Is, Value = false },
                                new QueryParameter() { Field = nameof(API.Models.Community.Post.AwaitingApproval), Operator = QueryOperator.Is, Value = false },
                                new QueryParameter() { RelatedObject = typeof(API.Models.Community.Post), RelatedParameters = new List<QueryParameter>() { new QueryParameter() { OrGroup = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Community.Post.Deleted), Operator = QueryOperator.Is, Value = true }, new QueryParameter() { Field = nameof(API.Models.Community.Post.AwaitingApproval), Operator = QueryOperator.Is, Value = true } } } }, RelatedOperator = RelatedOperator.IsNot, RelatedField = nameof(API.Models.Community.Topic.Posts) },
                                new QueryParameter() { RelatedObject = typeof(API.Models.Community.Topic), RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Community.Post.Deleted), Operator = QueryOperator.Is, Value = true } }, RelatedOperator = RelatedOperator.IsNot, RelatedField = nameof(API.Models.Community.Topic.Posts) },
                                new QueryParameter() { RelatedObject = typeof(API.Models.Content.Article), RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Community.Post.Deleted), Operator = QueryOperator.Is, Value = true } }, RelatedOperator = RelatedOperator.IsNot, RelatedField = nameof(API.Models.Content.Article.Posts) }
                            }
                        },
                        currentUser == null ? null : new QueryParameter() {
                            AndGroup = new List<QueryParameter>() {
                                new QueryParameter() { RelatedObject = typeof(API.Models.User.Member), RelatedOperator = RelatedOperator.ContainsAny, RelatedField = nameof(API.Models.Community.Post.Member), RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.User.Member.Id), Operator = QueryOperator.Is, Value = currentUser.Id } } },
                                new QueryParameter() { RelatedObject = typeof(API.Models.Community.Topic), RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Community.Post.Deleted), Operator = QueryOperator.Is, Value = true } }, RelatedOperator = RelatedOperator.IsNot, RelatedField = nameof(API.Models.Community.Topic.Posts) },
                                new QueryParameter() { RelatedObject = typeof(API.Models.Content.Article), RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Community.Post.Deleted), Operator = QueryOperator.Is, Value = true } }, RelatedOperator = RelatedOperator.IsNot, RelatedField = nameof(API.Models.Content.Article.Posts) }
                            }
                        }
                    }
                    });

                // The filter option picks the privacy layer. When filter is absent or empty the
                // else branch adds IsPrivate false, the same as the default case, so posts are
                // public-only unless a known option says otherwise. Only the first filter value is
                // read if several are sent.
                if (context.Request.Query["filter"].Any() && context.Request.Query["filter"].First().HasValue())
                {
                    // A switch on a string compares ordinally, so the values are case-sensitive:
                    // "All" falls to the default case.
                    switch (context.Request.Query["filter"].First())
                    {
                        // "all" gives back-office users public and private posts. Other callers
                        // get public posts, and private posts whose Members hold their id or that
                        // they wrote, the same membership check as "private".
                        case "all":
                            // For anonymous callers the two null entries leave IsPrivate false as
                            // the only arm.
                            if (!(currentUser is API.Models.User.User))
                            {
                                parameters.Add(new QueryParameter()
                                {
                                    OrGroup = new List<QueryParameter>()
                                    {
                                        new QueryParameter() { Field = nameof(API.Models.Community.Post.IsPrivate), Value = false },
                                        currentUser == null ? null : new QueryParameter() { Field = nameof(API.Models.Community.Topic.Members), Operator = QueryOperator.Contains, Value = $"%{currentUser.Id}%" },
                                        currentUser == null ? null : new QueryParameter() { RelatedObject = typeof(API.Models.User.Member), RelatedOperator = RelatedOperator.ContainsAny, RelatedField = nameof(API.Models.Community.Post.Member), RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.User.Member.Id), Operator = QueryOperator.Is, Value = currentUser.Id } } }
                                    }
                                });
                            }
                            break;
                        case "private":
                            // Anonymous callers get no private posts: for them the filter is the
                            // default public-only filter.
                            if (currentUser == null)
                                goto default;

                            // For signed-in callers this adds three separate entries rather than
                            // one group: the post is private, a related UserBase check through
                            // Topic.Posts, and the caller's id wrapped in % within Members.
                            parameters.Add(new QueryParameter() { Field = nameof(API.Models.Community.Post.IsPrivate), Value = true });
                            parameters.Add(new QueryParameter() { RelatedObject = typeof(API.Models.User.UserBase), RelatedOperator = RelatedOperator.Contains, RelatedField = nameof(API.Models.Community.Topic.Posts) });
                            parameters.Add(new QueryParameter() { Field = nameof(API.Models.Community.Topic.Members), Operator = QueryOperator.Contains, Value = $"%{currentUser?.Id}%" });
                            break;
                        case "pending":
                            // Pending adds no IsPrivate condition, so public and private posts
                            // both qualify. For a member the visibility group still applies: its
                            // first arm needs AwaitingApproval false, so only the second arm, the
                            // member's own posts, can match. A member sees only their own pending
                            // posts, and an anonymous caller sees none.
                            parameters.Add(new QueryParameter() { Field = nameof(API.Models.Community.Post.AwaitingApproval), Value = true });
                            parameters.Add(new QueryParameter() { Field = nameof(API.Models.Community.Post.Deleted), Value = false });
                            break;
                        // Any unrecognised filter value, and private for anonymous callers, ends
                        // here as public-only.
                        default:
                            parameters.Add(new QueryParameter() { Field = nameof(API.Models.Community.Post.IsPrivate), Value = false });
                            break;
                    }
                }
                else
                    parameters.Add(new QueryParameter() { Field = nameof(API.Models.Community.Post.IsPrivate), Value = false });

                // The posts option is read separately from filter and adds to it. Only "my" is
                // recognised; other values add nothing.
                if (context.Request.Query["posts"].Any() && context.Request.Query["posts"].First().HasValue())
                {
                    switch (context.Request.Query["posts"].First())
                    {
                        case "my":
                            // Matches posts whose ReplyingToMembers holds the caller's id inside %
                            // wildcards; for anonymous callers nothing is added, so "my" has no
                            // effect.
                            if (currentUser != null)
                                parameters.Add(new QueryParameter() { Field = nameof(API.Models.Community.Post.ReplyingToMembers), Operator = QueryOperator.Contains, Value = $"%{currentUser.Id}%" });
                            break;
                    }
                }
            }
            else if (type == typeof(API.Models.Content.Course))
            {
                // Course options come from the courses parameter, not filter; the category check
                // below applies whether or not courses is given.
                if (context.Request.Query["courses"].Any() && context.Request.Query["courses"].First().HasValue())
                {
                    // Base progress check: the course has a CourseProgress record whose MemberId
                    // is the caller. It is a new object on every call, and each case below changes
                    // it at most once before adding it, so no case sees another's changes. For
                    // anonymous callers the MemberId compared is null.
                    var relatedProgress = new QueryParameter()
                    {
                        RelatedObject = typeof(API.Models.Content.CourseProgress),
                        Field = nameof(API.Models.Content.CourseProgress.Id),
                        RelatedField = nameof(API.Models.Content.CourseProgress.CourseId),
                        RelatedOperator = RelatedOperator.Has,
                        RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Content.CourseProgress.MemberId), Operator = QueryOperator.Is, Value = currentUser?.Id } }
                    };

                    switch (context.Request.Query["courses"].First())
                    {
                        // "my" and "assignedinprogress" share this code and differ only where the
                        // option value is tested. Both need an assignment to the caller, either of
                        // the course itself or of a collection whose Items include it. "my" also
                        // needs the assignment's StartDate to be now or earlier; for
                        // "assignedinprogress" that entry is null, so future assignments count
                        // too.
                        case "my":
                        case "assignedinprogress":
                            parameters.Add(new QueryParameter()
                            {
                                OrGroup = new List<QueryParameter>()
                                {
                                    new QueryParameter() { RelatedObject = typeof(API.Models.Content.Assignment), Field = nameof(API.Models.Content.Assignment.Id), RelatedField = nameof(API.Models.Content.Assignment.CourseId), RelatedOperator = RelatedOperator.Has, RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Content.Assignment.MemberId), Operator = QueryOperator.Is, Value = currentUser?.Id }, context.Request.Query["courses"].First() == "assignedinprogress" ? null : new QueryParameter { Field = nameof(API.Models.Content.Assignment.StartDate), Operator = QueryOperator.LessThanOrEqual, Value = DateTime.UtcNow } } },
                                    new QueryParameter() { RelatedObject = typeof(API.Models.Content.Collection), RelatedField = nameof(API.Models.Content.Collection.Items), RelatedOperator = RelatedOperator.Contains, RelatedParameters = new List<QueryParameter>() { new QueryParameter() { RelatedObject = typeof(API.Models.Content.Assignment), Field = nameof(API.Models.Content.Assignment.Id), RelatedField = nameof(API.Models.Content.Assignment.CollectionId), RelatedOperator = RelatedOperator.Has, RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Content.Assignment.MemberId), Operator = QueryOperator.Is, Value = currentUser?.Id }, context.Request.Query["courses"].First() == "assignedinprogress" ? null : new QueryParameter { Field = nameof(API.Models.Content.Assignment.StartDate), Operator = QueryOperator.LessThanOrEqual, Value = DateTime.UtcNow } } } } }
                                }
                            });
                            // The shared progress check is turned around here: the course must
                            // have no progress record for the caller with DateCompleted set, so
                            // completed courses drop out while untouched or partly done ones stay.
                            relatedProgress.RelatedOperator = RelatedOperator.DoesNotHave;
                            relatedProgress.RelatedParameters.Add(new QueryParameter() { Field = nameof(API.Models.Content.CourseProgress.DateCompleted), Operator = QueryOperator.Exists });
                            parameters.Add(relatedProgress);

                            // "assignedinprogress" adds a second, separate check that needs any
                            // progress record for the caller. With the check above, that means
                            // assigned, with progress, not completed. A course assigned to start
                            // next month that the member has already opened shows here but not
                            // under "my".
                            if (context.Request.Query["courses"].First() == "assignedinprogress")
                                parameters.Add(new QueryParameter()
                                {
                                    RelatedObject = typeof(API.Models.Content.CourseProgress),
                                    Field = nameof(API.Models.Content.CourseProgress.Id),
                                    RelatedField = nameof(API.Models.Content.CourseProgress.CourseId),
                                    RelatedOperator = RelatedOperator.Has,
                                    RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Content.CourseProgress.MemberId), Operator = QueryOperator.Is, Value = currentUser?.Id } }
                                });
                            break;
                        // Favorites: a ContentInteraction by the caller with Liked true whose
                        // ContentId is the course.
                        case "favorites":
                            parameters.Add(new QueryParameter()
                            {
                                RelatedObject = typeof(API.Models.Content.ContentInteraction),
                                Field = nameof(API.Models.Content.ContentInteraction.Id),
                                RelatedField = nameof(API.Models.Content.ContentInteraction.ContentId),
                                RelatedOperator = RelatedOperator.Has,
                                RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Content.ContentInteraction.MemberId), Operator = QueryOperator.Is, Value = currentUser?.Id }, new QueryParameter() { Field = nameof(API.Models.Content.ContentInteraction.Liked), Operator = QueryOperator.Is, Value = true } }
                            });
                            break;
                        case "inprogress":
                            // In progress: a progress record for the caller without DateCompleted.
                            // notstarted uses DoesNotHave with no date condition, so any record,
                            // finished or not, removes the course; completed needs a record with
                            // DateCompleted set.
                            relatedProgress.RelatedParameters.Add(new QueryParameter() { Field = nameof(API.Models.Content.CourseProgress.DateCompleted), Operator = QueryOperator.NotExists });
                            parameters.Add(relatedProgress);
                            break;
                        case "notstarted":
                            relatedProgress.RelatedOperator = RelatedOperator.DoesNotHave;
                            parameters.Add(relatedProgress);
                            break;
                        case "completed":
                            relatedProgress.RelatedParameters.Add(new QueryParameter() { Field = nameof(API.Models.Content.CourseProgress.DateCompleted), Operator = QueryOperator.Exists });
                            parameters.Add(relatedProgress);
                            break;
                        case "external":
                            // external and linked narrow the results by subtype through the Type
                            // property, not by a field value.
                            parameters.Add(new QueryParameter() { Type = typeof(API.Models.Content.ExternalCourse) });
                            break;
                        case "linked":
                            parameters.Add(new QueryParameter() { Type = typeof(API.Models.Content.LinkedCourse) });
                            break;
                        case "unpublished":
                            // Unpublished: the course's Status record, joined on EntityId, has no
                            // PublishedVersion.
                            parameters.Add(new QueryParameter()
                            {
                                RelatedObject = typeof(Core.Models.System.Status),
                                RelatedOperator = RelatedOperator.Is,
                                Field = nameof(Core.Models.System.Status.Id),
                                RelatedField = nameof(Core.Models.System.Status.EntityId),
                                RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(Core.Models.System.Status.PublishedVersion), Operator = QueryOperator.NotExists } }
                            });
                            break;
                        case "new":
                            // New: created within the last seven days, measured in UTC at call
                            // time. Called at noon UTC, the cutoff is noon seven days earlier, not
                            // midnight.
                            parameters.Add(new QueryParameter() { Field = nameof(API.Models.Content.Course.DateCreated), Operator = QueryOperator.GreaterThanOrEqual, Value = DateTime.UtcNow.AddDays(-7) });
                            break;
                    }
                }

                // Category is matched with Contains on the raw value, without the % wrapping used
                // for ids and tags.
                if (context.Request.Query["category"].Any() && context.Request.Query["category"].First().HasValue())
                    parameters.Add(new QueryParameter() { Field = nameof(API.Models.Content.Course.Category), Operator = QueryOperator.Contains, Value = context.Request.Query["category"].First() });
            }
            else if (type == typeof(API.Models.Content.CourseProgress))
            {
                // CourseProgress recognises only "completed"; other values add nothing.
                if (context.Request.Query["filter"].Any() && context.Request.Query["filter"].First().HasValue())
                {
                    switch (context.Request.Query["filter"].First())
                    {
                        case "completed":
                            parameters.Add(new QueryParameter() { Field = nameof(API.Models.Content.CourseProgress.DateCompleted), Operator = QueryOperator.Exists });
                            break;
                    }
                }
            }
            else if (type == typeof(API.Models.User.Member))
            {
                if (context.Request.Query["filter"].Any() && context.Request.Query["filter"].First().HasValue())
                {
                    switch (context.Request.Query["filter"].First())
                    {
                        case "community":
                            // Keeps members that have a related Post through Post.Member, that is,
                            // members who have posted.
                            parameters.Add(new QueryParameter() { RelatedObject = typeof(API.Models.Community.Post), RelatedField = nameof(API.Models.Community.Post.Member), RelatedOperator = RelatedOperator.Contains });
                            break;
                    }
                }
            }
            else if (type == typeof(API.Models.Content.Article))
            {
                // Article options come from filter, whereas course options use the courses
                // parameter.
                if (context.Request.Query["filter"].Any() && context.Request.Query["filter"].First().HasValue())
                {
                    switch (context.Request.Query["filter"].First())
                    {
                        case "my":
                        case "assignedinprogress":
                            // Same assignment group as for courses, joined on ArticleId and on
                            // collections holding the article, with the StartDate entry null for
                            // "assignedinprogress".
                            parameters.Add(new QueryParameter()
                            {
                                OrGroup = new List<QueryParameter>()
                            {
                                new QueryParameter() { RelatedObject = typeof(API.Models.Content.Assignment), Field = nameof(API.Models.Content.Assignment.Id), RelatedField = nameof(API.Models.Content.Assignment.ArticleId), RelatedOperator = RelatedOperator.Has, RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Content.Assignment.MemberId), Operator = QueryOperator.Is, Value = currentUser?.Id }, context.Request.Query["filter"].First() == "assignedinprogress" ? null : new QueryParameter { Field = nameof(API.Models.Content.Assignment.StartDate), Operator = QueryOperator.LessThanOrEqual, Value = DateTime.UtcNow } } },
                                new QueryParameter() { RelatedObject = typeof(API.Models.Content.Collection), RelatedField = nameof(API.Models.Content.Collection.Items), RelatedOperator = RelatedOperator.Contains, RelatedParameters = new List<QueryParameter>() { new QueryParameter() { RelatedObject = typeof(API.Models.Content.Assignment), Field = nameof(API.Models.Content.Assignment.Id), RelatedField = nameof(API.Models.Content.Assignment.CollectionId), RelatedOperator = RelatedOperator.Has, RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Content.Assignment.MemberId), Operator = QueryOperator.Is, Value = currentUser?.Id }, context.Request.Query["filter"].First() == "assignedinprogress" ? null : new QueryParameter { Field = nameof(API.Models.Content.Assignment.StartDate), Operator = QueryOperator.LessThanOrEqual, Value = DateTime.UtcNow } } } } }
                            }
                            });
                            // Excludes articles that have a Signature by the caller; the completed
                            // option below uses the same Signature check with Has instead.
                            parameters.Add(new QueryParameter()
                            {
                                RelatedObject = typeof(API.Models.Content.Signature),
                                RelatedOperator = RelatedOperator.DoesNotHave,
                                Field = nameof(API.Models.Content.Signature.Id),
                                RelatedField = nameof(API.Models.Content.Signature.EntityId),
                                RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Content.Signature.MemberId), Operator = QueryOperator.Is, Value = currentUser?.Id } }
                            });

                            // "assignedinprogress" also needs an ActivityLog entry by the caller
                            // of type View on the article, so an assigned, unsigned article shows
                            // only once the caller has viewed it.
                            if (context.Request.Query["filter"].First() == "assignedinprogress")
                                parameters.Add(new QueryParameter() { RelatedObject = typeof(Core.Models.System.ActivityLog), RelatedOperator = RelatedOperator.Has, Field = nameof(Core.Models.System.ActivityLog.Id), RelatedField = nameof(Core.Models.System.ActivityLog.EntityId), RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(Core.Models.System.ActivityLog.UserId), Operator = QueryOperator.Is, Value = currentUser?.Id }, new QueryParameter() { Field = nameof(Core.Models.System.ActivityLog.ActivityType), Operator = QueryOperator.Is, Value = Core.Models.Logging.Activity.View } } });
                            break;
                        case "favorites":
                            parameters.Add(new QueryParameter()
                            {
                                RelatedObject = typeof(API.Models.Content.ContentInteraction),
                                Field = nameof(API.Models.Content.ContentInteraction.Id),
                                RelatedField = nameof(API.Models.Content.ContentInteraction.ContentId),
                                RelatedOperator = RelatedOperator.Has,
                                RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Content.ContentInteraction.MemberId), Operator = QueryOperator.Is, Value = currentUser?.Id }, new QueryParameter() { Field = nameof(API.Models.Content.ContentInteraction.Liked), Operator = QueryOperator.Is, Value = true } }
                            });
                            break;
                        case "completed":
                            // Completed: a Signature record from the caller on the article.
                            parameters.Add(new QueryParameter()
                            {
                                RelatedObject = typeof(API.Models.Content.Signature),
                                RelatedOperator = RelatedOperator.Has,
                                Field = nameof(API.Models.Content.Signature.Id),
                                RelatedField = nameof(API.Models.Content.Signature.EntityId),
                                RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Content.Signature.MemberId), Operator = QueryOperator.Is, Value = currentUser?.Id } }
                            });
                            break;
                        case "unpublished":
                            parameters.Add(new QueryParameter()
                            {
                                RelatedObject = typeof(Core.Models.System.Status),
                                RelatedOperator = RelatedOperator.Is,
                                Field = nameof(Core.Models.System.Status.Id),
                                RelatedField = nameof(Core.Models.System.Status.EntityId),
                                RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(Core.Models.System.Status.PublishedVersion), Operator = QueryOperator.NotExists } }
                            });
                            break;
                    }
                }

                // Category and tag apply alongside filter. The tag is wrapped in % so it can match
                // inside Tags, while category uses the raw value.
                if (context.Request.Query["category"].Any() && context.Request.Query["category"].First().HasValue())
                    parameters.Add(new QueryParameter() { Field = nameof(API.Models.Content.Article.Category), Operator = QueryOperator.Contains, Value = context.Request.Query["category"].First() });

                if (context.Request.Query["tag"].Any() && context.Request.Query["tag"].First().HasValue())
                    parameters.Add(new QueryParameter() { Field = nameof(API.Models.Content.Article.Tags), Operator = QueryOperator.Contains, Value = $"%{context.Request.Query["tag"].First()}%" });
            }
            else if (type == typeof(API.Models.Content.Collection))
            {
                // Members see only collections assigned to them whose StartDate has passed; other
                // callers, anonymous ones included, get no collection condition here.
                if (currentUser is API.Models.User.Member)
                    parameters.Add(new QueryParameter()
                    {
                        RelatedObject = typeof(API.Models.Content.Assignment),
                        Field = nameof(API.Models.Content.Assignment.Id),
                        RelatedField = nameof(API.Models.Content.Assignment.CollectionId),
                        RelatedOperator = RelatedOperator.Has,
                        RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Content.Assignment.MemberId), Operator = QueryOperator.Is, Value = currentUser.Id }, new QueryParameter() { Field = nameof(API.Models.Content.Assignment.StartDate), Operator = QueryOperator.LessThanOrEqual, Value = DateTime.UtcNow } }
                    });
            }
            else if (type == typeof(API.Models.Notifications.Notification))
            {
                // Notification listings leave out the Reminder subtype by type.
                parameters.Add(new QueryParameter() { Type = typeof(API.Models.Notifications.Reminder), Operator = QueryOperator.NotContains });
            }
            else if (type == typeof(API.Models.Notifications.UserNotification))
            {
                // Limited to notifications whose UserId is the caller's id.
                parameters.Add(new QueryParameter() { Field = nameof(API.Models.Notifications.UserNotification.UserId), Operator = QueryOperator.Is, Value = currentUser.Id });

                if (context.Request.Query["filter"].Any() && context.Request.Query["filter"].First().HasValue())
                {
                    switch (context.Request.Query["filter"].First())
                    {
                        case "unread":
                            // "unread" adds Read false; other values add nothing.
                            parameters.Add(new QueryParameter() { Field = nameof(API.Models.Notifications.UserNotification.Read), Operator = QueryOperator.Is, Value = false });
                            break;
                    }
                }
            }
            else if (type == typeof(API.Models.Content.Assignment))
            {
                // memberid must parse as a Guid; a value that does not parse is ignored rather
                // than rejected, and the listing is then not narrowed by member.
                if (context.Request.Query["memberid"].Any() && context.Request.Query["memberid"].First().HasValue() && Guid.TryParse(context.Request.Query["memberid"].First(), out Guid memberid))
                {
                    parameters.Add(new QueryParameter() { Field = nameof(API.Models.Content.Assignment.MemberId), Operator = QueryOperator.Is, Value = memberid });
                }

                // Members only see assignments whose StartDate has passed; back-office users also
                // see future ones.
                if (currentUser != null && currentUser is API.Models.User.Member)
                    parameters.Add(new QueryParameter() { Field = nameof(API.Models.Content.Assignment.StartDate), Operator = QueryOperator.LessThanOrEqual, Value = DateTime.UtcNow });
            }

            // exclude applies to every type. It is split on commas and each piece parsed as a
            // Guid; a piece that fails to parse becomes Guid.Empty instead of being dropped, so
            // "a,,b" yields three entries.
            if (context.Request.Query["exclude"].Any() && context.Request.Query["exclude"].First().HasValue())
            {
                parameters.Add(new QueryParameter() { Field = nameof(DataEntity.Id), Operator = QueryOperator.NotIn, Value = context.Request.Query["exclude"].First().Split(',').Select(e => Guid.TryParse(e, out Guid result) ? result : Guid.Empty).ToArray() });
            }

            // Finds every type from Assemblies.GetDataTypes that derives from type and carries a
            // MetaData attribute with HideFromLists set. IsSubclassOf is false for type itself, so
            // asking for a hidden type directly still lists it; only its hidden subtypes drop out
            // of a parent listing.
            var excludedTypes = Assemblies.GetDataTypes(Assemblies.GetAssemblies()).Where(t => t.IsSubclassOf(type) && t.GetCustomAttribute<API.Models.Attributes.MetaData>() != null && t.GetCustomAttribute<API.Models.Attributes.MetaData>().HideFromLists);
            // Each hidden subtype becomes its own NotContains entry on Type.
            foreach (var exType in excludedTypes)
                parameters.Add(new QueryParameter() { Type = exType, Operator = QueryOperator.NotContains });

            // Role checks run for any signed-in caller who is not a super admin; anonymous callers
            // and super admins skip them.
            if (!isSuper && currentUser != null)
            {
                // The caller's effective member roles: the MemberRoles of each UserRole they hold,
                // plus any MemberRole held directly; Union also drops repeats. This is a deferred
                // query, so it is evaluated again each time Any or Select reads it below.
                var userRoles = currentUser.Roles.Where(r => r is UserRole).SelectMany(r => ((UserRole)r).MemberRoles)
                    .Union(currentUser.Roles.Where(r => r is MemberRole).Select(r => (MemberRole)r));
                // This branch applies whenever the type implements IRoleBased. A user with no roles
                // matches no role, so sees only the records the other options let through.
                if (type.GetInterfaces().Any(i => i == typeof(IRoleBased)))
                {
                    // Ways to see a role-based record: it has no MemberRoles (only for Members or
                    // users with OpenAccess), it has one of the caller's roles, or, for Members
                    // only, there is an assignment of the course, of the article, or of a
                    // collection holding either. These assignment arms carry no StartDate check.
                    parameters.Add(new QueryParameter()
                    {
                        OrGroup = new List<QueryParameter>()
                    {
                        !(currentUser is API.Models.User.Member) && !((currentUser as API.Models.User.User)?.OpenAccess == true) ? null : new QueryParameter() { RelatedObject = typeof(MemberRole), RelatedOperator = RelatedOperator.IsEmpty, RelatedField = nameof(UserRole.MemberRoles) },
                        new QueryParameter() { RelatedObject = typeof(MemberRole), RelatedOperator = RelatedOperator.ContainsAny, RelatedField = nameof(UserRole.MemberRoles), RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(DataEntity.Id), Operator = QueryOperator.In, Value = userRoles.Select(r => r.Id.Value).ToArray() } } },
                        !(currentUser is API.Models.User.Member) || !(type == typeof(API.Models.Content.Course) || type.IsSubclassOf(typeof(API.Models.Content.Course))) ? null : new QueryParameter() { RelatedObject = typeof(API.Models.Content.Assignment), RelatedOperator = RelatedOperator.Has, Field = nameof(API.Models.Content.Assignment.Id), RelatedField = nameof(API.Models.Content.Assignment.CourseId), RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Content.Assignment.MemberId), Operator = QueryOperator.Is, Value = currentUser?.Id } } },
                        !(currentUser is API.Models.User.Member) || !(type == typeof(API.Models.Content.Article) || type.IsSubclassOf(typeof(API.Models.Content.Article))) ? null : new QueryParameter() { RelatedObject = typeof(API.Models.Content.Assignment), RelatedOperator = RelatedOperator.Has, Field = nameof(API.Models.Content.Assignment.Id), RelatedField = nameof(API.Models.Content.Assignment.ArticleId), RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Content.Assignment.MemberId), Operator = QueryOperator.Is, Value = currentUser?.Id } } },
                        !(currentUser is API.Models.User.Member) || !(type == typeof(API.Models.Content.Course) || type.IsSubclassOf(typeof(API.Models.Content.Course)) || type == typeof(API.Models.Content.Article) || type.IsSubclassOf(typeof(API.Models.Content.Article))) ? null : new QueryParameter() { RelatedObject = typeof(API.Models.Content.Collection), RelatedField = nameof(API.Models.Content.Collection.Items), RelatedOperator = RelatedOperator.Contains, RelatedParameters = new List<QueryParameter>() { new QueryParameter() { RelatedObject = typeof(API.Models.Content.Assignment), Field = nameof(API.Models.Content.Assignment.Id), RelatedField = nameof(API.Models.Content.Assignment.CollectionId), RelatedOperator = RelatedOperator.Has, RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(API.Models.Content.Assignment.MemberId), Operator = QueryOperator.Is, Value = currentUser?.Id } } } } },
                    }
                    });
                }
                else if ((currentUser is API.Models.User.User) && type == typeof(API.Models.User.Member) && userRoles.Any())
                {
                    // Only one branch of this chain runs, and the IRoleBased test comes first.
                    // Here a back-office user with roles sees members holding any of those roles
                    // through Member.Roles.
                    parameters.Add(new QueryParameter() { RelatedObject = typeof(MemberRole), RelatedOperator = RelatedOperator.ContainsAny, RelatedField = nameof(API.Models.User.Member.Roles), RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(DataEntity.Id), Operator = QueryOperator.In, Value = userRoles.Select(r => r.Id.Value).ToArray() } } });
                }
                else if (type == typeof(API.Models.User.User))
                {
                    // Non-super callers never see super admin users in a User listing.
                    parameters.Add(new QueryParameter() { Field = nameof(API.Models.User.User.SuperAdmin), Operator = QueryOperator.Is, Value = false });
                }
                else if (type == typeof(MemberRole) && userRoles.Any())
                {
                    // A non-super caller listing MemberRole sees only the roles they hold directly
                    // or reach through their UserRoles.
                    parameters.Add(new QueryParameter() { Field = nameof(DataEntity.Id), Operator = QueryOperator.In, Value = userRoles.Select(r => r.Id.Value).ToArray() });
                }
                else if (type == typeof(API.Models.Community.Post) && userRoles.Any())
                {
                    // Posts are checked through the topic that holds them, named by LineageField
                    // Topic.Posts, and either arm lets a post through. This adds to the
                    // visibility, filter and posts criteria above rather than replacing them.
                    parameters.Add(new QueryParameter()
                    {
                        OrGroup = new List<QueryParameter> {
                    new QueryParameter() { RelatedObject = typeof(MemberRole), RelatedOperator = RelatedOperator.TopicIsRole, RelatedField = nameof(UserRole.MemberRoles), LineageField = nameof(API.Models.Community.Topic.Posts) },
                    new QueryParameter() { RelatedObject = typeof(MemberRole), RelatedOperator = RelatedOperator.TopicContainsRole, RelatedField = nameof(UserRole.MemberRoles), LineageField = nameof(API.Models.Community.Topic.Posts), RelatedParameters = new List<QueryParameter>() { new QueryParameter() { Field = nameof(DataEntity.Id), Operator = QueryOperator.In, Value = userRoles.Select(r => r.Id.Value).ToArray() } } }
                }
                    });
                }
            }

            // The list may be empty, for example for a type with no branch, no exclude value, no
            // hidden subtypes and an anonymous or super admin caller.
            return parameters;
        }
    }
}
