using System.IO;
using Garmerio.Core.Data;
using Halide;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Garmerio.Core.Services
{
    /// <summary>
    /// Core's services and settings. appsettings.json section "Core": ConnectionString (the SQLite connection string),
    /// MediaDirectory (folder under the application root, default "media"), RichtextMediaUrlTemplate (URL of a file in
    /// that folder, "{file}" standing for its name; default "/media/{file}", which the API's /media mapping serves).
    /// </summary>
    public class SettingsService : ISettingsService
    {
        /// <summary>Registers the cache and every Core service as singletons (they hold no per-request state).</summary>
        public static void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<ICacheService, CacheService>();
            services.AddSingleton<ISettingsService, SettingsService>();
            services.AddSingleton<IEntityService, EntityService>();
            services.AddSingleton<IPublishedEntityService, PublishedEntityService>();
            services.AddSingleton<IContentService, ContentService>();
            services.AddSingleton<IPublishedContentService, PublishedContentService>();
            services.AddSingleton<IUserService, UserService>();
            services.AddSingleton<IRoleService, RoleService>();
            services.AddSingleton<IMediaService, MediaService>();
        }

        public void Configure(IApplicationBuilder app, IConfiguration configuration)
        {
            IConfigurationSection section = configuration.GetSection("Core");
            Database.ConnectionString = section.GetValue<string>("ConnectionString") ?? Database.ConnectionString;
            MediaDirectory = section.GetValue<string>("MediaDirectory") ?? MediaDirectory;
            RichtextMediaUrlTemplate = section.GetValue<string>("RichtextMediaUrlTemplate") ?? RichtextMediaUrlTemplate;
            Directory.CreateDirectory(Path.Combine(MediaService.GetApplicationRoot().Result, MediaDirectory));
        }

        /// <summary>The store's connection string: Database.ConnectionString.</summary>
        public string ConnectionString => Database.ConnectionString;

        public string MediaDirectory { get; set; } = "media";

        public string RichtextMediaUrlTemplate { get; set; } = "/media/{file}";
    }
}
