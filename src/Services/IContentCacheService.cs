#if !Isolated
using System.Transactions;
#endif
using Garmerio.Core.Models;
using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Garmerio.API.Models.Upload;
using Garmerio.Core.Services;
using Halide;
using Halide.Objects;



using IsolationLevel = Garmerio.Core.Models.IsolationLevel;

namespace Garmerio.API.Services {
  public interface IContentCacheService {
    Task SetCacheItem(string key, object item, Guid? version = null, Guid? userId = null, bool published = false,
      string start = null, string total = null, string levels = null, string sort = null, string sortdir = null,
      string skip = null, string take = null, string additionalCacheKey = null);

    Task<object> GetCacheItem(string key, Guid? version = null, Guid? userId = null, bool published = false,
      string start = null, string total = null, string levels = null, string sort = null, string sortdir = null,
      string skip = null, string take = null, string additionalCacheKey = null);

    Task RemoveCacheItem(string key, Guid? version = null, Guid? userId = null, bool published = false,
      string start = null, string total = null, string levels = null, string sort = null, string sortdir = null,
      string skip = null, string take = null, string additionalCacheKey = null);

    void ClearCacheItems();

    TimeSpan GetLastJobRun(string key);

    void UpdateLastJobRun(string key);

    EntityList<ReportTime> GetReportTimes();

    void ClearReportTimes();

    void SetReportTimes(EntityList<ReportTime> reportTimes);
  }
}
