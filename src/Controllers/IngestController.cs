/*
 * Imports members from uploaded CSV files. After checking that the caller is authorized and is a
 * User, it loads every existing username once. Each row of each file is then read as an
 * IngestMember and handed to the ingest service together with the growing username list, so later
 * rows see names added by earlier ones. The content cache is cleared once, after all files are
 * processed.
 */
using Garmerio.API.Services;
using Garmerio.API.Models.Content;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Http;
using System.IO;
using Garmerio.API.Models.Ingest;
using Garmerio.API.Models.User;

namespace Garmerio.API.Controllers
{
    [Route("ingest")]
    public class IngestController : RootController
    {
        public IngestController(IControllerServiceCollection services) : base(services)
        {
        }
        [HttpPost("members")]
        [Authorize]
        public async Task<IActionResult> IngestMembers(List<IFormFile> files)
        {
            // Both checks must pass, so a signed-in caller of any other user type gets 403.
            if (!await Authorized() || !(CurrentUser is Models.User.User))
            {
                return new StatusCodeResult(403);
            }

            // Header mismatches and short rows are not reported as errors, so missing columns
            // leave the matching properties unset.
            CsvConfiguration configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                IgnoreBlankLines = true,
                HeaderValidated = null,
                MissingFieldFound = null
            };

            EntityList<UniqueValue<string>> usernameValues = await services.EntityService.GetUniqueValues<string>(typeof(UserBase), nameof(UserBase.Username));
            List<string> usernames = usernameValues.Select(u => u.Value).ToList();

            foreach (var formFile in files)
            {
                using var reader = new StreamReader(formFile.OpenReadStream());
                using var csv = new CsvReader(reader, configuration);
                foreach (var member in csv.GetRecords<IngestMember>())
                {
                    Member addedMember = await services.IngestService.AddMember(member, usernames);
                    // When the service returns null, an empty string is appended, so the list
                    // still grows by one entry per row.
                    usernames.Add(addedMember?.Username ?? "");
                }
            }
            services.ContentCacheService.ClearCacheItems();

            return new StatusCodeResult(200);
        }
    }
}
