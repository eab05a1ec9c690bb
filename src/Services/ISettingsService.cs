/*
 * Declares API settings with a Configure step that takes the application builder, configuration
 * and core settings, plus values for keys, JWT, paging and temp storage.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;

namespace Garmerio.API.Services
{
    public interface ISettingsService
    {
        void Configure(IApplicationBuilder app, IConfiguration configuration,
            Garmerio.Core.Services.ISettingsService coreSettings);

        bool EnableReports { get; set; }

        byte[] HMAC128ByteKey { get; set; }

        /// <summary>
        /// This string form has only a getter, while the byte-array key also has a setter.
        /// </summary>
        string HMAC128ByteKeyString { get; }

        string SymmetricKey { get; set; }

        string InitVector { get; set; }

        string JwtIssuer { get; set; }

        string JwtAudience { get; set; }

        int DefaultPageSize { get; set; }

        string TempDirectoryName { get; set; }
    }
}
