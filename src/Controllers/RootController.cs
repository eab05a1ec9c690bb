using System;
using System.Collections.Generic;
using System.Linq;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Garmerio.API.Models;
using Garmerio.API.Models.Response;
using Garmerio.API.Services;
using Halide;
using System.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Garmerio.API.Models.User;
using IsolationLevel = Garmerio.Core.Models.IsolationLevel;
using System.Runtime.CompilerServices;
#if !Isolated
using System.Transactions;
#endif
using Garmerio.API.Models.Response.Exceptions;
using System.Net;
using ContentService = Garmerio.Core.Services.ContentService;
using System.Net.Http;
using Halide.Objects;
using System.Threading.Tasks;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using EntityService = Garmerio.Core.Services.EntityService;
using User = Garmerio.API.Models.User.User;
using UserRole = Garmerio.API.Models.User.Role.UserRole;

namespace Garmerio.API.Controllers {
  [Route("api")]
  [ApiController]
  public class RootController : ControllerBase {
    protected readonly IControllerServiceCollection services;

    public RootController(IControllerServiceCollection services) {
      this.services = services;
    }

    [HttpOptions("*")]
    public void Options() { }

    protected bool UnpublishedHeader =>
      Request.Headers.ContainsKey("unpublished") ? (Request.Headers["unpublished"][0]!="false") : false;

    protected Guid? Token {
      get {
        if (Request.Headers.ContainsKey("Authorization")) {
          var header = Request.Headers["Authorization"][0];
          if (header.ToLower().StartsWith("bearer ") && header.Length >= 8) {
            return Guid.TryParse(header.Substring(7, header.Length - 7), out Guid token) ? token : null;
          }
        }

        return null;
      }
    }

    protected Core.Models.User CurrentUser {
      get {
        if (Token == null) {
          return null;
        }
        var userid = services.CacheService.Value<Guid?>($"userid-{Token.Value.ToString()}");
        Core.Models.User user = null;
        if (userid != null) {
          user = services.CacheService.Value<Core.Models.User>($"user-{userid.Value.ToString()}");
        }

        if (user == null) {
          user = services.UserService.VerifyToken<Core.Models.User>(Token.Value).GetAwaiter().GetResult();
          if (user != null) {
            if (user.Id != null) {
              services.CacheService.Add($"userid-{Token.Value.ToString()}", user.Id, DateTime.Now.AddDays(1));
              services.CacheService.Add($"user-{user.Id.Value.ToString()}", user, DateTime.Now.AddDays(1));
            }
          }
        }

        return user;
      }
      set {
        if (Token != null) {
          services.CacheService.Add($"userid-{Token.Value.ToString()}", value.Id, DateTime.Now.AddDays(1));
          services.CacheService.Add($"user-{value.Id.Value.ToString()}", value, DateTime.Now.AddDays(1));
        }
      }
    }

    protected bool IsAdmin {
      get {
        if (CurrentUser != null) {
          if (CurrentUser is User user) {
            if (user.SuperAdmin) {
              return true;
            }

            if (user.Roles != null) {
              return user.Roles.Any(r => ((UserRole)r).Administrator);
            }
          }
        }

        return false;
      }
    }

    protected void ClearUserCache(bool clearAll = false) {
      if (clearAll) {
        services.CacheService.DeleteByKeyPrefix("userid-");
        services.CacheService.DeleteByKeyPrefix("user-");
      }
      else if (Token != null) {
        var id = services.CacheService.Value<Guid?>($"userid-{Token.Value.ToString()}");
        if (id != null) {
          var userId = services.CacheService.Value<Guid>($"userid-{Token.Value.ToString()}");
          services.CacheService.Delete($"userid-{Token.Value.ToString()}");
          services.CacheService.Delete($"user-{userId.ToString()}");
        }
      }
    }

    /// <summary>
    /// Counts a wrong guess at the e-mailed code kept under the cache key; the fifth ends that code,
    /// so a six-digit code can't be found by trying them all.
    /// </summary>
    protected void CountWrongCode(string cacheKey) {
      string wrongKey = cacheKey + "/wrong/" + services.CacheService.Value<string>(cacheKey);
      int wrong = services.CacheService.Value<int>(wrongKey) + 1;
      if (wrong >= 5) {
        services.CacheService.Delete(cacheKey);
      }
      services.CacheService.Add(wrongKey, wrong, DateTime.Now.AddDays(1));
    }

    protected async Task<bool> Authorized([CallerMemberName] string methodName = "") {
      if (CurrentUser != null) {
        if (CurrentUser is User user && user.SuperAdmin) {
          return true;
        }
      }

      var callStack = new StackTrace();
      var method = callStack.GetFrames().Select(frame => frame.GetMethod())
        .FirstOrDefault(item => item.Name == methodName);

      var authorized = true;

      Authorize authMethod = null;
      if (method != null) {
        authMethod = (Authorize) method.GetCustomAttribute(typeof(Authorize));
      }

      var parentMethod = callStack.GetFrame(2).GetMethod();

      var authController = (Authorize) parentMethod.GetCustomAttribute(typeof(Authorize));

      var methodAuthorize =
        authMethod != null || parentMethod != null;

      var authVals = new List<string>();

      if (authMethod != null) {
        foreach (var authMethodVal in authMethod.Values) {
          authVals.Add(authMethodVal);
        }
      }

      if (authController != null) {
        foreach (var authControllerVal in authController.Values) {
          if (!authVals.Contains(authControllerVal)) {
            authVals.Add(authControllerVal);
          }
        }
      }

      if (methodAuthorize) {
        if (authVals.Count == 1 && authVals[0].ToLower() == ("userrole:anonymous")) {
          authorized = true;
        }
        else {
          authorized = false;

          if (Token != null && CurrentUser != null) {
            if (authVals.Count == 0) {
              authorized = true;
            }
            else {
              var roles = await services.RoleService.GetRolesForToken<Role>(Token.Value);
              foreach (string authValue in authVals) {
                string roleName;
                string roleType;
                if (authValue.Contains(":")) {
                  roleType = authValue.Substring(0, authValue.IndexOf(":"));
                  roleName = authValue.Substring(authValue.IndexOf(":") + 1,
                    authValue.Length - ((authValue.IndexOf(":") + 1)));

                  if (roles.Any(r => r.Name.ToLower() == roleName.ToLower() &&
                                     r.GetType().Name.ToLower() == roleType.ToLower())) {
                    authorized = true;
                    break;
                  }
                }
              }
            }
          }
        }
      }

      return authorized;
    }
  }
}
