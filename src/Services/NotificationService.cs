/*
 * Creates in-app notifications and emails, delivers them, and marks them read, working only
 * through the entity, user, cache, email and settings services it is given. SendNotification saves
 * one Notification plus one UserNotification and, unless queued, runs SendNotifications.
 * SendNotifications expands each due Notification's roles and listed users into recipients, saves
 * a UserNotification for each, emails those who qualify and flags the Notification as sent.
 * SendReminders builds assignment queries whose filters depend on each reminder's Action and Days,
 * and skips assignments that already hold a UserNotification for that reminder. MarkAllRead sets
 * Read on a user's unread UserNotifications.
 */
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Notifications;
using Garmerio.API.Models.Settings;
using Garmerio.API.Models.User;
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Models;
using Garmerio.Core.Models.System;
using Garmerio.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Garmerio.API.Services
{
    /// <summary>
    /// Every public method first reads NotificationsGeneralSettings and returns at once, saving and
    /// sending nothing, when EnableNotifications is false; no state is kept between calls beyond
    /// the injected services.
    /// </summary>
    public class NotificationService : INotificationService
    {
        /// <summary>
        /// userService is only used for the role lookups in SendNotifications, and cacheService
        /// only for ClearCacheItems and for UpdateLastJobRun in SendNotification.
        /// </summary>
        private readonly IUserService userService;
        private readonly IEntityService entityService;
        private readonly IContentCacheService cacheService;
        private readonly IEmailService emailService;
        private readonly ISettingsService settingsService;

        public NotificationService(IUserService userService,
                                   IEntityService entityService,
                                   IContentCacheService cacheService,
                                   IEmailService emailService,
                                   ISettingsService settingsService)
        {
            this.userService = userService;
            this.entityService = entityService;
            this.cacheService = cacheService;
            this.emailService = emailService;
            this.settingsService = settingsService;
        }

        public async Task MarkAllRead(Core.Models.User user)
        {
            ListResult<UserNotification> notifications;
            NotificationsGeneralSettings generalSettings = await entityService.GetSetting<NotificationsGeneralSettings>();

            if (!generalSettings.EnableNotifications)
                return;

            // Only this user's rows whose Read field is still false are selected, so a second call
            // finds nothing to update.
            notifications = await entityService.GetAll<UserNotification>(new List<QueryParameter>()
            {
                new QueryParameter { Field = "UserId", Operator = QueryOperator.EqualTo, Value = user.Id },
                new QueryParameter { Field = "Read", Operator = QueryOperator.EqualTo, Value = false }
            });

            if (notifications.Content.Any())
            {

                foreach (var notification in notifications.Content)
                {
                    // Each row is updated by its own awaited UpdateField call, so ten unread
                    // notifications mean ten calls; if one throws, those before it stay marked
                    // read and the cache is not cleared.
                    await entityService.UpdateField(notification.Id.Value, "Read", true);
                }

                // The cache is cleared once, after all updates, and only when at least one row was
                // found.
                cacheService.ClearCacheItems();
            }
        }

        public async Task SendNotifications()
        {
            NotificationsGeneralSettings generalSettings = await entityService.GetSetting<NotificationsGeneralSettings>();

            if (!generalSettings.EnableNotifications)
                return;

            // Due means Sent is false and SendDate is at or before the current UTC time; a
            // notification with a future SendDate is left for a later call. UseListMode is turned
            // off for this query only.
            ListResult<Notification> notifications = await entityService.GetAll<Notification>(new List<QueryParameter>()
            {
                new QueryParameter { Field = "Sent", Operator = QueryOperator.EqualTo, Value = false },
                new QueryParameter { Field = "SendDate", Operator = QueryOperator.LessThanOrEqualTo, Value = DateTime.UtcNow }
            }, new ListSettings { UseListMode = false });

            // The cache is cleared before any recipient is processed, and only when something is
            // due.
            if (notifications.Content.Any())
                cacheService.ClearCacheItems();

            // Email settings are read once per run and shared by every notification in the loop.
            NotificationsEmailSettings emailSettings = await entityService.GetSetting<NotificationsEmailSettings>();

            foreach (var notification in notifications.Content)
            {
                // Recipients are gathered in order from users holding a listed user role, members
                // holding a listed member role, then the users and members attached directly.
                List<UserBase> users = new List<UserBase>();

                if (notification.UserRoles.Any())
                {
                    // With user roles A and B, the filter is a Roles relationship whose Id is
                    // AnyOf [A.Id, B.Id], so users holding either role are returned.
                    var result = await userService.GetAll<Models.User.User>(new List<QueryParameter>()
                    {
                        new QueryParameter
                        {
                            RelatedObject = typeof(UserRole),
                            RelatedOperator = RelatedOperator.Relationship,
                            RelatedField = "Roles",
                            RelatedParameters = new List<QueryParameter>()
                            {
                                new QueryParameter { Field = "Id", Operator = QueryOperator.AnyOf, Value = notification.UserRoles.Select(r => r.Id).ToArray() }
                            }
                        }
                    });

                    if (result.Content.Any())
                        users.AddRange(result.Content);
                }

                if (notification.MemberRoles.Any())
                {
                    var result = await userService.GetAll<Member>(new List<QueryParameter>()
                    {
                        new QueryParameter
                        {
                            RelatedObject = typeof(MemberRole),
                            RelatedOperator = RelatedOperator.Relationship,
                            RelatedField = "Roles",
                            RelatedParameters = new List<QueryParameter>()
                            {
                                new QueryParameter { Field = "Id", Operator = QueryOperator.AnyOf, Value = notification.MemberRoles.Select(r => r.Id).ToArray() }
                            }
                        }
                    });

                    if (result.Content.Any())
                        users.AddRange(result.Content);
                }

                if (notification.Users.Any())
                    users.AddRange(notification.Users);

                if (notification.Members.Any())
                    users.AddRange(notification.Members);

                // Distinct relies on UserBase equality, so someone reached through both a role and
                // a direct listing gets one UserNotification only if those two objects compare
                // equal.
                foreach (var user in users.Distinct())
                {
                    // Create UserNotification
                    UserNotification userNotification = new UserNotification { UserId = user.Id.Value };
                    // Only the Notification link is set here; RelatedItem keeps whatever the new
                    // object holds, and its Entity is still passed to the email.
                    userNotification.Notification.Entity = notification;

                    await entityService.Save(userNotification);

                    // Either flag is enough, so when the global EmailNotifications setting is on
                    // every recipient is emailed whatever their own preference. The
                    // UserNotification is saved first, so it exists even if sending throws.
                    if (user.EmailNotifications || emailSettings.EmailNotifications)
                        await emailService.SendEmail("NewNotification.html", user.Email, user.FullName, null, user, userNotification, notification, userNotification.RelatedItem.Entity);
                }

                // Sent is set only after every recipient has been saved and emailed; if any step
                // throws, the notification stays unsent and a later run processes it again from
                // its first recipient.
                notification.Sent = true;
                await entityService.Save(notification);
            }
        }
        
        public async Task SendReminders()
        {
            NotificationsGeneralSettings generalSettings = await entityService.GetSetting<NotificationsGeneralSettings>();

            if (!generalSettings.EnableNotifications)
                return;

            // All reminders are loaded unfiltered; each reminder's CourseAssigments and
            // ArticleAssigments flags decide which assignment queries run, and with both false it
            // produces nothing.
            ListResult<Reminder> reminders = await entityService.GetAll<Reminder>();

            NotificationsEmailSettings emailSettings = await entityService.GetSetting<NotificationsEmailSettings>();

            foreach (var reminder in reminders.Content)
            {
                // Course and article results share one list. Both queries join Member on MemberId
                // to copy the assignee's email, names and email preference into the User fields,
                // and a RootQuery on ReportsTo copies the manager's into the Manager fields; the
                // loop below reads these copied values.
                List<Assignment> assignments = new List<Assignment>();

                if (reminder.CourseAssigments)
                {
                    // Course filters by Action: "notstarted" keeps assignments with no
                    // CourseProgress row for that member and course and a DateCreated at least
                    // Days ago; any other Action needs an uncompleted progress row, with
                    // "incomplete" also needing DateStarted at least Days ago and "overdue" a
                    // DueDate at least Days past. With Days 7 and "overdue", an assignment due 8
                    // days ago matches and one due 6 days ago does not.
                    assignments.AddRange((await entityService.GetAll<Assignment>(new List<QueryParameter>()
                    {
                        new QueryParameter { Field = "CourseId", Operator = QueryOperator.NotNull },
                        new QueryParameter
                        {
                            RelatedObject = typeof(Member),
                            RelatedOperator = RelatedOperator.Join,
                            Field = "MemberId",
                            RelatedField = "Id",
                            SelectFields = new Dictionary<string, string>
                            {
                                { "Email", "UserEmail" },
                                { "FirstName", "UserFirstName" },
                                { "LastName", "UserLastName" },
                                { "EmailNotifications", "UserEmailNotifications" }
                            },
                            RelatedParameters = new List<QueryParameter>
                            {
                                new QueryParameter
                                {
                                    // ManagerId is filled only by this select, and a null
                                    // ManagerId later skips the manager notification.
                                    RelatedObject = typeof(Member),
                                    RelatedOperator = RelatedOperator.RootQuery,
                                    RelatedField = "ReportsTo",
                                    SelectFields = new Dictionary<string, string>
                                    {
                                        { "Id", "ManagerId" },
                                        { "Email", "ManagerEmail" },
                                        { "FirstName", "ManagerFirstName" },
                                        { "LastName", "ManagerLastName" },
                                        { "EmailNotifications", "ManagerEmailNotifications" }
                                    }
                                }
                            }
                        },
                        new QueryParameter
                        {
                            RelatedObject = typeof(CourseProgress),
                            RelatedOperator = reminder.Action == "notstarted" ? RelatedOperator.NoneOf : RelatedOperator.Any,
                            Field = "CourseId",
                            RelatedField = "CourseId",
                            RelatedParameters = reminder.Action == "notstarted" ? new List<QueryParameter>
                            {
                                new QueryParameter { Field = "MemberId", Operator = QueryOperator.EqualToField, Value = "MemberId" }
                            } : new List<QueryParameter>
                            {
                                new QueryParameter { Field = "MemberId", Operator = QueryOperator.EqualToField, Value = "MemberId" },
                                new QueryParameter { Field = "Completed", Operator = QueryOperator.EqualTo, Value = false },
                                reminder.Action == "incomplete" ? new QueryParameter { Field = "DateStarted", Operator = QueryOperator.LessThanOrEqualTo, Value = DateTime.UtcNow.AddDays(-reminder.Days) } : null
                            }
                        },
                        reminder.Action == "notstarted" ? new QueryParameter { Field = "DateCreated", Operator = QueryOperator.LessThanOrEqualTo, Value = DateTime.UtcNow.AddDays(-reminder.Days) } :
                               reminder.Action == "overdue" ? new QueryParameter { Field = "DueDate", Operator = QueryOperator.LessThanOrEqualTo, Value = DateTime.UtcNow.AddDays(-reminder.Days) } : null,
                        new QueryParameter
                        {
                            RelatedObject = typeof(UserNotification),
                            RelatedOperator = RelatedOperator.NoneOf,
                            Field = "MemberId",
                            RelatedField = "UserId",
                            RelatedParameters = new List<QueryParameter>
                            {
                                new QueryParameter {
                                    // An assignment is dropped if its member already has a
                                    // UserNotification linked to this reminder whose RelatedItem
                                    // is this same assignment, matched by Id against the outer
                                    // row. The guard relies on the member's UserNotification saved
                                    // in the loop below; the manager's copies carry the manager's
                                    // UserId and do not count.
                                    RelatedObject = typeof(Reminder),
                                    RelatedOperator = RelatedOperator.Relationship,
                                    RelatedField = "Notification",
                                    RelatedParameters = new List<QueryParameter>
                                    {
                                        new QueryParameter { Field = "Id", Operator = QueryOperator.EqualTo, Value = reminder.Id }
                                    }
                                },
                                new QueryParameter {
                                    RelatedObject = typeof(Assignment),
                                    RelatedOperator = RelatedOperator.Relationship,
                                    RelatedField = "RelatedItem",
                                    RelatedParameters = new List<QueryParameter>
                                    {
                                        new QueryParameter { Field = "Id", Operator = QueryOperator.EqualToField, Value = "Id" }
                                    }
                                },
                            }
                        }
                    })).Content); 
                }

                if (reminder.ArticleAssigments)
                {
                    // Article filters: the member must have no Signature for the article.
                    // "overdue" then needs DueDate at least Days past, "incomplete" needs
                    // DateCreated at least Days ago, and any other Action, "notstarted" included,
                    // instead needs no CompleteArticle ActivityLog by that member for the article,
                    // with no date limit.
                    assignments.AddRange((await entityService.GetAll<Assignment>(new List<QueryParameter>()
                    {
                        new QueryParameter { Field = "ArticleId", Operator = QueryOperator.NotNull },
                        new QueryParameter
                        {
                            RelatedObject = typeof(Member),
                            RelatedOperator = RelatedOperator.Join,
                            Field = "MemberId",
                            RelatedField = "Id",
                            SelectFields = new Dictionary<string, string>
                            {
                                { "Email", "UserEmail" },
                                { "FirstName", "UserFirstName" },
                                { "LastName", "UserLastName" },
                                { "EmailNotifications", "UserEmailNotifications" }
                            },
                            RelatedParameters = new List<QueryParameter>
                            {
                                new QueryParameter
                                {
                                    RelatedObject = typeof(Member),
                                    RelatedOperator = RelatedOperator.RootQuery,
                                    RelatedField = "ReportsTo",
                                    SelectFields = new Dictionary<string, string>
                                    {
                                        { "Id", "ManagerId" },
                                        { "Email", "ManagerEmail" },
                                        { "FirstName", "ManagerFirstName" },
                                        { "LastName", "ManagerLastName" },
                                        { "EmailNotifications", "ManagerEmailNotifications" }
                                    }
                                }
                            }
                        },
                        new QueryParameter
                        {
                            RelatedObject = typeof(Signature),
                            RelatedOperator = RelatedOperator.NoneOf,
                            Field = "ArticleId",
                            RelatedField = "EntityId",
                            RelatedParameters = new List<QueryParameter>
                            {
                                new QueryParameter { Field = "MemberId", Operator = QueryOperator.EqualToField, Value = "MemberId" }
                            }
                        },
                        reminder.Action == "overdue" ? new QueryParameter { Field = "DueDate", Operator = QueryOperator.LessThanOrEqualTo, Value = DateTime.UtcNow.AddDays(-reminder.Days) } :
                        reminder.Action == "incomplete" ? new QueryParameter { Field = "DateCreated", Operator = QueryOperator.LessThanOrEqualTo, Value = DateTime.UtcNow.AddDays(-reminder.Days) } : new QueryParameter
                        {
                            RelatedObject = typeof(ActivityLog),
                            RelatedOperator = RelatedOperator.NoneOf,
                            Field = "ArticleId",
                            RelatedField = "EntityId",
                            RelatedParameters = new List<QueryParameter>
                            {
                                new QueryParameter { Field = "UserId", Operator = QueryOperator.EqualToField, Value = "MemberId" },
                                new QueryParameter { Field = "ActivityType", Operator = QueryOperator.EqualTo, Value = ActivityType.CompleteArticle }
                            }
                        },
                        new QueryParameter
                        {
                            RelatedObject = typeof(UserNotification),
                            RelatedOperator = RelatedOperator.NoneOf,
                            Field = "MemberId",
                            RelatedField = "UserId",
                            RelatedParameters = new List<QueryParameter>
                            {
                                new QueryParameter {
                                    // Same repeat guard as the course query, keyed on this
                                    // reminder and assignment.
                                    RelatedObject = typeof(Reminder),
                                    RelatedOperator = RelatedOperator.Relationship,
                                    RelatedField = "Notification",
                                    RelatedParameters = new List<QueryParameter>
                                    {
                                        new QueryParameter { Field = "Id", Operator = QueryOperator.EqualTo, Value = reminder.Id }
                                    }
                                },
                                new QueryParameter {
                                    RelatedObject = typeof(Assignment),
                                    RelatedOperator = RelatedOperator.Relationship,
                                    RelatedField = "RelatedItem",
                                    RelatedParameters = new List<QueryParameter>
                                    {
                                        new QueryParameter { Field = "Id", Operator = QueryOperator.EqualToField, Value = "Id" }
                                    }
                                },
                            }
                        }
                    })).Content);
                }

                // Distinct uses Assignment equality, so an assignment returned by both queries is
                // handled once only if the two instances compare equal.
                foreach (var assignment in assignments.Distinct())
                {
                    // Create UserNotification
                    UserNotification userNotification = new UserNotification { UserId = assignment.MemberId };
                    userNotification.Notification.Entity = reminder;
                    // Linking the assignment as RelatedItem is what the repeat guard matches on
                    // later runs.
                    userNotification.RelatedItem.Entity = assignment;

                    // Saved before emailing, so later runs skip this reminder and assignment even
                    // if the email throws.
                    await entityService.Save(userNotification);

                    // Notify User
                    if (assignment.UserEmailNotifications || emailSettings.EmailNotifications)
                        await emailService.SendEmail("NewNotification.html", assignment.UserEmail, assignment.UserFullName, null, assignment, userNotification, reminder);

                    // Notify Manager
                    if (reminder.NotifyManager && assignment.ManagerId != null)
                    {
                        // The manager gets a separate UserNotification with IsManager set, for the
                        // same reminder and assignment, so a manager of several matching assignees
                        // receives one per assignment.
                        userNotification = new UserNotification { UserId = assignment.ManagerId.Value, IsManager = true };
                        userNotification.Notification.Entity = reminder;
                        userNotification.RelatedItem.Entity = assignment;

                        await entityService.Save(userNotification);

                        // As for the assignee, the global email setting overrides the manager's
                        // own preference.
                        if (assignment.ManagerEmailNotifications || emailSettings.EmailNotifications)
                            await emailService.SendEmail("NewNotification.html", assignment.ManagerEmail, assignment.ManagerFullname, null, assignment, userNotification, reminder);

                    }
                }
            }
        }

        public async Task SendNotification(Guid userId, string title, string message, DataEntity relatedItem = null, bool onlyQueue = false)
        {
            NotificationsGeneralSettings generalSettings = await entityService.GetSetting<NotificationsGeneralSettings>();

            if (!generalSettings.EnableNotifications)
                return;

            // Create Notification
            Notification notification = new Notification
            {
                Name = title,
                Title = title,
                Message = message,
                SendDate = DateTime.UtcNow
            };

            // Name and Title both take the title; the Notification is saved before the
            // UserNotification that links to it.
            await entityService.Save(notification);

            // Create UserNotification
            UserNotification userNotification = new UserNotification { UserId = userId };
            userNotification.Notification.Entity = notification;
            // relatedItem may be null and is stored as given.
            userNotification.RelatedItem.Entity = relatedItem;

            await entityService.Save(userNotification);

            // Unless onlyQueue is set, the "notifications" job marker is updated and the full send
            // pass runs, processing every due unsent Notification rather than only this one; with
            // onlyQueue both steps are skipped.
            if (!onlyQueue)
            {
                cacheService.UpdateLastJobRun("notifications");
                await SendNotifications();
            }

        }
    }
}
