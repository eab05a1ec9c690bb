/*
 * Declares notification operations: marking all of a user's notifications read, sending one to a
 * user, sending pending notifications, and sending reminders.
 */
using System;
using System.Threading.Tasks;
using Garmerio.Core.Models;

namespace Garmerio.API.Services
{
    public interface INotificationService
    {
        Task MarkAllRead(User user);

        Task SendNotifications();

        Task SendNotification(Guid userId, string title, string message,
            DataEntity relatedItem = null, bool onlyQueue = false);

        Task SendReminders();
    }
}
