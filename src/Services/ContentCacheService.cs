using Garmerio.API.Services;
using Garmerio.Core.Enumerations;
using Garmerio.Core.Models;
using Halide;
using System;
using System.Threading.Tasks;

namespace Garmerio.API.Services
{
    /// <summary>
    /// Builds structured cache keys for content listings and also stores job run times and report
    /// schedules in the shared cache.
    /// </summary>
    public class ContentCacheService : IContentCacheService
    {
        /// <summary>
        /// ClearCacheItems removes every key with this prefix. The interaction keys in
        /// CommunityService also begin with "wtcache.", so they are cleared with it.
        /// </summary>
        public const string CACHE_KEY = "wtcache.";

        private readonly ICacheService CacheService;

        /// <summary>
        /// ContentCacheService constructor
        /// </summary>
        /// <param name="CacheService"></param>
        public ContentCacheService(ICacheService CacheService)
        {
            this.CacheService = CacheService;
        }

        /// <summary>
        /// Each optional part is added only when it is set or non-empty, and each has its own tag
        /// so the parts cannot be confused. The published flag always adds ":p" or ":u". For
        /// example, key "course" with a version, published true, skip "0" and take "10" gives
        /// "wtcache.course:&lt;version&gt;:p:k-0:e-10". Set, Get and Remove must pass the same
        /// arguments to reach the same entry.
        /// </summary>
        private async Task<string> GetCacheKey(string key, Guid? version, Guid? userId = null, bool published = false, string start = null, string total = null, string levels = null, string sort = null, string sortdir = null, string skip = null, string take = null, string additionalCacheKey = null)
        {
            var cacheKey = await Task.Run(() => {
                return CACHE_KEY + key
                   + (version.HasValue ? ":" + version.ToString() : string.Empty)
                   + (userId.HasValue ? ":m" + userId.ToString() : string.Empty)
                   + (published ? ":p" : ":u")
                   + (!string.IsNullOrEmpty(start) ? ":s-" + start : string.Empty)
                   + (!string.IsNullOrEmpty(total) ? ":t-" + total : string.Empty)
                   + (!string.IsNullOrEmpty(levels) ? ":l-" + levels : string.Empty)
                   + (!string.IsNullOrEmpty(sort) ? ":o-" + sort : string.Empty)
                   + (!string.IsNullOrEmpty(sortdir) ? ":d-" + sortdir : string.Empty)
                   + (!string.IsNullOrEmpty(skip) ? ":k-" + skip : string.Empty)
                   + (!string.IsNullOrEmpty(take) ? ":e-" + take : string.Empty)
                   + (!string.IsNullOrEmpty(additionalCacheKey) ? ":" + additionalCacheKey : string.Empty);
            });
            return cacheKey;
        }

        /// <summary>
        /// Sets a given cache item along with various optional properties
        /// </summary>
        /// <param name="key"></param>
        /// <param name="item"></param>
        /// <param name="version"></param>
        /// <param name="userId"></param>
        /// <param name="published"></param>
        /// <param name="start"></param>
        /// <param name="total"></param>
        /// <param name="levels"></param>
        /// <param name="sort"></param>
        /// <param name="sortdir"></param>
        /// <param name="skip"></param>
        /// <param name="take"></param>
        /// <param name="additionalCacheKey"></param>
        /// <returns></returns>
        public async Task SetCacheItem(string key, object item, Guid? version = null, Guid? userId = null, bool published = false, string start = null, string total = null, string levels = null, string sort = null, string sortdir = null, string skip = null, string take = null, string additionalCacheKey = null)
        {
            // The entry expires one day after the current local time, unlike the permanent job and
            // report entries.
            CacheService.Add((await GetCacheKey(key, version, userId, published, start, total, levels, sort, sortdir, skip, take, additionalCacheKey)), item, DateTime.Now.AddDays(1));
        }

