/*
 * Every ten minutes until cancelled, this loop sends notifications and, at most once per UTC day,
 * sends reminders, with each job's last run tracked in the content cache. Each job has its own try
 * block, so a failure in one is logged and does not stop the other.
 */
using Halide;
using Microsoft.Extensions.Hosting;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Garmerio.API.Services
{
    public class JobService : BackgroundService
    {
        private readonly IControllerServiceCollection services;

        public JobService(IControllerServiceCollection services)
        {
            this.services = services;
        }

        protected override async Task ExecuteAsync(CancellationToken cancelToken)
        {
            cancelToken.Register(() => { return; });

            while (!cancelToken.IsCancellationRequested)
            {
                await Task.Delay(new TimeSpan(0, 10, 0), cancelToken);

                try
                {
                    if (services.ContentCacheService.GetLastJobRun("notifications").TotalMinutes >= 10)
                    {
                        // The run is recorded before the send is awaited, so a send that throws
                        // still leaves the record updated.
                        services.ContentCacheService.UpdateLastJobRun("notifications");
                        await services.NotificationService.SendNotifications();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Issue with sending notifications: " + e.Message);
                }

                try
                {
                    // Subtracting the returned span from now gives a moment whose date is compared
                    // with today's. A 10-minute span at 00:05 gives 23:55 of the previous day, so
                    // reminders run.
                    if ((DateTime.UtcNow - services.ContentCacheService.GetLastJobRun("reminders")).Date < DateTime.UtcNow.Date)
                    {
                        services.ContentCacheService.UpdateLastJobRun("reminders");
                        await services.NotificationService.SendReminders();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Issue with sending reminders: " + e.Message);
                }
            }
        }
    }
}
