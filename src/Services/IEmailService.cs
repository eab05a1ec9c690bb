/*
 * Sends one templated e-mail to one recipient, filling the template from optional short codes and
 * from any data entities passed in.
 */
using Garmerio.API.Models;
using Garmerio.API.Models.Notifications;
using Garmerio.API.Models.Settings;
using Garmerio.API.Models.Upload;
using Garmerio.API.Models.User;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Enumerable = System.Linq.Enumerable;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Halide;
using Halide.Objects;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Roles = Garmerio.API.Models.User.Role.UserRole;

namespace Garmerio.API.Services {
  public interface IEmailService {
    /// <summary>
    /// The entities are a params array, so callers may pass none, one or several after the optional
    /// arguments.
    /// </summary>
    Task SendEmail(string templateFilename, string recipientEmail, string recipientName = null,
      Dictionary<string, object> customShortCodes = null, params DataEntity[] entities);
  }
}
