using System;
using System.Collections.Generic;
using Garmerio.API.Models.Community;
using Garmerio.API.Models.Interfaces;
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Attributes;

namespace Garmerio.API.Models.Content
{
    /// <summary>
    /// Content edited in the back office and reachable by its slug.
    /// </summary>
    public class EditableContent : Core.Models.Content
    {
        public string Slug { get; set; }

        /// <summary>
        /// Set on search results that were searched under a parent.
        /// </summary>
        public Guid? ParentId { get; set; }
    }

    /// <summary>
    /// A node of a course outline (the course itself or a lesson). The progress fields are filled per
    /// member when the content is read.
    /// </summary>
    public class CourseContent : EditableContent
    {
        public string Excerpt { get; set; }
        public EntityList<CourseContent> Children { get; set; } = new EntityList<CourseContent>();
        public PointerItem<Course> RootContent { get; set; } = new PointerItem<Course>();
        public PointerItem<CourseContent> PrevContent { get; set; } = new PointerItem<CourseContent>();
        public PointerItem<CourseContent> NextContent { get; set; } = new PointerItem<CourseContent>();
        public bool NextContentAccessible { get; set; }
        public CourseProgress CourseProgress { get; set; }
        public bool Accessible { get; set; }
        /// <summary>
        /// CompletedUnits over TotalUnits, the counts the reads fill in per member (0 without units).
        /// </summary>
        public double PercentComplete => TotalUnits > 0 ? (double)CompletedUnits / TotalUnits : 0;
        public int TotalUnits { get; set; }
        public int CompletedUnits { get; set; }

        /// <summary>
        /// Minutes, the sum over the content below.
        /// </summary>
        public int? CompletionTime { get; set; }
    }

    public class Course : CourseContent, IInteractive, IRoleBased
    {
        public bool Gated { get; set; }
        public bool MustCompleteLessons { get; set; }
        public int TotalQuizzes { get; set; }
        public string Category { get; set; }
        public string Instructor { get; set; }
        public string Description { get; set; }
        public PointerItem<Media> Thumbnail { get; set; } = new PointerItem<Media>();
        public PointerItem<Media> CardThumbnail { get; set; } = new PointerItem<Media>();
        public PointerList<MemberRole> MemberRoles { get; set; } = new PointerList<MemberRole>();

        /// <summary>
        /// PurchaseService refuses a course that has one; reads do not fill it: a purchase is stored in the member's PurchasedCourses.
        /// </summary>
        public PurchasedCourse Purchase { get; set; }

        public int Likes { get; set; }
        public int Dislikes { get; set; }
        public ContentInteraction Interaction { get; set; }
    }

    public enum ExternalCourseType
    {
        None,
        AiccScorm,
        TinCan
    }

    /// <summary>
    /// A course delivered by an uploaded SCORM/AICC or TinCan package.
    /// </summary>
    public class ExternalCourse : Course
    {
        public PointerItem<Media> File { get; set; } = new PointerItem<Media>();
        public ExternalCourseType Type { get; set; }
    }

    public class LinkedCourse : Course
    {
    }

    public class Lesson : CourseContent
    {
        public PropertyList<UnitBase> Units { get; set; } = new PropertyList<UnitBase>();
        public EntityList<Question> Questions { get; set; } = new EntityList<Question>();
        public LessonProgress Progress { get; set; }
        public int NumUnits { get; set; }
    }

    /// <summary>
    /// The completion page of a course.
    /// </summary>
    public class CourseCompletionContent : EditableContent
    {
        public Course Course { get; set; }
    }

    public class UnitBase : DataEntity
    {
        public string Name { get; set; }
        public bool Disabled { get; set; }
        public bool Expanded { get; set; }
    }

    public class SectionUnit : UnitBase
    {
    }

    public class RichTextUnit : UnitBase
    {
        [RichTextField]
        public string Markup { get; set; }
    }

    public class FileAttachmentUnit : UnitBase
    {
        public PointerItem<Media> File { get; set; } = new PointerItem<Media>();
    }

    public class QuizUnit : UnitBase
    {
        public bool IncludeParentLessons { get; set; }
        public int? NumQuizQuestions { get; set; }

        /// <summary>
        /// A fraction: 0.8 means 80%.
        /// </summary>
        public double? PassingPercentage { get; set; }

        /// <summary>
        /// The current member's quizzes for the lesson.
        /// </summary>
        public List<Quiz> Quizzes { get; set; }
    }

    public class Question : Core.Models.Content
    {
        public string QuestionText { get; set; }
    }

    public class MultipleChoiceQuestion : Question
    {
        public EntityList<MultipleChoiceAnswer> Answers { get; set; } = new EntityList<MultipleChoiceAnswer>();
    }

    public class MultipleChoiceAnswer : Core.Models.Content
    {
        public bool IsCorrect { get; set; }
    }

    public class Quiz : DataEntity
    {
        public Guid LessonId { get; set; }
        public Guid MemberId { get; set; }
        public double PassingPercentage { get; set; }
        public PointerList<Question> Questions { get; set; } = new PointerList<Question>();
        public PropertyList<QuestionResponse> Responses { get; set; } = new PropertyList<QuestionResponse>();
        public DateTime? DateCompleted { get; set; }

        /// <summary>
        /// A fraction from 0 to 1.
        /// </summary>
        public double? FinalScore { get; set; }
    }

    public class QuestionResponse : DataEntity
    {
        public Guid QuestionId { get; set; }
        public bool Correct { get; set; }
    }

