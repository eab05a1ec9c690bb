using Microsoft.AspNetCore.Builder;

namespace Garmerio.Tests.Api
{
    /// <summary>
    /// The stand-ins for Stripe and Okta (stubs/Hosts), started in this process once per run, so a
    /// test's own code can switch Hosts.Billing.Paid. They take a free port of 127.0.0.1 rather than
    /// 5081, so test runs side by side on one machine don't collide; the API is pointed at it.
    /// </summary>
    public static class StandIns
    {
        private static readonly Lazy<string> url = new Lazy<string>(() =>
        {
            WebApplication app = Hosts.HostApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
            app.StartAsync().GetAwaiter().GetResult();
            return app.Urls.First();
        });

        public static string Url => url.Value;
    }
}
