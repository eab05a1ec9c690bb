using Garmerio.API.Services;
using Microsoft.AspNetCore.Mvc;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.User;
using System;
using Garmerio.API.Models.Response.Exceptions;

namespace Garmerio.API.Controllers {

  /// <summary>
  /// Receives xAPI (Tin Can) calls from SCORM packages. Progress is cached per user and course, and
  /// is written to the database only when a tracked value changes.
  /// </summary>
  [Route("api/tincan")]
  [ApiController]
  public class TinCanController : RootController 
  {
    /// <summary>
    /// This is the cmi5 progress extension key. Its value is read as a whole-number percentage.
    /// </summary>
    private const string PROGRESS_EXTENSION = "http://w3id.org/xapi/cmi5/result/extensions/progress";

    public TinCanController(IControllerServiceCollection services) : base(services)  {
    }

    /// <summary>
    /// Assumes CurrentUser is set. Every action calls Authorized first. The user id in the key
    /// keeps each learner's progress separate for the same course.
    /// </summary>
    private string GetCacheKey(Guid courseId) {
      return "wtcache.progress." + CurrentUser.Id.ToString() + "." + courseId.ToString();
    }
    private async Task<CourseProgress> GetProgress(Guid courseId) {
      // We are going to use the caching system here, because scorm calls can be 
      // very intense, especially when a video is playing. We don't need to be
      // updating the db on every call.
      var cacheKey = GetCacheKey(courseId);
      CourseProgress progress;
      // Once loaded, progress stays in the cache with no expiry, so later calls read this entry
      // instead of the database.
      if(services.CacheService.Exists(cacheKey)) {
        progress = services.CacheService.Value<CourseProgress>(cacheKey);
      } else {
        progress = await services.CourseStatusService.GetCourseProgress(CurrentUser.Id.Value, courseId);
        services.CacheService.AddPermanent(cacheKey, progress);
      }
      return progress;
    }
    /// <summary>
    /// This method is used to save the status of the scorm object.
    /// This is where we can check to see if the lessons for this course
    /// have been completed.
    /// </summary>
    /// <param name="statementId"></param>
    /// <param name="courseId"></param>
    /// <param name="payload"></param>
    /// <returns></returns>
    [HttpPut("statements")]
    public async Task<IActionResult> Statements([FromQuery] string statementId, [FromQuery] Guid courseId, [FromBody] ExpandoObject payload) {

      var authorized = await Authorized();
      if (!authorized) {
        return new StatusCodeResult(403);
      }

      // Super users/admins will not be able to use the scorm file.
      if (CurrentUser is Models.User.User) {
        // Returns success without touching any progress record, so the package keeps running.
        return new StatusCodeResult(200);
      }

      var progress = await GetProgress(courseId);

      // The progress is the outcome for this course. These actions all happen
      // when at least one scorm file is being used as part of the course. 
      // We can't save direct bookmarks because the scorm entry sometimes happens
      // after a video plays.
      bool dirty = false;

      // Tincan payloads can hold a lot of different reports, but we are only going
      // to track progress and completion for now.
      var result = payload.FirstOrDefault(p => p.Key == "result");
      
      // This tells us if the module had been "existed normally", (completed) or was
      // "exited early" (unfinished).
      if (result.Value != null) {
        if (result.Value is ExpandoObject resultVals) {
          if (resultVals.Any(p => p.Key == "completion")) {
            result = resultVals.FirstOrDefault(p => p.Key == "completion");
            // Throws if the completion value is not a boolean.
            var completed = (bool)result.Value;
            if (completed != progress.Completed) {
              dirty = true;
              // Clearing completion sets the date back to null instead of leaving the old date.
              progress.DateCompleted = completed ? DateTime.UtcNow : null;
            }
          }

          result = resultVals.FirstOrDefault(p => p.Key == "extensions");
          
          // This is how we can track what percentage the person has gotten to 
          // in the scorm. We only score by progress (there's no assessment scoring in scorm 2004)
          if (result.Value != null) {
            if (result.Value is ExpandoObject extension) {
              if (extension.Any(p => p.Key == PROGRESS_EXTENSION)) {
                var progressEntry = extension.FirstOrDefault(p => p.Key == PROGRESS_EXTENSION);
                // Divides as an integer, then converts, e.g. "75" becomes 0.75. A non-integer
                // value makes int.Parse throw.
                var percentComplete = int.Parse(progressEntry.Value.ToString()) / 100f;
                if (percentComplete != progress.PercentComplete) {
                  dirty = true;
                  progress.PercentComplete = percentComplete;
                }
              }
            }
          }
        }
      }

      // Saves only when something changed, then clears the content cache so cached content does
      // not show stale progress.
      if (dirty) {
        await services.CourseStatusService.SaveCourseProgress(progress);
        services.ContentCacheService.ClearCacheItems();
      }

      return new StatusCodeResult(200);
    }

    /// <summary>
    /// This endpoint is called by the scorm file as a way to get the current progress
    /// for the course. "bookmark" is slide/scene information, but may be empty if this 
    /// is the first time using the course. cmi.suspend_data is the last verb. 
    /// 
    /// Activity Id is handled differently between scorm files, and appears to always be 0.
    /// </summary>
    /// <param name="stateId">bookmark, suspend_data or cumulative_time.</param>
    /// <param name="activityId">Almost always the same. Not really sure what it does</param>
    /// <param name="courseId"></param>
    /// <returns></returns>
    [HttpGet("activities/state")]
    public async Task<IActionResult> GetActivities(string stateId, string activityId, Guid courseId) {
      var authorized = await Authorized();
      if (!authorized) {
        return new StatusCodeResult(403);
      }
      if (CurrentUser is Models.User.User) {
        return new StatusCodeResult(200);
      }
      var progress = await GetProgress(courseId);

      switch(stateId) {
        case "bookmark":
          return Content(progress.ScormLocation);
        case "suspend_data":
          return Content(progress.ScormData);
        case "cumulative_time":
        // Cumulative time and unknown state ids get an empty 200.
        default: 
          return new StatusCodeResult(200);
      }
    }

    /// <summary>
    /// This is the endpoint that saves the progress completion status. This gets called 
    /// on quit and unload.
    /// </summary>
    /// <param name="stateId">bookmark or suspend_data</param>
    /// <param name="activityId">not sure what this does</param>
    /// <param name="courseId"></param>
    /// <returns></returns>
    [HttpPut("activities/state")]
    [Consumes("application/octet-stream")]
    public async Task<IActionResult> PutActivities(string stateId, string activityId, [FromQuery] Guid courseId) {
      var authorized = await Authorized();
      if (!authorized) {
        return new StatusCodeResult(403);
      }
      if (CurrentUser is Models.User.User) {
        return new StatusCodeResult(200);
      }
      var progress = await GetProgress(courseId);
      bool dirty = false;
      string body = null;
      using (StreamReader reader = new StreamReader(Request.Body)) {
        // Reads the whole body as text. ReadToEndAsync gives an empty string, not null, for an
        // empty body, so an empty body overwrites the stored value.
        body = await reader.ReadToEndAsync();
      }
      if (body != null) {
        switch (stateId) {
          case "bookmark":
            progress.ScormLocation = body;
            dirty = true;
            break;
          case "suspend_data":
            progress.ScormData = body;
            dirty = true;
            break;
          // Accepted but not stored, so nothing is saved.
          case "cumulative_time":
            break;
        }
        if (dirty) {
          await services.CourseStatusService.SaveCourseProgress(progress);
          services.ContentCacheService.ClearCacheItems();
        }
      }
      return new StatusCodeResult(200);

    }
  }
} 
