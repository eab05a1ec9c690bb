/*
 * Serves user notifications as generic data entities. One extra endpoint marks every notification
 * read for the signed-in user after the usual authorization check.
 */
using Garmerio.API.Models.Notifications;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using System;

namespace Garmerio.API.Controllers
{
    [ApiController]
    public class UserNotificationController : EntityController<DataEntity, UserNotification>
    {
        public UserNotificationController(IControllerServiceCollection services) : base(0,
            services.EntityService, services.EntityService, services)
        { }

        [HttpGet("markallread")]
        public async Task<Models.Response.APIResponse> MarkAllRead() {
            var authorized = await Authorized();
            if (!authorized) {
                return await services.ResponseService.CreateErrorResponse(HttpContext, new AccessDeniedException());
            }

            try {
                // Exceptions from marking are caught and returned as an error response, so
                // failures reach the client as an APIResponse rather than being thrown.
                await services.NotificationService.MarkAllRead(CurrentUser);
                return await services.ResponseService.CreateResponse();
            }
            catch (Exception ex) {
                return await services.ResponseService.CreateErrorResponse(HttpContext, ex);
            }
        }
    }

}
