/*
 * Runs as a hosted background loop that wakes every hour once reports are enabled. Each pass reads
 * the last refresh time of each report type from the content cache, or from the entity store when
 * the cache returns none. It then asks the report service to refresh every report type whose
 * Report attribute says it is due. An error in one pass is logged, and the loop waits and tries
 * again.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;
using Garmerio.Core.Models.ContentTypes;
using Microsoft.Extensions.Hosting;

namespace Garmerio.API.Services.Reports
{
	public class ReportJobService : BackgroundService
	{
		private readonly IControllerServiceCollection services;

		public ReportJobService(IControllerServiceCollection services)
		{
			this.services = services;
		}

		protected override async Task ExecuteAsync(CancellationToken cancelToken)
		{
			cancelToken.Register(delegate { return; });
			// The first pass starts five seconds after the service starts; cancelling during this
			// wait throws, so the service ends without running a pass.
			await Task.Delay(new TimeSpan(0, 0, 5), cancelToken);

			// EnableReports is read only once, after the delay; if it is false at that moment,
			// ExecuteAsync returns and no pass runs for the life of the host.
			if(services.Settings.EnableReports)
			{
				while (!cancelToken.IsCancellationRequested)
				{
					DateTime now = DateTime.Now;
					Console.WriteLine($"{now.ToString("MM-dd-yyyy hh:mm tt")}: Running report refresh...");

					try
					{
						EntityList<ReportTime> reportTimes = services.ContentCacheService.GetReportTimes();

						if (reportTimes == null)
						{
							reportTimes = await services.EntityService.GetReportGenerationTimes();
						}

						Type[] reportTypes = Assemblies.GetReportTypes(Assemblies.GetAssemblies());

						for (int i = 0; i < reportTypes.Length; i++)
						{
							Type reportType = reportTypes[i];
							Report reportAttribute = reportType.GetCustomAttribute<Report>();
							// For example, RefreshDays 0, RefreshHours 6 and RefreshMinutes 0 give
							// six hours. A type that is neither nightly nor has a positive
							// interval fails the next check and is never refreshed here.
							TimeSpan refreshInterval = new TimeSpan(reportAttribute.RefreshDays, reportAttribute.RefreshHours, reportAttribute.RefreshMinutes, 0);
							bool refreshReport = true;

							if (reportAttribute.RefreshNightly || refreshInterval.TotalSeconds > 0)
							{
								ReportTime prevReportTime = reportTimes.FirstOrDefault(t => t.ReportType == reportType.Name);

								// A report type with no stored time, or a stored time with no
								// LastRefresh, keeps refreshReport true and is refreshed in this
								// pass.
								if (prevReportTime != null)
								{
									if (prevReportTime.LastRefresh != null)
									{
										if (reportAttribute.RefreshNightly)
										{
											// Nightly reports compare calendar dates in local
											// time, so a report last refreshed at 23:30 yesterday
											// is due on the first pass after midnight.
											refreshReport = prevReportTime.LastRefresh.Value.ToLocalTime().Date < DateTime.Now.Date;
										}

										if (!reportAttribute.RefreshNightly)
										{
											// LastRefresh is compared with UtcNow here. With a
											// six-hour interval and a last refresh at 03:00, a
											// pass at 08:30 skips it (5.5 hours), and the next
											// hourly pass refreshes it. Because passes come
											// hourly, an interval under an hour still refreshes at
											// most once per pass.
											refreshReport = (DateTime.UtcNow - prevReportTime.LastRefresh.Value) >= refreshInterval;
										}
									}
								}

								if (refreshReport)
								{
									// A failing report is logged and skipped, so the later report types are still refreshed.
									try
									{
										await services.ReportService.RefreshReport(reportType, services);
									}
									catch (Exception ex)
									{
										Console.WriteLine($"Issue with report refresh for {reportType.Name}: {ex.Message}");
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						// An error outside a single report, such as loading the times or the
						// report types, ends this pass; the loop still waits and tries again.
						Console.WriteLine($"General issue with report refresh: {ex.Message}");
					}

					now = DateTime.Now;
					Console.WriteLine($"{now.ToString("MM-dd-yyyy hh:mm tt")}: Completed report refresh...");
					// The hour is counted from the end of a pass, so each pass starts later by
					// however long the one before it took.
					await Task.Delay(new TimeSpan(1, 0, 0), cancelToken);
				}
			}
		}
	}
}
