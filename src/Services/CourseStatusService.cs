/*
 * Works out a member's progress through a course tree and which parts of it they may open, keeping
 * results in a cache service. Outlines are loaded through a content service and cached for a day.
 * Helpers walk the tree of CourseContent nodes in SortOrder to flatten it, find nodes, parents and
 * neighbours, and sum units, quizzes and completion times. Completion counts come from
 * LessonProgress records fetched through the entity service, and IsContentAccessible combines them
 * with the course's Gated and MustCompleteLessons flags. Progress and session records are saved
 * through the entity service and then written to the cache with no expiry, so later reads by the
 * same key skip the query.
 */
using Garmerio.API.Models.Content;
using Garmerio.API.Models.User;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Halide;
using NUglify.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using User = Garmerio.Core.Models.User;

namespace Garmerio.API.Services
{
    public class CourseStatusService : ICourseStatusService
    {
        /// <summary>
        /// Loads and saves progress and session records, queried by field name and value.
        /// </summary>
        private readonly IEntityService entityService;
        /// <summary>
        /// Holds outlines, neighbour lookups and lesson lists for a day, and progress and session
        /// records with no expiry, under keys that start with wtcache.
        /// </summary>
        private readonly ICacheService CacheService;

        public CourseStatusService(IEntityService entityService, ICacheService CacheService)
        {
            this.entityService = entityService;
            this.CacheService = CacheService;
        }

        /// <summary>
        /// Returns the cached outline when there is one. Otherwise it loads the course with its
        /// full hierarchy and lessons, strips disabled units when the service serves published
        /// content, and caches the result for a day. A null course is returned without caching, so
        /// the next call queries again.
        /// </summary>
        public async Task<Course> GetCourseOutline(Guid courseId, Guid memberId, IContentService service)
        {
            // The suffix keeps published and unpublished outlines of the same course under
            // separate keys. memberId plays no part in the key, so one outline is shared by every
            // member.
            var key = $"wtcache.outline-{courseId}{(service is IPublishedService ? "-published" : string.Empty)}";
            var c = CacheService.Value<Course>(key);
            if (c != null)
            {
                return c;
            }

            var course = await service.GetById<Course>(courseId, hierarchyDepth: 99, includes: new[] { typeof(Lesson) });
            if (course != null)
            {
                if (service is IPublishedService)
                {
                    CourseContent content = course;
                    // Runs on the same object that is then cached, so the published outline in the
                    // cache already lacks disabled units.
                    RemoveDisabledUnits(ref content);
                }
                CacheService.Add(key, course, DateTime.Now.AddDays(1));
            }
            return course;
        }

        /// <summary>
        /// Walks the tree depth first and, in each lesson it meets, removes every unit whose
        /// Disabled flag is set, changing the nodes in place.
        /// </summary>
        public void RemoveDisabledUnits(ref CourseContent content)
        {
            if (content is Lesson lesson)
            {
                // ToList copies the matches first, so the Units collection isn't changed while it
                // is being enumerated.
                lesson.Units.Where(u => u.Disabled).ToList().ForEach(u => lesson.Units.Remove(u));
            }

            for (int i = 0; i < content.Children.Count(); i++)
            {
                CourseContent child = content.Children.ElementAt(i);
                RemoveDisabledUnits(ref child);
            }
        }

