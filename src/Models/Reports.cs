/*
 * Declares the row types of the reporting module. Each class is the shape of one report row, and
 * its attributes drive how rows are produced and exported. The Report attribute sets the schedule:
 * RefreshHours = 1 for hourly tables, RefreshNightly for tables rebuilt once a night, and no
 * argument for reports without a refresher. Export on a property gives its CSV header and a
 * SortOrder value, numbered from 1 in every class, plus an optional Format string or the UTCDate
 * flag. Properties without Export, mostly Guid keys, stay in the rows but not in the download. No
 * class here holds logic.
 */
using System;

namespace Garmerio.API.Models.Reports
{
    // Inside this namespace, a bare Report would name the sibling namespace Garmerio.API.Models.Report.
    using Garmerio.Core.Models.Attributes;

    // Reports with a refresher are stored tables, read back as "main"; the others are computed on
    // each request. Export marks the columns of the CSV download; "{Course}" and the like in a header
    // become the site's content names.

    [Report(RefreshHours = 1)]
    public class ArticleStatisticsReport
    {
        /// <summary>
        /// Key of the article. It is not exported, like every Guid property in these classes.
        /// </summary>
        public Guid ArticleId { get; set; }
        [Export(Header = "{Article}", SortOrder = 1)]
        public string ArticleName { get; set; }
        [Export(Header = "Author", SortOrder = 2)]
        public string Author { get; set; }
        [Export(Header = "Category", SortOrder = 3)]
        public string Category { get; set; }
        [Export(Header = "Views", SortOrder = 4)]
        public int NumViews { get; set; }
        [Export(Header = "Likes", SortOrder = 5)]
        public int NumLikes { get; set; }
        [Export(Header = "Dislikes", SortOrder = 6)]
        public int NumDislikes { get; set; }
        [Export(Header = "Comments", SortOrder = 7)]
        public int NumComments { get; set; }
        /// <summary>
        /// DatePublished can be null for an article with no publish date, while LastUpdated always
        /// holds a value.
        /// </summary>
        [Export(Header = "Published", SortOrder = 8)]
        public DateTime? DatePublished { get; set; }
        [Export(Header = "Last Updated", SortOrder = 9)]
        public DateTime LastUpdated { get; set; }
    }

    /// <summary>
    /// Its first nine exported columns match LearningReport header for header. After those, it
    /// exports Reminders Sent and Last Reminder where LearningReport has Duration, Completed and
    /// Final Score.
    /// </summary>
    [Report(RefreshHours = 1)]
    public class AssignedLearningDangerZoneReport
    {
        public Guid MemberId { get; set; }
        public Guid? MemberRoleId { get; set; }
        /// <summary>
        /// MemberRoleId is nullable, and the role's name is exported under the header Team.
        /// </summary>
        [Export(Header = "Team", SortOrder = 1)]
        public string MemberRoleName { get; set; }
        [Export(Header = "First Name", SortOrder = 2)]
        public string MemberFirstName { get; set; }
        [Export(Header = "Last Name", SortOrder = 3)]
        public string MemberLastName { get; set; }
        [Export(Header = "Job Title", SortOrder = 4)]
        public string MemberJobTitle { get; set; }
        public Guid? ManagerId { get; set; }
        [Export(Header = "Manager First Name", SortOrder = 5)]
        public string ManagerFirstName { get; set; }
        [Export(Header = "Manager Last Name", SortOrder = 6)]
        public string ManagerLastName { get; set; }
        [Export(Header = "Manager Job Title", SortOrder = 7)]
        public string ManagerJobTitle { get; set; }
        /// <summary>
        /// CourseId and ArticleId are both nullable, so by type a row can carry either, both or
        /// neither.
        /// </summary>
        public Guid? CourseId { get; set; }
        [Export(Header = "{Course}", SortOrder = 8)]
        public string CourseName { get; set; }
        public Guid? ArticleId { get; set; }
        [Export(Header = "{Article}", SortOrder = 9)]
        public string ArticleName { get; set; }
        [Export(Header = "Completion Time (min)", SortOrder = 10)]
        public int? CompletionTime { get; set; }
        /// <summary>
        /// P0 is the .NET percent format with no decimals; it multiplies by 100, so the value is a
        /// fraction: 0.756 prints as 76%.
        /// </summary>
        [Export(Header = "Complete", SortOrder = 11, Format = "P0")]
        public double PercentComplete { get; set; }
        [Export(Header = "Due", SortOrder = 12)]
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// The reminder count is a plain int and the last reminder date is nullable; nothing in the
        /// class ties the two together.
        /// </summary>
        [Export(Header = "Reminders Sent", SortOrder = 13)]
        public int NumRemindersSent { get; set; }
        [Export(Header = "Last Reminder", SortOrder = 14)]
        public DateTime? LastReminderSentDate { get; set; }
        /// <summary>
        /// Not exported. This row property is separate from the SortOrder argument that each Export
        /// attribute carries.
        /// </summary>
        public int? SortOrder { get; set; }
    }

