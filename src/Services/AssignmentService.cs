/*
 * Creates, removes and lists assignments that link a member to a collection, course or article.
 * ProcessAssignments expands role selections into members through GetMembers, then either deletes
 * the members' matching assignments or saves one assignment per member and item through Assign.
 * The course and article variants wrap their input in an AssignItems and delegate to it.
 * ProcessAutoAssignments saves collection assignments for one member from the auto-assignment
 * records tied to that member's roles. GetAssignments merges a member's course and article
 * assignments from queries cached under per-user keys, adds completed items for history, keeps
 * complete or incomplete groups, and returns one page.
 */
using Garmerio.API.Models;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.User;
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Halide;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Garmerio.API.Services
{
    /// <summary>
    /// Implements IAssignmentService on top of the injected services; its only fields are those
    /// service references, so it keeps no per-call state between requests.
    /// </summary>
    public class AssignmentService : IAssignmentService
    {
        /// <summary>
        /// Runs the filtered queries for members, assignments and auto-assignment records.
        /// </summary>
        private readonly IUserService userService;
        /// <summary>
        /// Saves and deletes assignment entities.
        /// </summary>
        private readonly IEntityService entityService;
        /// <summary>
        /// Queries published courses and articles for GetAssignments.
        /// </summary>
        private readonly IPublishedEntityService publishedEntityService;
        /// <summary>
        /// Supplies a member's progress on a course; a completed progress counts toward a group
        /// being complete.
        /// </summary>
        private readonly ICourseStatusService statusService;
        /// <summary>
        /// Supplies a member's signature on an article; a non-null signature counts the article as
        /// complete.
        /// </summary>
        private readonly ISignatureService signatureService;
        /// <summary>
        /// Holds GetAssignments query results under per-user keys. This class reads and adds
        /// entries but never clears them, so later changes to assignments show in GetAssignments
        /// only once a cached entry is gone.
        /// </summary>
        private readonly ICacheService cacheService;

        /// <summary>
        /// Stores the injected services without null checks, so a missing service surfaces only
        /// when a method that uses it runs.
        /// </summary>
        public AssignmentService(
            IUserService userService, 
            IEntityService entityService, 
            IPublishedEntityService publishedEntityService, 
            ICourseStatusService statusService, 
            ISignatureService signatureService, 
            ICacheService cacheService)
        {
            this.userService = userService;
            this.entityService = entityService;
            this.publishedEntityService = publishedEntityService;
            this.statusService = statusService;
            this.signatureService = signatureService;
            this.cacheService = cacheService;
        }

        /// <summary>
        /// Merges explicitly chosen members with every member holding any of the given roles. Union
        /// removes duplicates using Member's default equality, so a member listed directly and also
        /// found by role collapses into one entry only if that equality treats the two instances as
        /// equal.
        /// </summary>
        private async Task<List<Member>> GetMembers(IEnumerable<MemberRole> roles, IEnumerable<Member> members)
        {
            var finalMembers = new List<Member>();

            // Explicit members are added first, so they stay ahead of role members in the result.
            finalMembers.AddRange(members);

            // The role query runs only when roles is non-empty, so an empty id list is never sent
            // as an EqOneOf filter.
            if (roles.Any())
            {
                EntityList<Member> roleMembers;

                // Asks for members whose Roles relation includes any selected role. The cast
                // assumes Content is an EntityList; any other list type throws
                // InvalidCastException.
                roleMembers = (EntityList<Member>)(await userService.GetAll<Member>(new List<QueryParameter>()
                {
                    new QueryParameter()
                    {
                        RelatedObject = typeof(MemberRole),
                        RelatedOperator = RelatedOperator.AndRelated,
                        RelatedField = "Roles",
                        RelatedParameters = new List<QueryParameter>()
                        {
                            new QueryParameter()
                            {
                                // Reads each role's Id through .Value, so every selected role
                                // needs an id.
                                Field = "Id",
                                Operator = QueryOperator.EqOneOf,
                                Value = roles.Select(r => r.Id.Value).ToArray()
                            }
                        }
                    },
                })).Content;

                // Union keeps explicit members first, appends role members not already present,
                // and also drops duplicates inside either list.
                finalMembers = finalMembers.Union(roleMembers).ToList();
            }

            return finalMembers;
        }

        /// <summary>
        /// Handles one bulk request: with Unassign set it deletes the members' existing assignments
        /// to the listed items; otherwise it saves one new assignment per member and item. If the
        /// member and role selection resolves to nobody, nothing is changed and true is returned.
        /// </summary>
        public async Task<bool> ProcessAssignments(AssignItems assign, Garmerio.Core.Models.User user)
        {
            var allSuccessful = true;
            // The due date is StartDate plus DaysToComplete; for example, day 1 with 14 days gives
            // day 15. Without DaysToComplete there is no due date. StartDate.Value is read only
            // when DaysToComplete is set, and in that case StartDate must be set or
            // InvalidOperationException is thrown.
            var dueDate = assign.DaysToComplete.HasValue
                            ? assign.StartDate.Value.AddDays(assign.DaysToComplete.Value)
                            : (DateTime?)null;

            // Resolves recipients once, so both branches act on the same member set, including
            // members reached only through roles.
            var members = await GetMembers(assign.MemberRoles, assign.Members);

            if (members.Any())
            {
                EntityList<Assignment> assignments;

                // Unassign works by query rather than by rebuilding assignments, so it removes
                // every stored assignment of these members that points at a listed item, whatever
                // start or due dates those assignments have.
                if (assign.Unassign)
                {
                    // The member filter sits beside an OrGroup of three item filters. An
                    // assignment is picked up when its member is listed and its collection, course
                    // or article id is among the selected ones.
                    var unassignResult = await userService.GetAll<Assignment>(new List<QueryParameter>()
                    {
                        new QueryParameter()
                        {
                            // Member ids come from the merged list, so recipients reached through
                            // roles are unassigned too.
                            Field = "MemberId",
                            Operator = QueryOperator.EqOneOf,
                            Value = members.Select(m => m.Id.Value).ToArray()
                        },
                        new QueryParameter()
                        {
                            OrGroup = new List<QueryParameter>
                            {
                                new QueryParameter()
                                {
                                    // Each item list becomes an id array even when it is empty.
                                    // Collections, Courses and Articles must not be null here, or
                                    // Select throws ArgumentNullException.
                                    Field = "CollectionId",
                                    Operator = QueryOperator.EqOneOf,
                                    Value = assign.Collections.Select(c => c.Id.Value).ToArray()
                                },
                                new QueryParameter()
                                {
                                    Field = "CourseId",
                                    Operator = QueryOperator.EqOneOf,
                                    Value = assign.Courses.Select(c => c.Id.Value).ToArray()
                                },
                                new QueryParameter()
                                {
                                    Field = "ArticleId",
                                    Operator = QueryOperator.EqOneOf,
                                    Value = assign.Articles.Select(c => c.Id.Value).ToArray()
                                }
                            }
                        }
                    });

                    assignments = (EntityList<Assignment>)unassignResult.Content;

                    // DeleteAll is skipped when nothing matched, so it is never called with an
                    // empty id array.
                    if (assignments.Any())
                    {
                        // Deletes all matched assignments by id in a single call.
                        await entityService.DeleteAll(assignments.Select(a => a.Id.Value).ToArray());
                    }
                }
                else
                {
                    // Assigns item by item and member by member, awaiting each save in turn. With
                    // 3 members, 2 collections and 1 course, this makes 9 sequential Save calls.
                    // No check for an existing assignment is made here.
                    foreach (var collection in assign.Collections)
                    {
                        foreach (var member in members)
                        {
                            // Each call sets exactly one of collection, course or article id.
                            // Every call shares the same start date, computed due date and day
                            // count, and passes the acting user's id.
                            await Assign(member.Id.Value, collection.Id.Value, null, null, assign.StartDate, dueDate, assign.DaysToComplete, user.Id);
                        }
                    }
                    // Same loop for courses; the course id is passed in the second item slot.
                    foreach (var course in assign.Courses)
                    {
                        foreach (var member in members)
                        {
                            await Assign(member.Id.Value, null, course.Id.Value, null, assign.StartDate, dueDate, assign.DaysToComplete, user.Id);
                        }
                    }
                    // Same loop for articles; the article id is passed in the third item slot.
                    foreach (var article in assign.Articles)
                    {
                        foreach (var member in members)
                        {
                            await Assign(member.Id.Value, null, null, article.Id.Value, assign.StartDate, dueDate, assign.DaysToComplete, user.Id);
                        }
                    }
                }
            }

            return allSuccessful;
        }

        /// <summary>
        /// ProcessAssignments for the courses of an AssignCourses.
        /// </summary>
        public Task<bool> ProcessCourseAssignments(AssignCourses assign, Garmerio.Core.Models.User user)
        {
            // Copies only members, roles, courses and dates; Collections, Articles and Unassign
            // are left at AssignItems' defaults.
            return ProcessAssignments(new AssignItems
            {
                MemberRoles = assign.MemberRoles,
                Members = assign.Members,
                Courses = assign.Courses,
                StartDate = assign.StartDate,
                DaysToComplete = assign.DaysToComplete
            }, user);
        }

        /// <summary>
        /// ProcessAssignments for the articles of an AssignArticles.
        /// </summary>
        public Task<bool> ProcessArticleAssignments(AssignArticles assign, Garmerio.Core.Models.User user)
        {
            // Copies only members, roles, articles and dates; Collections, Courses and Unassign
            // are left at AssignItems' defaults.
            return ProcessAssignments(new AssignItems
            {
                MemberRoles = assign.MemberRoles,
                Members = assign.Members,
                Articles = assign.Articles,
                StartDate = assign.StartDate,
                DaysToComplete = assign.DaysToComplete
            }, user);
        }

        /// <summary>
        /// Gives a member collection assignments from the auto-assignment records linked to any of
        /// the member's roles. The query also excludes matches on collections the member already
        /// has an assignment for. Returns at once for a member without roles, so no query is run
        /// with an empty role list; Roles itself must not be null.
        /// </summary>
        public async Task ProcessAutoAssignments(Member member)
        {
            if (!member.Roles.Any()) return;

            // Both parameters apply together: the first limits records by role, and the second
            // negates a match on already-assigned collections.
            var result = await userService.GetAll<AutoAssignment>(new List<QueryParameter>()
            {
                new QueryParameter()
                {
                    // Role filter: keeps records whose MemberRoles relation contains any of the
                    // member's role ids.
                    RelatedObject = typeof(MemberRole),
                    RelatedOperator = RelatedOperator.AndRelated,
                    RelatedField = "MemberRoles",
                    RelatedParameters = new List<QueryParameter>()
                    {
                        new QueryParameter()
                        {
                            Field = "Id",
                            Operator = QueryOperator.EqOneOf,
                            Value = member.Roles.Select(r => r.Id.Value).ToArray()
                        }
                    }
                },
                new QueryParameter()
                {
                    RelatedObject = typeof(Collection),
                    RelatedOperator = RelatedOperator.NOT,
                    RelatedField = "Collections",
                    RelatedParameters = new List<QueryParameter>()
                    {
                        new QueryParameter()
                        {
                            // Joins a collection's Id to Assignment.CollectionId for this member.
                            // Wrapped in the NOT parameter above, it keeps out collections the
                            // member already holds an assignment for.
                            RelatedObject = typeof(Assignment),
                            RelatedOperator = RelatedOperator.AND,
                            Field = "Id",
                            RelatedField = "CollectionId",
                            RelatedParameters = new List<QueryParameter>()
                            {
                                new QueryParameter()
                                {
                                    // Uses member.Id itself as the value, where the other filters
                                    // in this file unwrap ids with .Value.
                                    Field = "MemberId",
                                    Operator = QueryOperator.Eq,
                                    Value = member.Id
                                }
                            }
                        }
                    }
                }

            });

            var records = (EntityList<AutoAssignment>)result.Content;

            //
            // Auto assignments limited to new members only apply
            // if the member's account was created after the record
            //
            var applicableAutoAssignments = records.Where(a => !a.NewMembers || member.DateCreated.Value > a.DateCreated.Value);

            // The NewMembers test above is strict: a record created on day 5 applies to a member
            // created on day 6 but not to one created on day 5 or earlier. Records without
            // NewMembers apply regardless of creation time.
            foreach (var autoAssignment in applicableAutoAssignments)
            {
                // Only the record's collections are read, and each becomes its own assignment.
                foreach (var c in autoAssignment.Collections)
                {
                    // The start is today's UTC date at midnight, and the due date is that day plus
                    // DaysToComplete; 30 days gives a due date 30 days from today. A null
                    // DaysToComplete leaves no due date.
                    var assign = new Assignment()
                    {
                        MemberId = member.Id.Value,
                        CollectionId = c.Id.Value,
                        StartDate = DateTime.UtcNow.Date,
                        DaysToComplete = autoAssignment.DaysToComplete,
                        DueDate = autoAssignment.DaysToComplete != null 
                            ? DateTime.UtcNow.Date.AddDays(autoAssignment.DaysToComplete.Value) 
                            : (DateTime?)null
                    };

                    // Saves without the extra arguments that Assign passes to Save.
                    await entityService.Save(assign);
                }
            }
        }

        /// <summary>
        /// Saves one new assignment for a member. Callers in this class set exactly one of the
        /// three item ids. Every argument except memberId is optional, and 0 and userId are passed
        /// through to Save unchanged.
        /// </summary>
        public async Task Assign(Guid memberId, Guid? collectionId = null, Guid? courseId = null, Guid? articleId = null, DateTime? startDate = null, DateTime? dueDate = null, int? daysToComplete = null, Guid? userId = null)
        {
            var assign = new Assignment()
            {
                MemberId = memberId,
                CollectionId = collectionId,
                CourseId = courseId,
                ArticleId = articleId,
                StartDate = startDate,
                DueDate = dueDate,
                DaysToComplete = daysToComplete
            };

            await entityService.Save(assign, 0, userId);
        }

        /// <summary>
        /// Returns one page of a member's assignments for the given type. Courses and articles are
        /// each fetched with one query that returns items assigned directly or through a
        /// collection, with dates and collection details in AdditionalFields. Results are cached
        /// per user and type. For history, items the member completed outside a listed assignment
        /// are added. The merged list is then sorted, grouped and filtered on completion, and kept
        /// items are paged from start for total.
        /// </summary>
        public async Task<ListResult<Assignment>> GetAssignments(Garmerio.Core.Models.User user, string type = "current", int start = 0, int? total = null)
        {
            // Holds both courses and articles, so they are sorted and paged together.
            var assignments = new EntityList<Assignment>();
            // The key holds both the user id and the type, so current and history results are
            // cached separately; user U with type current uses
            // wtcache.courseassignments.U.current.
            var cacheKey = "wtcache." + string.Format("courseassignments.{0}.{1}", user.Id, type);
            ListResult<Course> courses;

            // A cached result is reused as is. The StartDate filters compare against UtcNow only
            // when the query runs, so a cached list keeps the set of assignments that had started
            // at that moment.
            if (cacheService.Exists(cacheKey))
            {
                courses = cacheService.Value<ListResult<Course>>(cacheKey);
            }
            else
            {
                // The first parameter chooses which courses appear. The next two carry
                // SelectFields whose aliases become the AdditionalFields keys read below: the
                // direct assignment's StartDate and DueDate, and the collection assignment's
                // dates, id and collection details under Collection-prefixed names.
                courses = await publishedEntityService.GetAll<Course>(new List<QueryParameter>()
                    {
                        new QueryParameter()
                        {
                            // Matches courses assigned to the member directly or through a
                            // collection that contains them, counting only assignments whose
                            // StartDate is not in the future.
                            OrGroup = new List<QueryParameter>()
                            {
                                new QueryParameter()
                                {
                                    // Direct branch: matches the course Id to Assignment.CourseId
                                    // for this member.
                                    RelatedObject = typeof(Assignment),
                                    RelatedOperator = RelatedOperator.AND,
                                    Field = "Id",
                                    RelatedField = "CourseId",
                                    RelatedParameters = new List<QueryParameter>()
                                    {
                                        new QueryParameter()
                                        {
                                            Field = "MemberId",
                                            Operator = QueryOperator.Eq,
                                            Value = user.Id.Value
                                        },
                                        new QueryParameter()
                                        {
                                            Field = "StartDate",
                                            Operator = QueryOperator.LessThanOrEqualTo,
                                            Value = DateTime.UtcNow
                                        }
                                    }
                                },
                                new QueryParameter()
                                {
                                    RelatedObject = typeof(Collection),
                                    RelatedField = "Items",
                                    RelatedOperator = RelatedOperator.EqOr,
                                    RelatedParameters = new List<QueryParameter>()
                                    {
                                        new QueryParameter()
                                        {
                                            // Collection branch: matches a collection that holds
                                            // the course in Items and whose Id equals an
                                            // Assignment.CollectionId for this member.
                                            RelatedObject = typeof(Assignment),
                                            RelatedOperator = RelatedOperator.AND,
                                            Field = "Id",
                                            RelatedField = "CollectionId",
                                            RelatedParameters = new List<QueryParameter>()
                                            {
                                                new QueryParameter()
                                                {
                                                    Field = "MemberId",
                                                    Operator = QueryOperator.Eq,
                                                    Value = user.Id.Value
                                                },
                                                new QueryParameter()
                                                {
                                                    Field = "StartDate",
                                                    Operator = QueryOperator.LessThanOrEqualTo,
                                                    Value = DateTime.UtcNow
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        },
                        new QueryParameter()
                        {
                            RelatedObject = typeof(Assignment),
                            RelatedOperator = RelatedOperator.NONE,
                            Field = "Id",
                            RelatedField = "CourseId",
                            RelatedParameters = new List<QueryParameter>()
                            {
                                new QueryParameter()
                                {
                                    // The same member and start-date filters are repeated here, so
                                    // the selected dates come from this member's started direct
                                    // assignment.
                                    Field = "MemberId",
                                    Operator = QueryOperator.Eq,
                                    Value = user.Id.Value
                                },
                                new QueryParameter()
                                {
                                    Field = "StartDate",
                                    Operator = QueryOperator.LessThanOrEqualTo,
                                    Value = DateTime.UtcNow
                                }
                            },
                            SelectFields = new Dictionary<string, string>()
                            {
                                { "StartDate", "StartDate" },
                                { "DueDate", "DueDate" }
                            }
                        },
                        new QueryParameter()
                        {
                            RelatedObject = typeof(Collection),
                            RelatedField = "Items",
                            RelatedOperator = RelatedOperator.OrRelated,
                            RelatedParameters = new List<QueryParameter>()
                            {
                                new QueryParameter()
                                {
                                    // The aliases keep the collection assignment's dates and id
                                    // apart from the direct assignment's StartDate and DueDate, so
                                    // both sets can be read from the same row.
                                    RelatedObject = typeof(Assignment),
                                    RelatedOperator = RelatedOperator.NONE,
                                    Field = "Id",
                                    RelatedField = "CollectionId",
                                    RelatedParameters = new List<QueryParameter>()
                                    {
                                        new QueryParameter()
                                        {
                                            Field = "MemberId",
                                            Operator = QueryOperator.Eq,
                                            Value = user.Id.Value
                                        },
                                        new QueryParameter()
                                        {
                                            Field = "StartDate",
                                            Operator = QueryOperator.LessThanOrEqualTo,
                                            Value = DateTime.UtcNow
                                        }
                                    },
                                    SelectFields = new Dictionary<string, string>()
                                    {
                                        { "StartDate", "CollectionStartDate" },
                                        { "DueDate", "CollectionDueDate" },
                                        { "Id", "CollectionAssignmentId" }
                                    }
                                }
                            },
                            SelectFields = new Dictionary<string, string>()
                            {
                                { "Id", "CollectionId" },
                                { "Name", "CollectionName" },
                                { "Title", "CollectionTitle" },
                                { "Subtitle", "CollectionSubtitle" }
                            }
                        },
                    }, new ListSettings()
                    {
                        UseListMode = true
                    });

                // Caches the whole result rather than a page, because paging happens after courses
                // and articles are merged.
                cacheService.AddPermanent(cacheKey, courses);
            }

            // Turns each course row into an assignment view. Collection dates win over direct
            // dates whenever they are present: a course due on day 20 directly and day 10 through
            // a collection shows day 10.
            foreach (var course in courses.Content)
            {
                // A collection sort order, when present, replaces the course's own SortOrder,
                // which is used as a later sort key.
                if (course.AdditionalFields["CollectionSortOrder"] != null)
                    course.SortOrder = (int)course.AdditionalFields["CollectionSortOrder"];

                // Collection id and names are filled only when the row carries a collection
                // assignment id. A row without one is later grouped on its own item id. Progress
                // is fetched per course in turn.
                assignments.Add(new Assignment()
                {
                    StartDate = course.AdditionalFields["CollectionStartDate"] == null ? (DateTime?)course.AdditionalFields["StartDate"] : (DateTime?)course.AdditionalFields["CollectionStartDate"],
                    DueDate = course.AdditionalFields["CollectionDueDate"] == null ? (DateTime?)course.AdditionalFields["DueDate"] : (DateTime?)course.AdditionalFields["CollectionDueDate"],
                    Progress = await statusService.GetCourseProgress(user.Id.Value, course.Id.Value),
                    Item = course,
                    CollectionId = course.AdditionalFields["CollectionAssignmentId"] == null || course.AdditionalFields["CollectionId"] == null ? (Guid?)null : (Guid)course.AdditionalFields["CollectionId"],
                    CollectionName = course.AdditionalFields["CollectionAssignmentId"] == null ? null : course.AdditionalFields["CollectionName"] == null ? null : course.AdditionalFields["CollectionName"].ToString(),
                    CollectionTitle = course.AdditionalFields["CollectionAssignmentId"] == null ? null : course.AdditionalFields["CollectionTitle"] == null ? null : course.AdditionalFields["CollectionTitle"].ToString(),
                    CollectionSubtitle = course.AdditionalFields["CollectionAssignmentId"] == null ? null : course.AdditionalFields["CollectionSubtitle"] == null ? null : course.AdditionalFields["CollectionSubtitle"].ToString(),
                    MemberId = user.Id.Value
                });
            }

            // History also lists courses on which the member has a CourseProgress record, even
            // without a started assignment.
            if (type == "history")
            {
                // Completions are keyed by user only, because this query does not depend on type.
                cacheKey = "wtcache." + string.Format("coursecompletions.{0}", user.Id);

                ListResult<Course> completedCourses;

                if (cacheService.Exists(cacheKey))
                {
                    completedCourses = cacheService.Value<ListResult<Course>>(cacheKey);
                }
                else
                {
                    completedCourses = await publishedEntityService.GetAll<Course>((new List<QueryParameter>()
                    {
                        new QueryParameter()
                        {
                            // Joins the course Id to CourseProgress.CourseId for this member.
                            RelatedObject = typeof(CourseProgress),
                            RelatedOperator = RelatedOperator.AND,
                            Field = "Id",
                            RelatedField = "CourseId",
                            RelatedParameters = new List<QueryParameter>()
                            {
                                new QueryParameter()
                                {
                                    Field = "MemberId",
                                    Operator = QueryOperator.Eq,
                                    Value = user.Id.Value
                                }
                            }
                        }
                    }), new ListSettings()
                    {
                        UseListMode = true
                    });

                    // Cached permanently, like the assignment lists.
                    cacheService.AddPermanent(cacheKey, completedCourses);
                }

                // Courses already listed from assignments are skipped by item id. Each remaining
                // course takes its completion date as DueDate, so history sorts it by when it was
                // finished. These rows have no CollectionId, so each forms its own group.
                foreach (var course in completedCourses.Content)
                {
                    // Scans the whole list for each completed course, so this step grows with
                    // assignments times completions.
                    if (!assignments.Any(a => a.Item.Id == course.Id))
                    {
                        // The returned progress must be non-null here, because its DateCompleted
                        // is read directly.
                        var progress = await statusService.GetCourseProgress(user.Id.Value, course.Id.Value);

                        assignments.Add(new Assignment()
                        {
                            DueDate = progress.DateCompleted,
                            Progress = progress,
                            Item = course,
                            MemberId = user.Id.Value
                        });
                    }
                }
            }

            // Articles follow the course pattern, with signatures in place of progress; the key
            // again holds both user and type.
            cacheKey = "wtcache." + string.Format("articleassignments.{0}.{1}", user.Id, type);

            ListResult<Article> articles;

            if (cacheService.Exists(cacheKey))
            {
                articles = cacheService.Value<ListResult<Article>>(cacheKey);
            }
            else
            {
                // Same query shape as for courses, joining on Assignment.ArticleId instead of
                // CourseId.
                articles = await publishedEntityService.GetAll<Article>(new List<QueryParameter>()
                    {
                        new QueryParameter()
                        {
                            OrGroup = new List<QueryParameter>()
                            {
                                new QueryParameter()
                                {
                                    // Direct branch: matches the article Id to
                                    // Assignment.ArticleId for this member.
                                    RelatedObject = typeof(Assignment),
                                    RelatedOperator = RelatedOperator.AND,
                                    Field = "Id",
                                    RelatedField = "ArticleId",
                                    RelatedParameters = new List<QueryParameter>()
                                    {
                                        new QueryParameter()
                                        {
                                            Field = "MemberId",
                                            Operator = QueryOperator.Eq,
                                            Value = user.Id.Value
                                        },
                                        new QueryParameter()
                                        {
                                            Field = "StartDate",
                                            Operator = QueryOperator.LessThanOrEqualTo,
                                            Value = DateTime.UtcNow
                                        }
                                    }
                                },
                                new QueryParameter()
                                {
                                    RelatedObject = typeof(Collection),
                                    RelatedField = "Items",
                                    RelatedOperator = RelatedOperator.EqOr,
                                    RelatedParameters = new List<QueryParameter>()
                                    {
                                        new QueryParameter()
                                        {
                                            // Collection branch: matches a collection holding the
                                            // article whose Id equals this member's
                                            // Assignment.CollectionId.
                                            RelatedObject = typeof(Assignment),
                                            RelatedOperator = RelatedOperator.AND,
                                            Field = "Id",
                                            RelatedField = "CollectionId",
                                            RelatedParameters = new List<QueryParameter>()
                                            {
                                                new QueryParameter()
                                                {
                                                    Field = "MemberId",
                                                    Operator = QueryOperator.Eq,
                                                    Value = user.Id.Value
                                                },
                                                new QueryParameter()
                                                {
                                                    Field = "StartDate",
                                                    Operator = QueryOperator.LessThanOrEqualTo,
                                                    Value = DateTime.UtcNow
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        },
                        new QueryParameter()
                        {
                            RelatedObject = typeof(Assignment),
                            RelatedOperator = RelatedOperator.NONE,
                            Field = "Id",
                            RelatedField = "ArticleId",
                            RelatedParameters = new List<QueryParameter>()
                            {
                                new QueryParameter()
                                {
                                    Field = "MemberId",
                                    Operator = QueryOperator.Eq,
                                    Value = user.Id.Value
                                },
                                new QueryParameter()
                                {
                                    Field = "StartDate",
                                    Operator = QueryOperator.LessThanOrEqualTo,
                                    Value = DateTime.UtcNow
                                }
                            },
                            SelectFields = new Dictionary<string, string>()
                            {
                                { "StartDate", "StartDate" },
                                { "DueDate", "DueDate" }
                            }
                        },
                        new QueryParameter()
                        {
                            RelatedObject = typeof(Collection),
                            RelatedField = "Items",
                            RelatedOperator = RelatedOperator.OrRelated,
                            RelatedParameters = new List<QueryParameter>()
                            {
                                new QueryParameter()
                                {
                                    // Collection aliases, as for courses, keep collection dates
                                    // and id apart from the direct assignment's.
                                    RelatedObject = typeof(Assignment),
                                    RelatedOperator = RelatedOperator.NONE,
                                    Field = "Id",
                                    RelatedField = "CollectionId",
                                    RelatedParameters = new List<QueryParameter>()
                                    {
                                        new QueryParameter()
                                        {
                                            Field = "MemberId",
                                            Operator = QueryOperator.Eq,
                                            Value = user.Id.Value
                                        },
                                        new QueryParameter()
                                        {
                                            Field = "StartDate",
                                            Operator = QueryOperator.LessThanOrEqualTo,
                                            Value = DateTime.UtcNow
                                        }
                                    },
                                    SelectFields = new Dictionary<string, string>()
                                    {
                                        { "StartDate", "CollectionStartDate" },
                                        { "DueDate", "CollectionDueDate" },
                                        { "Id", "CollectionAssignmentId" }
                                    }
                                }
                            },
                            SelectFields = new Dictionary<string, string>()
                            {
                                { "Id", "CollectionId" },
                                { "Name", "CollectionName" },
                                { "Title", "CollectionTitle" },
                                { "Subtitle", "CollectionSubtitle" }
                            }
                        },
                    }, new ListSettings()
                    {
                        UseListMode = true
                    });

                // Caches the full article result before paging.
                cacheService.AddPermanent(cacheKey, articles);
            }

            // As with courses, collection dates and sort order override the article's own values.
            foreach (var article in articles.Content)
            {
                if (article.AdditionalFields["CollectionSortOrder"] != null)
                    article.SortOrder = (int)article.AdditionalFields["CollectionSortOrder"];

                // The fetched Signature is what later decides completion; a non-null value counts
                // the article as done.
                assignments.Add(new Assignment()
                {
                    StartDate = article.AdditionalFields["CollectionStartDate"] == null ? (DateTime?)article.AdditionalFields["StartDate"] : (DateTime?)article.AdditionalFields["CollectionStartDate"],
                    DueDate = article.AdditionalFields["CollectionDueDate"] == null ? (DateTime?)article.AdditionalFields["DueDate"] : (DateTime?)article.AdditionalFields["CollectionDueDate"],
                    Signature = await signatureService.GetSignature(article.Id.Value, user.Id.Value),
                    Item = article,
                    CollectionId = article.AdditionalFields["CollectionAssignmentId"] == null || article.AdditionalFields["CollectionId"] == null ? (Guid?)null : (Guid)article.AdditionalFields["CollectionId"],
                    CollectionName = article.AdditionalFields["CollectionAssignmentId"] == null ? null : article.AdditionalFields["CollectionName"] == null ? null : article.AdditionalFields["CollectionName"].ToString(),
                    CollectionTitle = article.AdditionalFields["CollectionAssignmentId"] == null ? null : article.AdditionalFields["CollectionTitle"] == null ? null : article.AdditionalFields["CollectionTitle"].ToString(),
                    CollectionSubtitle = article.AdditionalFields["CollectionAssignmentId"] == null ? null : article.AdditionalFields["CollectionSubtitle"] == null ? null : article.AdditionalFields["CollectionSubtitle"].ToString(),
                    MemberId = user.Id.Value
                });
            }

            // History also lists articles the member has signed, even without a started
            // assignment.
            if (type == "history")
            {
                // Keyed by user only, because the query does not depend on type.
                cacheKey = "wtcache." + string.Format("articlecompletions.{0}", user.Id);

                ListResult<Article> completedArticles;

                if (cacheService.Exists(cacheKey))
                {
                    completedArticles = cacheService.Value<ListResult<Article>>(cacheKey);
                }
                else
                {
                    completedArticles = await publishedEntityService.GetAll<Article>((new List<QueryParameter>()
                    {
                        new QueryParameter()
                        {
                            // Joins the article Id to Signature.EntityId for this member.
                            RelatedObject = typeof(Signature),
                            RelatedOperator = RelatedOperator.AND,
                            Field = "Id",
                            RelatedField = "EntityId",
                            RelatedParameters = new List<QueryParameter>()
                            {
                                new QueryParameter()
                                {
                                    Field = "MemberId",
                                    Operator = QueryOperator.Eq,
                                    Value = user.Id.Value
                                }
                            }
                        }
                    }), new ListSettings()
                    {
                        UseListMode = true
                    });

                    cacheService.AddPermanent(cacheKey, completedArticles);
                }

                // Signed articles not already listed are added, with their signing date as DueDate
                // so history sorts them by when they were signed.
                foreach (var article in completedArticles.Content)
                {
                    if (!assignments.Any(a => a.Item.Id == article.Id))
                    {
                        // The returned signature must be non-null here, because DateSigned is read
                        // directly.
                        var signature = await signatureService.GetSignature(article.Id.Value, user.Id.Value);

                        assignments.Add(new Assignment()
                        {
                            DueDate = signature.DateSigned,
                            Signature = signature,
                            Item = article,
                            MemberId = user.Id.Value
                        });
                    }
                }
            }

            // pageAssignments collects the returned page, keptCount counts every kept item seen so
            // far, and lastDate is the due date of the last kept item.
            var pageAssignments = new EntityList<Assignment>();
            var keptCount = 0;
            // Starts at DateTime.MinValue rather than null, so a null DueDate on the first kept
            // item is not treated as a tie with a previous one.
            var lastDate = new DateTime?(DateTime.MinValue);

            // Current sorts the soonest due date first, with undated items last. Other types sort
            // the latest due date first, again with undated items last. Ties are broken by
            // collection name, with unnamed items keyed as zzz so they follow most names, then by
            // SortOrder, then by ItemName.
            foreach (var assignment in (type == "current" 
                ? assignments.OrderBy(a => a.DueDate ?? DateTime.MaxValue).ThenBy(a => a.CollectionName ?? "zzz").ThenBy(a => a.Item.SortOrder).ThenBy(a => a.ItemName)
                : assignments.OrderByDescending(a => a.DueDate ?? DateTime.MinValue).ThenBy(a => a.CollectionName ?? "zzz").ThenBy(a => a.Item.SortOrder).ThenBy(a => a.ItemName)))
            {
                // An item's group is every entry sharing its collection id; for an item outside a
                // collection, it is the entries for the same item id. A collection of 3 courses
                // with 2 finished is incomplete, so all 3 stay in current and none appear in
                // history.
                var groupItems = assignments.Where(a => (a.CollectionId != null && a.CollectionId == assignment.CollectionId) || a.CollectionId == null && a.Item.Id == assignment.Item.Id);
                // A group is complete when every entry has completed progress or a signature. The
                // group always contains the item itself, so the count is at least one.
                var completed = groupItems.Count(a => (a.Progress != null && a.Progress.Completed) || a.Signature != null) == groupItems.Count();
                // An item joins the page once start kept items have passed, and until start +
                // total kept items are reached, or indefinitely without total. After that, items
                // sharing the last kept due date still join so a tie is not split: start 0 and
                // total 2 with due dates 1, 2, 2, 3 keeps the first three.
                var inTotals = keptCount >= start && (lastDate == assignment.DueDate || !total.HasValue || keptCount < start + total);

                // The current list keeps only groups that are not complete. Any other type keeps
                // only complete groups. keptCount and lastDate move only for kept items, so paging
                // counts kept items and never skipped ones.
                if (type == "current" && !completed)
                {
                    if (inTotals) pageAssignments.Add(assignment);
                    lastDate = assignment.DueDate;
                    keptCount++;
                }
                else if (type != "current" && completed)
                {
                    if (inTotals) pageAssignments.Add(assignment);
                    lastDate = assignment.DueDate;
                    keptCount++;
                }
            }

            // TotalResults is the count of kept items across all pages, while Content holds only
            // this page, so a caller can work out page counts from it.
            return new ListResult<Assignment>()
            {
                TotalResults = keptCount,
                Content = pageAssignments
            };
        }
    }
}