        /// <summary>
        /// Decides whether the node with itemId is open to the user by walking that node's siblings
        /// in SortOrder. In an ungated course every node is open. In a gated course a node opens
        /// only when the node before it is complete enough: with MustCompleteLessons the previous
        /// PercentComplete must be 1 or more, otherwise anything above 0 is enough.
        /// </summary>
        public async Task<bool> IsContentAccessible(Course course, Guid itemId, User user)
        {
            // The counts below are per member, so they are set on a copy, not on the cached outline.
            course = Objects.Clone(course);
            CourseContent previousChild = null;
            var parent = await GetParent(course, itemId);
            if (parent == null)
            {
                return true; // if there's no parent, then it is the root content (which is always accessible)
            }
            foreach (var child in parent.Children.OrderBy(c => c.SortOrder))
            {
                // The first sibling has no previousChild, so in a gated course it falls through to
                // the branches below. Each later sibling is judged on the one before it.
                if (!course.Gated || previousChild != null && ((course.MustCompleteLessons && previousChild.PercentComplete >= 1) || (!course.MustCompleteLessons && previousChild.PercentComplete > 0)))
                {
                    child.Accessible = true;
                }
                else if (previousChild != null)
                {
                    child.Accessible = false;
                }
                else
                {
                    // If the accessible variable hasn't been set by now, it's the first item we're checking at this depth, so we have to check the matching item at the parent level before this one
                    var previousSibling = await GetPrevContent(course, child.Id.Value);
                    // GetPrevContent looks backwards through the whole flattened course, so the
                    // node checked may sit in another branch. When nothing precedes the child,
                    // Accessible keeps whatever value it already had on the copy.
                    if (previousSibling != null)
                    {
                        if (previousSibling is Course) // the course will always be accessible so there is no reason to check certain conditions
                        {
                            child.Accessible = true;
                        }
                        else
                        {
                            // Passing true counts only the previous lesson's own units, not those
                            // of its descendants. For example, 2 completed out of 4 gives 0.5,
                            // which opens the child only when MustCompleteLessons is off.
                            var percentComplete = await GetPercentComplete(course, previousSibling.Id.Value, user, true);
                            child.Accessible = course.MustCompleteLessons && percentComplete >= 1 || (!course.MustCompleteLessons && percentComplete > 0);
                        }
                    }
                }

                // Returns before unit counts are filled in for the target, so only the siblings
                // before it get TotalUnits and CompletedUnits set on the copy.
                if (child.Id.Value == itemId)
                {
                    return child.Accessible;
                }

                // The counts are filled in before this child becomes previousChild for the next
                // pass of the loop.
                child.TotalUnits = await GetNumUnits(child);
                child.CompletedUnits = await GetNumUnitsCompleted(course.Id.Value, child, user);
                // Progress records can list more completed units than the node now holds, for
                // example 5 against 4, so the count is clamped to the total.
                if (child.CompletedUnits > child.TotalUnits)
                {
                    child.CompletedUnits = child.TotalUnits; // don't like this, but it's the easiest way to ensure we don't display stale data
                }
                previousChild = child;
            }

            return false;
        }

