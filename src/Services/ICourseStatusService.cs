/*
 * Works out a member's place in a course and stores their progress. Outline and navigation methods
 * walk the CourseContent tree from a given item. Course progress, lesson progress and sessions
 * each have a load, a save and a synchronous cache setter.
 */
using Garmerio.API.Models.Content;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Transactions;
using IsolationLevel = Garmerio.Core.Models.IsolationLevel;

namespace Garmerio.API.Services {
  public interface ICourseStatusService {
    Task<Course> GetCourseOutline(Guid courseId, Guid memberId, Core.Services.IContentService service);

    Task<CourseContent> FindContentItemInCourse(CourseContent currentItem, Guid idToFind);

    Task<List<CourseContent>> EnumerateContent(CourseContent item, int count = 0);

    Task<List<CourseContent>> EnumerateLessons(CourseContent item);

    Task<int> GetNumUnits(CourseContent item, bool singleContent = false);

    Task<int> GetNumUnitsCompleted(Guid courseId, CourseContent item, Core.Models.User user, bool singleContent = false);

    Task<double> GetPercentComplete(Course course, Guid itemId, Core.Models.User user, bool singleContent = false);

    Task<CourseContent> GetParent(CourseContent currentItem, Guid childId);

    Task<CourseContent> GetPreviousSibling(CourseContent item, Course course);

    Task<int> SumCompletionTimes(CourseContent item);

    Task<int> GetCompletionTime(Course course, Guid itemId);

    Task<CourseContent> GetNextContent(Course course, Guid currentId);

    Task<CourseContent> GetPrevContent(Course course, Guid currentId);

    Task<bool> IsContentAccessible(Course course, Guid itemId, Core.Models.User user);

    /// <summary>
    /// TinCanController calls this only when its per-user progress cache misses. It then keeps the
    /// returned object in that cache and edits it in place before saving.
    /// </summary>
    Task<CourseProgress> GetCourseProgress(Guid memberId, Guid courseId);

    /// <summary>
    /// TinCanController saves only when a statement or state write changed the progress, and then
    /// clears all content cache items. The PercentComplete it sets is a 0 to 1 fraction; for
    /// example, a reported 45 becomes 0.45.
    /// </summary>
    Task SaveCourseProgress(CourseProgress progress);

    void SetCourseProgressCache(CourseProgress progress);

    Task<LessonProgress> GetLessonProgress(Guid memberId, Guid lessonId);

    Task<IEnumerable<LessonProgress>> GetCourseLessonProgress(Guid memberId, Guid courseId);

    Task SaveLessonProgress(LessonProgress progress, Guid? courseId = null);

    Task<Session> GetSession(Guid id);

    Task SaveSession(Session session);

    void SetSessionCache(Session session);

    Task<int> GetNumQuizzes(CourseContent item);
  }
}