        /// <summary>
        /// Removes a cache item given various optional properties
        /// </summary>
        /// <param name="key"></param>
        /// <param name="version"></param>
        /// <param name="userId"></param>
        /// <param name="published"></param>
        /// <param name="start"></param>
        /// <param name="total"></param>
        /// <param name="levels"></param>
        /// <param name="sort"></param>
        /// <param name="sortdir"></param>
        /// <param name="skip"></param>
        /// <param name="take"></param>
        /// <param name="additionalCacheKey"></param>
        public async Task RemoveCacheItem(string key, Guid? version = null, Guid? userId = null, bool published = false, string start = null, string total = null, string levels = null, string sort = null, string sortdir = null, string skip = null, string take = null, string additionalCacheKey = null)
        {
            CacheService.Delete(await GetCacheKey(key, version, userId, published, start, total, levels, sort, sortdir, skip, take, additionalCacheKey));
        }

        /// <summary>
        /// Gets a given cache item along with various optional properties
        /// </summary>
        /// <param name="key"></param>
        /// <param name="version"></param>
        /// <param name="userId"></param>
        /// <param name="published"></param>
        /// <param name="start"></param>
        /// <param name="total"></param>
        /// <param name="levels"></param>
        /// <param name="sort"></param>
        /// <param name="sortdir"></param>
        /// <param name="skip"></param>
        /// <param name="take"></param>
        /// <param name="additionalCacheKey"></param>
        /// <returns></returns>
        public async Task<object> GetCacheItem(string key, Guid? version = null, Guid? userId = null, bool published = false, string start = null, string total = null, string levels = null, string sort = null, string sortdir = null, string skip = null, string take = null, string additionalCacheKey = null)
        {
            return CacheService.Value<object>(await GetCacheKey(key, version, userId, published, start, total, levels, sort, sortdir, skip, take, additionalCacheKey));
        }

        /// <summary>
        /// Clears all cache items that start with the CACHE_KEY
        /// </summary>
        public void ClearCacheItems()
        {
            // Only keys under the prefix are removed, so "lastsent-" and "reporttimes" entries
            // survive.
            CacheService.DeleteByKeyPrefix(CACHE_KEY);
        }

        /// <summary>
        /// Gets the last job run for the provided job
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public TimeSpan GetLastJobRun(string key)
        {
            // Job keys use the "lastsent-" prefix, outside CACHE_KEY, so clearing content leaves
            // run times intact.
            if (CacheService.Exists("lastsent-" + key))
            {
                // The stored value is UTC, matching UpdateLastJobRun, so the subtraction gives the
                // true elapsed time.
                return DateTime.UtcNow - CacheService.Value<DateTime>("lastsent-" + key);
            }
            // A job with no recorded run gets a span of nearly the whole calendar range. Any
            // interval check then treats the job as due.
            return DateTime.UtcNow - DateTime.MinValue.AddYears(1);
        }

        /// <summary>
        /// Updates the last job run for the provided job to now
        /// </summary>
        /// <param name="key"></param>
        public void UpdateLastJobRun(string key)
        {
            // The entry has no expiry, so the last run time persists until it is overwritten.
            CacheService.AddPermanent<DateTime>("lastsent-" + key, DateTime.UtcNow);
        }

        /// <summary>
        /// Retrieves the configured report times
        /// </summary>
        /// <returns></returns>
        public EntityList<ReportTime> GetReportTimes()
        {
            // Returns null when nothing is cached, and the caller must load the times itself.
            if (CacheService.Exists("reporttimes"))
            {
                return CacheService.Value<EntityList<ReportTime>>("reporttimes");
            }
            return null;
        }

        /// <summary>
        /// Sets the configured report times
        /// </summary>
        /// <param name="reportTimes"></param>
        public void SetReportTimes(EntityList<ReportTime> reportTimes)
        {
            // The times are stored without expiry and stay until ClearReportTimes removes them.
            CacheService.AddPermanent<EntityList<ReportTime>>("reporttimes", reportTimes);
        }

        /// <summary>
        /// Clears any cached version of the report times
        /// </summary>
        public void ClearReportTimes()
        {
            // The existence check means clearing is a no-op when nothing is cached.
            if (CacheService.Exists("reporttimes"))
            {
                CacheService.Delete("reporttimes");
            }
        }
    }
}