    /// <summary>
    /// The smallest per-member progress row: an optional course, article or collection and a
    /// completion fraction. MemberId is its only non-nullable key.
    /// </summary>
    [Report(RefreshHours = 1)]
    public class AssignedLearningProgressReport
    {
        public Guid MemberId { get; set; }
        public Guid? CourseId { get; set; }
        [Export(Header = "{Course}", SortOrder = 1)]
        public string CourseName { get; set; }
        public Guid? ArticleId { get; set; }
        [Export(Header = "{Article}", SortOrder = 2)]
        public string ArticleName { get; set; }
        public Guid? CollectionId { get; set; }
        [Export(Header = "{Collection}", SortOrder = 3)]
        public string CollectionName { get; set; }
        /// <summary>
        /// Uses P0 like the Complete columns of the other member reports, so 0.25 exports as 25%.
        /// </summary>
        [Export(Header = "Complete", SortOrder = 4, Format = "P0")]
        public double PercentComplete { get; set; }
    }

    /// <summary>
    /// Rebuilt nightly. Only the date and the two counts are exported; MemberId, CourseId and
    /// FinalScore stay in the row.
    /// </summary>
    [Report(RefreshNightly = true)]
    public class CourseCompletionTrendReport
    {
        public Guid MemberId { get; set; }
        public Guid CourseId { get; set; }
        /// <summary>
        /// UTCDate is set and the format M/d/yyyy has no time part, so the export shows only month,
        /// day and four-digit year, with no leading zeros on month or day.
        /// </summary>
        [Export(Header = "Date", SortOrder = 1, UTCDate = true, Format = "M/d/yyyy")]
        public DateTime? DateCompleted { get; set; }
        public double? FinalScore { get; set; }
        [Export(Header = "Completions", SortOrder = 2)]
        public int NumCompletions { get; set; }
        [Export(Header = "Failures", SortOrder = 3)]
        public int NumFailures { get; set; }
    }

    /// <summary>
    /// Both minute columns are nullable: CompletionTime mirrors the course's own int? field, and
    /// AverageDuration sits beside it.
    /// </summary>
    [Report(RefreshNightly = true)]
    public class CourseDurationReport
    {
        public Guid CourseId { get; set; }
        [Export(Header = "{Course}", SortOrder = 1)]
        public string CourseName { get; set; }
        [Export(Header = "Instructor", SortOrder = 2)]
        public string Instructor { get; set; }
        [Export(Header = "Category", SortOrder = 3)]
        public string Category { get; set; }
        [Export(Header = "Completion Time (min)", SortOrder = 4)]
        public int? CompletionTime { get; set; }
        [Export(Header = "Average Duration (min)", SortOrder = 5)]
        public int? AverageDuration { get; set; }
    }

