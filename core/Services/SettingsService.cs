using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Garmerio.Core.Services
{
	public class SettingsService : ISettingsService
	{
		public static void ConfigureServices(IServiceCollection services)
		{
			throw new NotImplementedException();
		}

		public void Configure(IApplicationBuilder app, IConfiguration configuration)
		{
			throw new NotImplementedException();
		}

		public string ConnectionString { get; set; }

		public string MediaDirectory { get; set; }

		public string RichtextMediaUrlTemplate { get; set; }
	}
}
