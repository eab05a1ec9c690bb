/*
 * Serves two GET endpoints under api/activity. The first returns activity totals for a list of
 * numeric type codes, optionally narrowed by entity type, date range, interval and user. The
 * second records one activity against the current user. Each action checks authorization by action
 * name, calls the entity service, and passes the result or any thrown exception through the
 * response service.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.API.Models.Response;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Halide;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [ApiController]
    [Route("api/activity")]
    public class ActivityController : RootController
    {
        
        public ActivityController(Services.IControllerServiceCollection services) : base(services) {}

        [HttpGet]
        public async Task<APIResponse> GetActivity(string types, string entitytype = null, DateTime? datefrom = null, DateTime? dateto = null, ActivityInterval interval = ActivityInterval.Day, Guid? userId = null)
        {
            if (!await Authorized("GetActivity")) return await services.ResponseService.CreateErrorResponse(HttpContext, new API.Models.Response.Exceptions.AccessDeniedException());
            
            // The types value is required, so a missing or empty value returns a bad request
            // before any lookup runs.
            if (!types.HasValue()) return await services.ResponseService.CreateErrorResponse(HttpContext, new API.Models.Response.Exceptions.BadRequestException());

            try
            {
                Type t = null;
                if (entitytype.HasValue())
                {
                    // The entity type name is matched case-insensitively against the data types in
                    // the loaded assemblies, and a name with no match leaves t null.
                    t = Assemblies.GetDataTypes(Assemblies.GetAssemblies()).FirstOrDefault(t => t.Name.ToLower() == entitytype.ToLower());
                }

                // Each comma-separated entry that does not parse as an integer becomes 0, so
                // "3,x,5" is sent as [3, 0, 5].
                var result = await services.EntityService.GetActivity(types.Split(',').Select(t => int.TryParse(t, out int i) ? i : 0).ToList(), t, datefrom, dateto, interval, userId);

                return await services.ResponseService.CreateResponse<ActivityResult>(HttpContext, result);
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }
        
        [HttpGet("log")]
        public async Task<APIResponse> LogActivity(int type, Guid? entityid = null)
        {
            if (!await Authorized("LogActivity")) return await services.ResponseService.CreateErrorResponse(HttpContext, new API.Models.Response.Exceptions.AccessDeniedException());

            try
            {
                // The activity is stored under the current user's id, and entityid may stay null.
                await services.EntityService.SaveActivity(type, entityid, CurrentUser.Id);

                return await services.ResponseService.CreateResponse();
            }
            catch (Exception ex)
            {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }

    }
}