    /// <summary>
    /// Exports Likes but has no Dislikes column, unlike ArticleStatisticsReport.
    /// </summary>
    [Report(RefreshHours = 1)]
    public class CourseStatisticsReport
    {
        public Guid CourseId { get; set; }
        [Export(Header = "{Course}", SortOrder = 1)]
        public string CourseName { get; set; }
        [Export(Header = "Instructor", SortOrder = 2)]
        public string Instructor { get; set; }
        [Export(Header = "Category", SortOrder = 3)]
        public string Category { get; set; }
        /// <summary>
        /// The plural placeholder {Lessons} is a different token from the singular {Lesson} used in
        /// QuestionEfficacyReport.
        /// </summary>
        [Export(Header = "{Lessons}", SortOrder = 4)]
        public int NumLessons { get; set; }
        [Export(Header = "Questions", SortOrder = 5)]
        public int NumQuestions { get; set; }
        [Export(Header = "Likes", SortOrder = 6)]
        public int NumLikes { get; set; }
        [Export(Header = "Comments", SortOrder = 7)]
        public int NumComments { get; set; }
        [Export(Header = "Completion Time (min)", SortOrder = 8)]
        public int? CompletionTime { get; set; }
        [Export(Header = "Published", SortOrder = 9)]
        public DateTime? DatePublished { get; set; }
        [Export(Header = "Last Updated", SortOrder = 10)]
        public DateTime LastUpdated { get; set; }
    }

    /// <summary>
    /// AuthorId is a non-nullable Guid, so every row has an author key. Replies and Hidden Replies
    /// are kept as two separate counts.
    /// </summary>
    [Report(RefreshHours = 1)]
    public class DiscussionStatisticsReport
    {
        public Guid DiscussionId { get; set; }
        [Export(Header = "Discussion", SortOrder = 1)]
        public string DiscussionName { get; set; }
        public Guid AuthorId { get; set; }
        [Export(Header = "Author First Name", SortOrder = 2)]
        public string AuthorFirstName { get; set; }
        [Export(Header = "Author Last Name", SortOrder = 3)]
        public string AuthorLastName { get; set; }
        [Export(Header = "Replies", SortOrder = 4)]
        public int NumReplies { get; set; }
        [Export(Header = "Hidden Replies", SortOrder = 5)]
        public int NumHiddenReplies { get; set; }
        [Export(Header = "Likes", SortOrder = 6)]
        public int NumLikes { get; set; }
        [Export(Header = "Dislikes", SortOrder = 7)]
        public int NumDislikes { get; set; }
        /// <summary>
        /// Both dates are non-nullable DateTime values, unlike the nullable DatePublished of the
        /// content reports.
        /// </summary>
        [Export(Header = "Created", SortOrder = 8)]
        public DateTime DateCreated { get; set; }
        [Export(Header = "Last Activity", SortOrder = 9)]
        public DateTime LastActivity { get; set; }
    }

    /// <summary>
    /// Shares its member, manager and item columns with AssignedLearningDangerZoneReport. It adds
    /// Duration (min) next to Completion Time (min), and both are nullable minutes.
    /// </summary>
    [Report(RefreshHours = 1)]
    public class LearningReport
    {
        public Guid MemberId { get; set; }
        public Guid? MemberRoleId { get; set; }
        [Export(Header = "Team", SortOrder = 1)]
        public string MemberRoleName { get; set; }
        [Export(Header = "First Name", SortOrder = 2)]
        public string MemberFirstName { get; set; }
        [Export(Header = "Last Name", SortOrder = 3)]
        public string MemberLastName { get; set; }
        [Export(Header = "Job Title", SortOrder = 4)]
        public string MemberJobTitle { get; set; }
        public Guid? ManagerId { get; set; }
        [Export(Header = "Manager First Name", SortOrder = 5)]
        public string ManagerFirstName { get; set; }
        [Export(Header = "Manager Last Name", SortOrder = 6)]
        public string ManagerLastName { get; set; }
        [Export(Header = "Manager Job Title", SortOrder = 7)]
        public string ManagerJobTitle { get; set; }
        public Guid? CourseId { get; set; }
        [Export(Header = "{Course}", SortOrder = 8)]
        public string CourseName { get; set; }
        public Guid? ArticleId { get; set; }
        [Export(Header = "{Article}", SortOrder = 9)]
        public string ArticleName { get; set; }
        [Export(Header = "Completion Time (min)", SortOrder = 10)]
        public int? CompletionTime { get; set; }
        [Export(Header = "Duration (min)", SortOrder = 11)]
        public int? Duration { get; set; }
        [Export(Header = "Complete", SortOrder = 12, Format = "P0")]
        public double PercentComplete { get; set; }
        [Export(Header = "Due", SortOrder = 13)]
        public DateTime? DueDate { get; set; }
        [Export(Header = "Completed", SortOrder = 14)]
        public DateTime? DateCompleted { get; set; }
        /// <summary>
        /// Also formatted with P0, so a stored fraction such as 0.9 exports as 90%. The property is
        /// nullable.
        /// </summary>
        [Export(Header = "Final Score", SortOrder = 15, Format = "P0")]
        public double? FinalScore { get; set; }
        /// <summary>
        /// As in AssignedLearningDangerZoneReport, this is a row property with no Export.
        /// </summary>
        public int? SortOrder { get; set; }
    }

