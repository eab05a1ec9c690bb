using System;
using Garmerio.API.Models.User;
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Models;

namespace Garmerio.API.Models.Notifications
{
    /// <summary>
    /// A message sent on SendDate to the listed users and members and to everyone holding the listed
    /// roles.
    /// </summary>
    public class Notification : DataEntity
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public DateTime SendDate { get; set; }
        public bool Sent { get; set; }
        public PointerList<UserRole> UserRoles { get; set; } = new PointerList<UserRole>();
        public PointerList<MemberRole> MemberRoles { get; set; } = new PointerList<MemberRole>();
        public PointerList<User.User> Users { get; set; } = new PointerList<User.User>();
        public PointerList<Member> Members { get; set; } = new PointerList<Member>();
    }

    /// <summary>
    /// Reminds members of assignments, for example "overdue" once DueDate is Days in the past.
    /// </summary>
    public class Reminder : Notification
    {
        public bool CourseAssigments { get; set; }
        public bool ArticleAssigments { get; set; }

        /// <summary>
        /// "notstarted", "incomplete" or "overdue".
        /// </summary>
        public string Action { get; set; }
        public int Days { get; set; }
        public bool NotifyManager { get; set; }
    }

    /// <summary>
    /// One recipient's copy of a notification.
    /// </summary>
    public class UserNotification : DataEntity
    {
        public Guid UserId { get; set; }
        public bool Read { get; set; }
        public bool IsManager { get; set; }
        public PointerItem<Notification> Notification { get; set; } = new PointerItem<Notification>();
        public PointerItem<DataEntity> RelatedItem { get; set; } = new PointerItem<DataEntity>();
    }
}
