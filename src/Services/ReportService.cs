using System;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Generic;
using Halide;
using Garmerio;
using Garmerio.API.Models.Settings;
using Garmerio.API.Services.Reports;
using Garmerio.Core.Models.Attributes;
using Garmerio.Shared.Services;

namespace Garmerio.API.Services
{
    /// <summary>
    /// A class which contains report server services.
    /// </summary>
    public class ReportService : IReportService
    {
        /// <summary>
        /// Resolves refresher classes by naming convention and writes typed report rows out as CSV.
        /// </summary>
        private readonly IShortCodeService ShortCodeService;

        /// <summary>
        /// Makes the check and the add of a report's refreshing flag one step.
        /// </summary>
        private static readonly object RefreshLock = new object();

        public ReportService(IShortCodeService ShortCodeService)
        {
            this.ShortCodeService = ShortCodeService;
        }

        /// <summary>
        /// Returns the table placeholder for a type.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public string TableFromType(Type type)
        {
            // For example, typeof(ScoreReport) gives "{ScoreReport}".
            return "{" + type.Name + "}";
        }

        /// <summary>
        /// Refreshes a given report type, by running its refresher class.
        /// </summary>
        /// <param name="reportType"></param>
        /// <returns></returns>
        public async Task RefreshReport(Type reportType, IControllerServiceCollection services)
        {
            // Get the type of the refresher class which is of the same name as the current report.
            // We do this to avoid a slow linq loop search across all types. Plus its also less code.
            Type refresherType = Assembly.GetExecutingAssembly().GetType($"{nameof(Garmerio)}.{nameof(API)}.{nameof(API.Services)}.Reports.Refreshers.{reportType.Name.Replace("Report", "Refresher")}");

            // If we found a valid refresher class...
            if (refresherType != null)
            {
                // Okay, now update the date and clear the cached report times.
                await services.EntityService.UpdateLastReportTime(reportType);
                // The last report time is updated before the lock check, so a caller that only
                // waits for another refresh still moves the time forward.
                services.ContentCacheService.ClearReportTimes();

                try
                {
                    // Create an instance of it
                    IReportRefresher refresher = (IReportRefresher)Activator.CreateInstance(refresherType);

                    // Allow only 1 report refresh at a time.
                    string cacheKey = "report-refreshing-" + reportType.Name;
                    bool refreshing;
                    // The check and the add are one step, so of two callers at the same moment
                    // only one refreshes.
                    lock (RefreshLock)
                    {
                        refreshing = services.CacheService.Exists(cacheKey);
                        if (!refreshing)
                        {
                            // Add cache lock
                            services.CacheService.AddPermanent(cacheKey, true);
                        }
                    }

                    if (refreshing)
                    {
                        // We're already refreshing. Wait until we refreshed already.
                        while (services.CacheService.Exists(cacheKey))
                        {
                            // Polls once a second until the running refresh removes the flag, then
                            // returns without refreshing again.
                            await Task.Delay(new TimeSpan(0, 0, 1));
                        }
                        return;
                    }
                    else
                    {
                        try
                        {
                            // Refresh
                            await refresher.Refresh(services);
                        }
                        catch
                        {
                            // Remove cache lock.
                            services.CacheService.Delete(cacheKey);
                            // The lock is removed before rethrowing, so a failed refresh does not
                            // block later ones. The outer catch then logs the error and rethrows
                            // it.
                            throw;
                        }

                        // Remove cache lock
                        services.CacheService.Delete(cacheKey);
                    }
                }
                catch (Exception e)
                {
                    // Errors are written to the console and passed on to the caller.
                    Console.WriteLine("Issue with report refresh for " + reportType.Name + ": " + e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Downloads the raw report data, in CSV format, as a byte array.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="utcOffset"></param>
        /// <returns></returns>
        public byte[] DownloadReport<T>(List<T> data, int utcOffset = 0, ContentNameSettings nameSettings = null)
        {
            var names = ShortCodeService.GetContentNames(nameSettings);
            
            StringBuilder csv = new StringBuilder();

            // Only properties marked with Export become columns, ordered by SortOrder. The header
            // row and every data row use this same order.
            var columns = typeof(T).GetProperties().Where(p => p.GetCustomAttribute<Export>() != null).OrderBy(p => p.GetCustomAttribute<Export>().SortOrder);

            for (int i = 0; i < columns.Count(); i++)
            {
                // Headers may hold content-name short codes, which are replaced with the
                // configured names before encoding.
                csv.Append((i > 0 ? "," : "") + EncodeCSV(ShortCodeService.ParseContentField(columns.ElementAt(i).GetCustomAttribute<Export>().Header, names)));
            }
            csv.Append('\n');

            // Add all the data
            foreach (T d in data)
            {
                for (int i = 0; i < columns.Count(); i++)
                {
                    var attribute = columns.ElementAt(i).GetCustomAttribute<Export>();
                    var raw = columns.ElementAt(i).GetValue(d);

                    if (raw != null)
                    {
                        // Convert the DateTime to the specified local timezone.
                        if (raw is DateTime r && !attribute.UTCDate)
                        {
                            // Shifts by a whole number of hours, so offsets such as +5:30 cannot
                            // be expressed. Properties flagged UTCDate keep their UTC value.
                            raw = r.AddHours(utcOffset);
                        }

                        if (raw is bool b)
                        {
                            // True is written as "*" and false as an empty cell.
                            raw = b ? "*" : "";
                        }

                        // This runs after the DateTime shift, so a Format string applies to the
                        // local time. Booleans are strings by this point and ignore Format.
                        if (Strings.HasValue(attribute.Format) && raw is IFormattable formattable)
                        {
                            raw = formattable.ToString(attribute.Format, null);
                        }
                        else if (raw is DateTime dt)
                        {
                            // With no format, the pattern above is used, for example 3/7/2024 2:05
                            // PM. An explicit null provider means the current culture still
                            // supplies the AM/PM text.
                            raw = dt.ToString("M/d/yyyy h:mm tt");
                        }
                    }

                    // Null values become empty cells without quotes. Every other value is quoted.
                    csv.Append($"{(i > 0 ? "," : "")}{(raw == null ? "" : EncodeCSV(raw.ToString()))}");
                }
                csv.Append('\n');
            }

            // Now convert the string to a byte array.
            return Encoding.UTF8.GetBytes(csv.ToString());
        }

        private static string EncodeCSV(string text)
        {
            // Every field is wrapped in quotes, and any inner quote is doubled, so commas and line
            // breaks stay inside a single field.
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