    /// <summary>
    /// Each row pairs one member's Correct flag for one question with a PercentFailure exported as
    /// a percentage. Correct itself is not exported, and neither are the four Guid keys.
    /// </summary>
    [Report(RefreshNightly = true)]
    public class QuestionEfficacyReport
    {
        public Guid MemberId { get; set; }
        public Guid CourseId { get; set; }
        [Export(Header = "{Course}", SortOrder = 1)]
        public string CourseName { get; set; }
        public Guid LessonId { get; set; }
        [Export(Header = "{Lesson}", SortOrder = 2)]
        public string LessonName { get; set; }
        public Guid QuestionId { get; set; }
        [Export(Header = "Question", SortOrder = 3)]
        public string QuestionText { get; set; }
        public bool Correct { get; set; }
        [Export(Header = "Failure Rate", SortOrder = 4, Format = "P0")]
        public double PercentFailure { get; set; }
    }

    /// <summary>
    /// DueDate is kept but not exported. DateSigned is nullable, like Signature.DateSigned in the
    /// content models.
    /// </summary>
    [Report(RefreshHours = 1)]
    public class SignatureReport
    {
        public Guid MemberId { get; set; }
        [Export(Header = "First Name", SortOrder = 1)]
        public string MemberFirstName { get; set; }
        [Export(Header = "Last Name", SortOrder = 2)]
        public string MemberLastName { get; set; }
        public Guid? ManagerId { get; set; }
        [Export(Header = "Manager First Name", SortOrder = 3)]
        public string ManagerFirstName { get; set; }
        [Export(Header = "Manager Last Name", SortOrder = 4)]
        public string ManagerLastName { get; set; }
        public Guid? ArticleId { get; set; }
        [Export(Header = "{Article}", SortOrder = 5)]
        public string ArticleName { get; set; }
        public DateTime? DueDate { get; set; }
        [Export(Header = "Signed", SortOrder = 6)]
        public DateTime? DateSigned { get; set; }
    }

    /// <summary>
    /// Counts discussions and posts per topic key. The header placeholder {Topic} is filled with
    /// the site's content name.
    /// </summary>
    [Report(RefreshHours = 1)]
    public class TopicStatisticsReport
    {
        public Guid TopicId { get; set; }
        [Export(Header = "{Topic}", SortOrder = 1)]
        public string TopicName { get; set; }
        [Export(Header = "Discussions", SortOrder = 2)]
        public int NumDiscussions { get; set; }
        [Export(Header = "Posts", SortOrder = 3)]
        public int NumPosts { get; set; }
        [Export(Header = "Likes", SortOrder = 4)]
        public int NumLikes { get; set; }
        [Export(Header = "Dislikes", SortOrder = 5)]
        public int NumDislikes { get; set; }
        [Export(Header = "Published", SortOrder = 6)]
        public DateTime? DatePublished { get; set; }
        [Export(Header = "Last Updated", SortOrder = 7)]
        public DateTime LastUpdated { get; set; }
    }

