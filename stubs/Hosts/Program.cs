// Stand-ins for the outside hosts the API calls and that cannot be had here: Stripe's billing API
// (Stripe.cs) and Okta's sign-in server (Okta.cs), both served by one small web app.
namespace Hosts
{
    public static class HostApp
    {
        /// <summary>
        /// The stand-ins' app, not yet started; it listens where "Urls" says (http://127.0.0.1:5081 in
        /// appsettings.json). Its files live in hosts/ beside Hosts.dll.
        /// </summary>
        public static WebApplication Build(string[] args = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args ?? [],
                ContentRootPath = Path.Combine(Path.GetDirectoryName(typeof(HostApp).Assembly.Location), "hosts")
            });
            var app = builder.Build();
            StripeHost.Map(app);
            OktaHost.Map(app);
            return app;
        }
    }

    public class Program
    {
        public static void Main(string[] args)
        {
            HostApp.Build(args).Run();
        }
    }
}
