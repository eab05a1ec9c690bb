/*
 * Registers the API's services with dependency injection and, at start-up, copies configuration
 * values into Stripe's static settings and into this class's properties. Configure also serves the
 * media folder and hands on to the core settings. ConfigureServices runs while the container is
 * built, and Configure runs once the app exists. StripeService builds its client on first use from
 * the key and base set here, so Configure must set them before the first Stripe call.
 */
using System.IO;
using Garmerio.API.Services.Reports;
using Garmerio.Core;
using Garmerio.Core.Data;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Exceptions;
using Garmerio.Core.Services;
using Garmerio.Shared.Models;
using Garmerio.Shared.Responses;
using Garmerio.Shared.Services;
using Halide;
using Halide.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Stripe;

namespace Garmerio.API.Services
{
	public class SettingsService : ISettingsService
	{
		public static void ConfigureServices(IServiceCollection services)
		{
			// Core registrations are added first; where core and API register the same service
			// type, a single resolve returns the later API registration.
			Core.Services.SettingsService.ConfigureServices(services);

			services.AddSingleton<IStripeService, StripeService>();
			services.AddSingleton<IOktaService, OktaService>();
			services.AddSingleton<IQuizService, QuizService>();
			services.AddSingleton<IContentCacheService, ContentCacheService>();
			services.AddSingleton<ISettingsService, SettingsService>();
			services.AddSingleton<IResponseService, ResponseService>();
			services.AddSingleton<IPurchaseService, PurchaseService>();
			services.AddSingleton<ICourseStatusService, CourseStatusService>();
			services.AddSingleton<ICommunityService, CommunityService>();
			services.AddSingleton<IAssignmentService, AssignmentService>();
			services.AddSingleton<ISignatureService, SignatureService>();
			services.AddSingleton<INotificationService, NotificationService>();
			services.AddSingleton<IEmailService, EmailService>();
			services.AddSingleton<IClientRoutes, ClientRoutes>();

			services.AddSingleton<IShortCodeService, ShortCodeService>();
			services.AddSingleton<IReportService, ReportService>();
			services.AddSingleton<IIngestService, IngestService>();
			services.AddSingleton<IControllerServiceCollection, ControllerServiceCollection>();

			// Both background jobs start with the host and run until it stops.
			services.AddHostedService<JobService>();
			services.AddHostedService<ReportJobService>();

			// Transient, so each resolve creates a new DataSynchronizer; Configure resolves one
			// from the application's services and runs it.
			services.AddTransient<DataSynchronizer>();
		}

		public void Configure(IApplicationBuilder app, IConfiguration configuration, Core.Services.ISettingsService coreSettings)
		{
			// A missing key reads as the type's default rather than failing, so an absent
			// EnableReports leaves reports off.
			EnableReports = configuration.GetSection("Core").GetValue<bool>("EnableReports");

			StripeConfiguration.ApiKey = configuration.GetSection("API").GetValue<string>("StripeAPIKey");
			// StripeService caches its client, with this base, on first use, so this value must be
			// set before any Stripe call; a null base leaves the library's default host.
			StripeService.ApiBase = configuration.GetSection("API").GetValue<string>("StripeApiBase");
			HMAC128ByteKey = Secrets.ByteArrayFromString(configuration.GetSection("Security").GetValue<string>("HMAC128ByteKey"));

			SymmetricKey = configuration.GetSection("Security").GetValue<string>("SymmetricKey");
			InitVector = configuration.GetSection("Security").GetValue<string>("InitVector");

			JwtIssuer = configuration.GetSection("JWT").GetValue<string>("Issuer");
			JwtAudience = configuration.GetSection("JWT").GetValue<string>("Audience");

			// The media folder is placed under the process's current directory. It is created if
			// absent because PhysicalFileProvider needs an existing folder to serve.
			string path = Path.Combine(Directory.GetCurrentDirectory(), "media");
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}

			// Files in that folder are served under /media, so media/a.png is requested as
			// /media/a.png.
			app.UseStaticFiles(new StaticFileOptions
			{
				FileProvider = new PhysicalFileProvider(
				  path),
				RequestPath = new PathString("/media")
			});

			coreSettings.Configure(app, configuration);

			// Runs last, after the core settings are configured.
			app.ApplicationServices.GetService<DataSynchronizer>().Run();
		}

		public bool EnableReports { get; set; }

		public byte[] HMAC128ByteKey { get; set; }

		public string HMAC128ByteKeyString
		{
			get
			{
				// Gives the key bytes read in Configure as a Base64Url string.
				return Encoders.Base64UrlEncode(HMAC128ByteKey);
			}
		}
		public string SymmetricKey { get; set; }
		public string InitVector { get; set; }

		public string JwtIssuer { get; set; }
		public string JwtAudience { get; set; }
		
		public int DefaultPageSize { get; set; } = 25;

		public string TempDirectoryName { get; set; } = "temp";
	}
}