        /// <summary>
        /// Returns the first lesson with at least one unit that comes after currentId in the
        /// course's depth-first order, skipping containers and empty lessons. It returns null when
        /// currentId is not in the course or nothing after it qualifies. A hit is cached for a day
        /// under a key built from currentId alone.
        /// </summary>
        public async Task<CourseContent> GetNextContent(Course course, Guid currentId)
        {
            var key = $"wtcache.nextlesson-{currentId.ToString()}";
            var c = CacheService.Value<CourseContent>(key);
            if (c != null)
            {
                return c;
            }
            
            var flatList = await EnumerateContent(course);

            if (flatList.Any(c => c.Id == currentId))
            {
                // Pairs each item with its position so the index of currentId can be read from the
                // first match.
                var index = flatList.Select((item, index) => new {item, index})
                    .First(c => c.item.Id == currentId).index;

                // An index on the last item means nothing follows it.
                if (index < flatList.Count() - 1)
                {
                    for (var i = index + 1; i < flatList.Count(); i++)
                    {
                        var item = flatList.ElementAt(i);
                        if (item is Lesson lesson && lesson.Units.Count() > 0)
                        {
                            CacheService.Add(key, item, DateTime.Now.AddDays(1));
                            return item;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Searches backwards in the same way as GetNextContent, but here the Course itself also
        /// qualifies. So, when a course is passed as the root, the first lesson's previous content
        /// is the course.
        /// </summary>
        public async Task<CourseContent> GetPrevContent(Course course, Guid currentId)
        {
            var key = $"wtcache.prevlesson-{currentId.ToString()}";
            var c = CacheService.Value<CourseContent>(key);
            if (c != null)
            {
                return c;
            }

            var flatList = await EnumerateContent(course);

            if (flatList.Any(c => c.Id == currentId))
            {
                var index = flatList.Select((item, index) => new { item, index })
                    .First(c => c.item.Id == currentId).index;

                if (index > 0)
                {
                    for (var i = index - 1; i >= 0; i--)
                    {
                        var item = flatList.ElementAt(i);
                        if (item is Course || (item is Lesson lesson && lesson.Units.Count() > 0))
                        {
                            CacheService.Add(key, item, DateTime.Now.AddDays(1));
                            return item;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Adds the lesson's CompletionTime, counting a missing value as 0, to the totals of all
        /// descendants. For example, a node with no time of its own holding lessons of 10 and 15
        /// gives 25.
        /// </summary>
        public async Task<int> SumCompletionTimes(CourseContent item)
        {
            var completionTime = 0;
            if (item is Lesson lesson)
            {
                completionTime += lesson.CompletionTime.GetValueOrDefault();
            }

            foreach (var child in item.Children)
            {
                completionTime += await SumCompletionTimes(child);
            }

            return completionTime;
        }

        /// <summary>
        /// Totals the completion time of the subtree rooted at itemId.
        /// </summary>
        public async Task<int> GetCompletionTime(Course course, Guid itemId)
        {
            var contentItem = await FindContentItemInCourse(course, itemId);
            return await SumCompletionTimes(contentItem);
        }

        /// <summary>
        /// Depth-first search that checks a node before its children and returns the first match.
        /// It returns null when no node in the subtree has idToFind.
        /// </summary>
        public async Task<CourseContent> FindContentItemInCourse(CourseContent currentItem, Guid idToFind)
        {
            if (currentItem.Id == idToFind)
            {
                return currentItem;
            }

            CourseContent contentItem = null;
            foreach (var item in currentItem.Children)
            {
                contentItem = await FindContentItemInCourse(item, idToFind);
                if (contentItem != null)
                {
                    return contentItem;
                }
            }

            return contentItem;
        }

        /// <summary>
        /// Flattens the tree in pre-order, each node before its children, with siblings in
        /// SortOrder. For example, a course C with children A (SortOrder 2) and B (SortOrder 1),
        /// where B holds B1, gives C, B, B1, A. GetNextContent and GetPrevContent step through this
        /// order.
        /// </summary>
        public async Task<List<CourseContent>> EnumerateContent(CourseContent item, int count = 0)
        {
            var content = new List<CourseContent> { item };
            foreach (var child in item.Children.OrderBy(c => c.SortOrder))
            {
                var childList = await EnumerateContent(child, count + 1);
                count += childList.Count;
                content.AddRange(childList);
            }

            return content;
        }

        /// <summary>
        /// Filters the flattened subtree down to lessons, including item itself when it is a
        /// lesson, and caches the list for a day keyed by item's Id.
        /// </summary>
        public async Task<List<CourseContent>> EnumerateLessons(CourseContent item)
        {
            var key = $"wtcache.lessons-{item.Id}";
            var result = CacheService.Value<List<CourseContent>>(key);
            if (result != null)
            {
                return result;
            }
            
            var list = await EnumerateContent(item);

            result = list.Where(c => c is Lesson).ToList();
            CacheService.Add(key, result, DateTime.Now.AddDays(1));

            return result;
        }

        /// <summary>
        /// Counts QuizUnit units in item, when it is a lesson, and in all its descendants.
        /// </summary>
        public async Task<int> GetNumQuizzes(CourseContent item)
        {
            var numQuizzes = 0;
            if (item is Lesson lesson)
            {
                numQuizzes = lesson.Units.Where(u => u is QuizUnit).Count();
            }

            foreach (var child in item.Children)
            {
                numQuizzes += await GetNumQuizzes(child);
            }

            return numQuizzes;
        }

        /// <summary>
        /// With singleContent set, only item's own units are counted, so a node that is not a
        /// lesson returns 0. Otherwise the units of every descendant lesson are added.
        /// </summary>
        public async Task<int> GetNumUnits(CourseContent item, bool singleContent = false)
        {
            var numUnits = 0;
            if (item is Lesson lesson)
            {
                numUnits = lesson.Units.Count();
            }

            if (singleContent)
            {
                return numUnits;
            }

            foreach (var child in item.Children)
            {
                numUnits += await GetNumUnits(child);
            }

            return numUnits;
        }

        /// <summary>
        /// Sums the lengths of CompletedUnits across the user's LessonProgress records for this
        /// course. With singleContent only records for item itself count; otherwise records for any
        /// lesson in item's subtree count. Users that are not a Member get 0, though their progress
        /// is still fetched first.
        /// </summary>
        public async Task<int> GetNumUnitsCompleted(Guid courseId, CourseContent item, User user, bool singleContent = false)
        {
            var numCompleted = 0;
            var progress = await GetCourseLessonProgress(user.Id.Value, courseId);
            if (user is Member)
            {
                if (singleContent)
                {
                    if (item is Lesson lesson)
                    {
                        numCompleted = progress.Where(p => p.LessonId == lesson.Id.Value).Sum(l => l.CompletedUnits.Length);
                    }
                }
                else
                {
                    var childLessons = await EnumerateLessons(item);
                    numCompleted = progress.Where(p => childLessons.Any(l => l.Id.Value == p.LessonId)).Sum(p => p.CompletedUnits.Length);
                }
            }
            
            return numCompleted;
        }

        /// <summary>
        /// Returns completed units over total units for itemId as a fraction from 0 to 1. For
        /// example, 3 of 4 gives 0.75, 5 of 4 is clamped to 4 and gives 1, and a node with no units
        /// gives 0 instead of dividing by zero. Non-members and ids not found in the course also
        /// get 0.
        /// </summary>
        public async Task<double> GetPercentComplete(Course course, Guid itemId, User user, bool singleContent = false)
        {
            var percentComplete = 0d;
            if (user is Member member)
            {
                var contentItem = await FindContentItemInCourse(course, itemId);
                if (contentItem != null)
                {
                    var numUnits = await GetNumUnits(contentItem, singleContent);
                    var completedUnits = await GetNumUnitsCompleted(course.Id.Value, contentItem, member, singleContent);
                    if (completedUnits > numUnits)
                    {
                        completedUnits = numUnits; // don't like this, but it's the easiest way to ensure we don't display stale data
                    }
                    if (numUnits > 0)
                    {
                        percentComplete = (double) completedUnits / numUnits;
                    }
                }
            }

            return percentComplete;
        }

        /// <summary>
        /// Returns the node whose direct children include childId, searching depth first. It
        /// returns null when childId is the root itself or is not in the tree.
        /// </summary>
        public async Task<CourseContent> GetParent(CourseContent currentItem, Guid childId)
        {
            if (currentItem.Id == childId)
            {
                return null; // if the root content has the childId, then it's the root content
            }

            if (currentItem.Children.Any(c => c.Id.Value == childId))
            {
                return currentItem; // the parent has been found
            }

            CourseContent contentItem = null;
            foreach (var item in currentItem.Children)
            {
                contentItem = await GetParent(item, childId);
                if (contentItem != null)
                {
                    break;
                }
            }

            return contentItem;
        }

        /// <summary>
        /// Finds the node just before item among its siblings in SortOrder. When item is first, it
        /// climbs to the parent and looks for the parent's previous sibling instead, until it
        /// reaches the course. For example, the first lesson of a second module yields the first
        /// module, and the first lesson of the first module yields the course.
        /// </summary>
        public async Task<CourseContent> GetPreviousSibling(CourseContent item, Course course)
        {
            if (item is Course) // if it's the course, there is no previous sibling
            {
                return item;
            }

            var currentId = item.Id.Value;
            CourseContent sibling = null; // we need to use while / do while because we might need to traverse up the hierarchy a few levels to find a sibling in a previous lesson
            do
            {
                var parent = await GetParent(course, currentId);
                if (parent == null)
                {
                    // Reached when currentId is not under course, so null is returned.
                    break;
                }

                var siblings = parent.Children.OrderBy(c => c.SortOrder);
                var index = -1;
                for (int i = 0; i < siblings.Count(); i++)
                {
                    if (siblings.ElementAt(i).Id.Value == currentId)
                    {
                        index = i;
                        break;
                    }
                }

                if (index > 0)
                {
                    sibling = siblings.ElementAt(index - 1);
                }
                else if (parent is Course) // if it's the course, there is no previous sibling
                {
                    sibling = parent;
                }

                currentId = parent.Id.Value;
            } while (sibling == null);

            return sibling;
        }

        /// <summary>
        /// Reads a member's progress on one course from the cache or, failing that, the first
        /// matching record from the entity service. That record is then cached with no expiry even
        /// when no record matched.
        /// </summary>
        public async Task<CourseProgress> GetCourseProgress(Guid memberId, Guid courseId)
        {
            var key = $"wtcache.courseprogress-{memberId}-{courseId}";
            if (CacheService.Exists(key))
            {
                return CacheService.Value<CourseProgress>(key);
            }

            var results = await entityService.GetAll<CourseProgress>(new List<QueryParameter> {
                        new QueryParameter { Field = "MemberId", Value = memberId },
                        new QueryParameter { Field = "CourseId", Value = courseId }
                    });
            var courseProgress = results.Content.FirstOrDefault();
            CacheService.AddPermanent(key, courseProgress);

            return courseProgress;
        }

        /// <summary>
        /// Saves first, then overwrites the cache entry so later GetCourseProgress calls see the
        /// saved record without a query.
        /// </summary>
        public async Task SaveCourseProgress(CourseProgress progress)
        {
            await entityService.Save(progress);

            SetCourseProgressCache(progress);
        }

        /// <summary>
        /// Builds the same key as GetCourseProgress, so it replaces whatever that method cached.
        /// </summary>
        public void SetCourseProgressCache(CourseProgress progress)
        {
            var key = $"wtcache.courseprogress-{progress.MemberId}-{progress.CourseId}";
            CacheService.AddPermanent(key, progress);
        }

        /// <summary>
        /// Reads one lesson's progress for a member from the cache or the first matching record,
        /// which is then cached with no expiry.
        /// </summary>
        public async Task<LessonProgress> GetLessonProgress(Guid memberId, Guid lessonId)
        {
            var key = $"wtcache.lessonprogress-{memberId}-{lessonId}";
            if (CacheService.Exists(key))
            {
                return CacheService.Value<LessonProgress>(key);
            }

            var results = await entityService.GetAll<LessonProgress>(new List<QueryParameter> {
                        new QueryParameter { Field = "MemberId", Value = memberId },
                        new QueryParameter { Field = "LessonId", Value = lessonId }
                    });
            var lessonProgress = results.Content.FirstOrDefault();
            CacheService.AddPermanent(key, lessonProgress);

            return lessonProgress;
        }

        /// <summary>
        /// Fetches all of a member's lesson progress within a course and caches the collection with
        /// no expiry. Its key has the same form as in GetLessonProgress, with courseId in place of
        /// lessonId.
        /// </summary>
        public async Task<IEnumerable<LessonProgress>> GetCourseLessonProgress(Guid memberId, Guid courseId)
        {
            var key = $"wtcache.lessonprogress-{memberId}-{courseId}";
            if (CacheService.Exists(key))
            {
                return CacheService.Value<IEnumerable<LessonProgress>>(key);
            }

            var results = await entityService.GetAll<LessonProgress>(new List<QueryParameter> {
                        new QueryParameter { Field = "MemberId", Value = memberId },
                        new QueryParameter { Field = "CourseId", Value = courseId }
                    });
            var lessonsProgress = results.Content;
            CacheService.AddPermanent(key, lessonsProgress);

            return lessonsProgress;
        }

        /// <summary>
        /// Refreshes the single-lesson cache entry. When courseId is given, it also deletes the
        /// course-wide list so the next GetCourseLessonProgress call queries again; without
        /// courseId that list keeps its cached contents.
        /// </summary>
        public async Task SaveLessonProgress(LessonProgress progress, Guid? courseId = null)
        {
            await entityService.Save(progress);

            var key = $"wtcache.lessonprogress-{progress.MemberId}-{progress.LessonId}";
            CacheService.AddPermanent(key, progress);
            if (courseId != null)
            {
                CacheService.Delete($"wtcache.lessonprogress-{progress.MemberId}-{courseId}");
            }
        }

        /// <summary>
        /// A missing session is not cached, so each lookup of an unknown id reaches the entity
        /// service.
        /// </summary>
        public async Task<Session> GetSession(Guid id)
        {
            var key = $"wtcache.session-{id}";
            if (CacheService.Exists(key))
            {
                return CacheService.Value<Session>(key);
            }

            var session = await entityService.GetById<Session>(id);
            if (session != null)
            {
                CacheService.AddPermanent(key, session);
            }

            return session;
        }

        /// <summary>
        /// Saves and then replaces the cached session under the key GetSession reads.
        /// </summary>
        public async Task SaveSession(Session session)
        {
            await entityService.Save(session);

            SetSessionCache(session);
        }

        public void SetSessionCache(Session session)
        {
            var key = $"wtcache.session-{session.Id}";
            CacheService.AddPermanent(key, session);
        }
    }
}