    public class MultipleChoiceResponse : QuestionResponse
    {
        public Guid[] AnswerId { get; set; }
    }

    public class OpenTextResponse : QuestionResponse
    {
        public string Response { get; set; }
    }

    public class Article : EditableContent, IInteractive, IDiscussable, IRoleBased
    {
        public string Excerpt { get; set; }
        public string Category { get; set; }

        /// <summary>
        /// Comma-separated.
        /// </summary>
        public string Tags { get; set; }
        public string Author { get; set; }
        public PointerItem<Media> Thumbnail { get; set; } = new PointerItem<Media>();
        public DateTime? DatePublished { get; set; }
        public PropertyList<UnitBase> Units { get; set; } = new PropertyList<UnitBase>();
        public PointerList<MemberRole> MemberRoles { get; set; } = new PointerList<MemberRole>();
        public EntityList<Post> Posts { get; set; } = new EntityList<Post>();
        public int NumDirectPosts { get; set; }
        public int NumTotalPosts { get; set; }
        public Guid[] Members { get; set; }
        public int Likes { get; set; }
        public int Dislikes { get; set; }
        public ContentInteraction Interaction { get; set; }
    }

    public class Collection : DataEntity
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }

        /// <summary>
        /// Courses and articles, in order.
        /// </summary>
        public PointerList<Core.Models.Content> Items { get; set; } = new PointerList<Core.Models.Content>();
    }

    public class CourseCollection : Collection
    {
    }

    /// <summary>
    /// One course, article or collection assigned to a member. Only the ids are stored; the other
    /// fields are filled when assignments are listed.
    /// </summary>
    public class Assignment : DataEntity
    {
        public Guid MemberId { get; set; }
        public Guid? CourseId { get; set; }
        public Guid? ArticleId { get; set; }
        public Guid? CollectionId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? DueDate { get; set; }
        public int? DaysToComplete { get; set; }
        public CourseProgress Progress { get; set; }
        public Signature Signature { get; set; }
        public Core.Models.Content Item { get; set; }
        public string ItemName => Item?.Name;
        public string CollectionName { get; set; }
        public string CollectionTitle { get; set; }
        public string CollectionSubtitle { get; set; }

        // The member and manager fields come from the columns a query selected.
        public string UserEmail => AdditionalFields["UserEmail"]?.ToString();
        public string UserFullName => (AdditionalFields["UserFirstName"] + " " + AdditionalFields["UserLastName"]).Trim();
        public bool UserEmailNotifications => Flag("UserEmailNotifications");
        public Guid? ManagerId => Guid.TryParse(AdditionalFields["ManagerId"]?.ToString(), out Guid id) ? id : null;
        public string ManagerEmail => AdditionalFields["ManagerEmail"]?.ToString();
        public string ManagerFullname => (AdditionalFields["ManagerFirstName"] + " " + AdditionalFields["ManagerLastName"]).Trim();
        public bool ManagerEmailNotifications => Flag("ManagerEmailNotifications");

        private bool Flag(string field)
        {
            object value = AdditionalFields[field];
            return value != null && (value is bool b ? b : value.ToString() == "1" || value.ToString().ToLower() == "true");
        }
    }

    public class CourseAssignment : Assignment
    {
    }

    public class ArticleAssignment : Assignment
    {
    }

    /// <summary>
    /// Assigns collections to members of the given roles when they are saved or sign in.
    /// </summary>
    public class AutoAssignment : DataEntity
    {
        public PointerList<MemberRole> MemberRoles { get; set; } = new PointerList<MemberRole>();
        public PointerList<Collection> Collections { get; set; } = new PointerList<Collection>();

        /// <summary>
        /// Applies only to members created after this record.
        /// </summary>
        public bool NewMembers { get; set; }
        public int? DaysToComplete { get; set; }
    }

    public class CourseAutoAssignment : AutoAssignment
    {
    }

    public class ContentInteraction : DataEntity
    {
        public Guid MemberId { get; set; }
        public Guid ContentId { get; set; }
        public bool Liked { get; set; }
    }

    public class CourseProgress : DataEntity
    {
        public Guid MemberId { get; set; }
        public Guid CourseId { get; set; }
        public DateTime? DateStarted { get; set; }
        public DateTime? DateCompleted { get; set; }

        /// <summary>
        /// Stored so it can be queried; it always follows DateCompleted.
        /// </summary>
        public bool Completed { get { return DateCompleted.HasValue; } set { } }
        public string CertificateCode { get; set; }
        public Guid? CurrentContentId { get; set; }

        /// <summary>
        /// A fraction: 1 means done.
        /// </summary>
        public float PercentComplete { get; set; }
        public double? FinalScore { get; set; }
        public string ScormLocation { get; set; }
        public string ScormData { get; set; }
    }

    public class LessonProgress : DataEntity
    {
        public Guid MemberId { get; set; }
        public Guid CourseId { get; set; }
        public Guid LessonId { get; set; }

        /// <summary>
        /// Unit ids, in the order they were finished.
        /// </summary>
        public Guid[] CompletedUnits { get; set; } = new Guid[0];
    }

    public class Session : DataEntity
    {
        public Guid MemberId { get; set; }
        public Guid EntityId { get; set; }
        public Guid RootEntityId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    public class Signature : DataEntity
    {
        public Guid MemberId { get; set; }
        public Guid EntityId { get; set; }
        public DateTime? DateSigned { get; set; } = DateTime.UtcNow;
    }

    public class Event : DataEntity
    {
    }
}
