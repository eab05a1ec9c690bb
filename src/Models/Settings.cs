using System;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;

namespace Garmerio.API.Models.Settings
{
    [SettingsObject("notifications")]
    public class NotificationsGeneralSettings : DataEntity
    {
        public bool EnableNotifications { get; set; } = true;
    }

    /// <summary>
    /// E-mail goes out only with UseEmail; EmailNotifications mails every recipient, whatever their
    /// own choice.
    /// </summary>
    [SettingsObject("notifications")]
    public class NotificationsEmailSettings : DataEntity
    {
        public bool UseEmail { get; set; }
        public bool EmailNotifications { get; set; }
        public string SenderEmail { get; set; }
        [AdminOnly]
        public string SMTPServer { get; set; }
        [AdminOnly]
        public int SMTPPort { get; set; } = 587;
        [AdminOnly]
        public string SMTPUsername { get; set; }
        [AdminOnly]
        public string SMTPPassword { get; set; }
    }

    [SettingsObject("advanced")]
    public class AdvancedTimeoutSettings : DataEntity
    {
        /// <summary>
        /// How long an e-mailed code (sign-up, e-mail change, password reset) stays valid.
        /// </summary>
        public int SignUpCodeMinutes { get; set; } = 15;
        public DateTime SignUpCodeExpiration => DateTime.Now.AddMinutes(SignUpCodeMinutes);
    }

    /// <summary>
    /// Widths in pixels and JPEG qualities (0-100) of the served image variants.
    /// </summary>
    [SettingsObject("media")]
    public class MediaImageSettings : DataEntity
    {
        public int SizeSmall { get; set; } = 320;
        public int SizeMedium { get; set; } = 800;
        public int SizeLarge { get; set; } = 1600;
        public int QualityLow { get; set; } = 40;
        public int QualityMedium { get; set; } = 65;
        public int QualityHigh { get; set; } = 85;
        public int QualityMax { get; set; } = 100;
    }

    /// <summary>
    /// With HideNewPosts, new posts wait for a moderator; a post is hidden once it has
    /// DislikeHideCount dislikes.
    /// </summary>
    [SettingsObject("community")]
    public class CommunityModerationSettings : DataEntity
    {
        public bool HideNewPosts { get; set; }
        public PointerList<User.User> Moderators { get; set; } = new PointerList<User.User>();
        public int DislikeHideCount { get; set; } = 5;
    }

    [SettingsObject("authentication")]
    public class AuthenticationOktaSettings : DataEntity
    {
        public string OAuthUrl { get; set; }
        public string ClientId { get; set; }
        [AdminOnly]
        public string ClientSecret { get; set; }

        /// <summary>
        /// This API's "okta" address, where the sign-in page posts back.
        /// </summary>
        public string RedirectUrl { get; set; }
    }

    /// <summary>
    /// What the site calls its content types; report headers name them by short code, e.g.
    /// "{Course} Name".
    /// </summary>
    [SettingsObject("content")]
    public class ContentNameSettings : DataEntity
    {
        public string Course { get; set; } = "Course";
        public string Courses { get; set; } = "Courses";
        public string Lesson { get; set; } = "Lesson";
        public string Lessons { get; set; } = "Lessons";
        public string Article { get; set; } = "Article";
        public string Articles { get; set; } = "Articles";
        public string Collection { get; set; } = "Collection";
        public string Topic { get; set; } = "Topic";
        public string Topics { get; set; } = "Topics";
        public string Members { get; set; } = "Members";
    }
}