    /// <summary>
    /// Has neither RefreshHours nor RefreshNightly, so it is one of the reports computed on each
    /// request. It has no Guid key and holds only totals.
    /// </summary>
    [Report]
    public class ArticleUsageReport
    {
        [Export(Header = "{Articles}", SortOrder = 1)]
        public int Count { get; set; }
        [Export(Header = "Published", SortOrder = 2)]
        public int PublishedCount { get; set; }
        [Export(Header = "Unpublished", SortOrder = 3)]
        public int UnpublishedCount { get; set; }
        [Export(Header = "Likes", SortOrder = 4)]
        public int LikedCount { get; set; }
        [Export(Header = "Dislikes", SortOrder = 5)]
        public int DislikedCount { get; set; }
    }

    [Report]
    public class CommunityUsageReport
    {
        [Export(Header = "{Topics}", SortOrder = 1)]
        public int TopicCount { get; set; }
        [Export(Header = "Discussions", SortOrder = 2)]
        public int DiscussionCount { get; set; }
        [Export(Header = "Replies", SortOrder = 3)]
        public int ReplyCount { get; set; }
        [Export(Header = "Likes", SortOrder = 4)]
        public int LikedCount { get; set; }
        [Export(Header = "Dislikes", SortOrder = 5)]
        public int DislikedCount { get; set; }
    }

    /// <summary>
    /// Has no Dislikes column. Its fifth column is an average completion time in minutes that can
    /// be null.
    /// </summary>
    [Report]
    public class CourseUsageReport
    {
        [Export(Header = "{Courses}", SortOrder = 1)]
        public int Count { get; set; }
        [Export(Header = "Published", SortOrder = 2)]
        public int PublishedCount { get; set; }
        [Export(Header = "Unpublished", SortOrder = 3)]
        public int UnpublishedCount { get; set; }
        [Export(Header = "Likes", SortOrder = 4)]
        public int LikedCount { get; set; }
        [Export(Header = "Average Completion Time (min)", SortOrder = 5)]
        public int? AverageCompletionTime { get; set; }
    }

    /// <summary>
    /// Unlike the Date of MemberSignInsReport, this Date carries neither Format nor UTCDate.
    /// MemberId stays unexported.
    /// </summary>
    [Report]
    public class MemberSignInDetailReport
    {
        [Export(Header = "Date", SortOrder = 1)]
        public DateTime Date { get; set; }
        public Guid MemberId { get; set; }
        [Export(Header = "First Name", SortOrder = 2)]
        public string FirstName { get; set; }
        [Export(Header = "Last Name", SortOrder = 3)]
        public string LastName { get; set; }
        [Export(Header = "Job Title", SortOrder = 4)]
        public string JobTitle { get; set; }
        [Export(Header = "Location", SortOrder = 5)]
        public string Location { get; set; }
    }

    /// <summary>
    /// One count per Date. The date uses the same UTCDate flag and M/d/yyyy format as the
    /// completion trend.
    /// </summary>
    [Report]
    public class MemberSignInsReport
    {
        [Export(Header = "Date", SortOrder = 1, UTCDate = true, Format = "M/d/yyyy")]
        public DateTime Date { get; set; }
        [Export(Header = "Sign-ins", SortOrder = 2)]
        public int NumSignins { get; set; }
    }

    /// <summary>
    /// Same shape and date format as MemberSignInsReport, counting sign-ups instead of sign-ins.
    /// </summary>
    [Report]
    public class NewMemberSignupsReport
    {
        [Export(Header = "Date", SortOrder = 1, UTCDate = true, Format = "M/d/yyyy")]
        public DateTime Date { get; set; }
        [Export(Header = "Sign-ups", SortOrder = 2)]
        public int NumSignups { get; set; }
    }

    /// <summary>
    /// Teams is the header here, while the member reports export a role name under Team. {Members}
    /// is filled with the site's content name.
    /// </summary>
    [Report]
    public class PeopleUsageReport
    {
        [Export(Header = "Back-office Users", SortOrder = 1)]
        public int BackOfficeUserCount { get; set; }
        [Export(Header = "{Members}", SortOrder = 2)]
        public int MemberCount { get; set; }
        [Export(Header = "Teams", SortOrder = 3)]
        public int TeamCount { get; set; }
        [Export(Header = "Sign-ins", SortOrder = 4)]
        public int SignInCount { get; set; }
    }
}
