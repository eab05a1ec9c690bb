/*
 * Request and record shapes for the API: assignment requests that name members, roles and content,
 * a quick-create form for a course or article, a course purchase's payment form and its stored
 * charge, a saved card, site counts and answer tallies. List and pointer properties start as empty
 * instances rather than null, so callers can enumerate, add to or set them at once. Nullable
 * numbers and dates let a value left out of a request be told apart from zero or the type's
 * default.
 */
using System;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.User;
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Models;

namespace Garmerio.API.Models
{
    /// <summary>
    /// Assigns (or, with Unassign, removes) collections, courses and articles for the listed members
    /// and everyone holding the listed roles.
    /// </summary>
    public class AssignItems : DataEntity
    {
        /// <summary>
        /// Each list starts empty, so a request that names no roles or members still has lists to
        /// enumerate and add to.
        /// </summary>
        public PointerList<MemberRole> MemberRoles { get; set; } = new PointerList<MemberRole>();
        public PointerList<Member> Members { get; set; } = new PointerList<Member>();
        public PointerList<Collection> Collections { get; set; } = new PointerList<Collection>();
        public PointerList<Course> Courses { get; set; } = new PointerList<Course>();
        public PointerList<Article> Articles { get; set; } = new PointerList<Article>();
        /// <summary>
        /// StartDate and DaysToComplete are nullable, so null means the request did not give them,
        /// unlike 0 or DateTime's default.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public int? DaysToComplete { get; set; }
        public bool Unassign { get; set; }
    }

    /// <summary>
    /// Same shape as AssignItems, limited to courses and without the Unassign flag.
    /// </summary>
    public class AssignCourses : DataEntity
    {
        public PointerList<MemberRole> MemberRoles { get; set; } = new PointerList<MemberRole>();
        public PointerList<Member> Members { get; set; } = new PointerList<Member>();
        public PointerList<Course> Courses { get; set; } = new PointerList<Course>();
        public DateTime? StartDate { get; set; }
        public int? DaysToComplete { get; set; }
    }

    /// <summary>
    /// Same shape as AssignItems, limited to articles and without the Unassign flag.
    /// </summary>
    public class AssignArticles : DataEntity
    {
        public PointerList<MemberRole> MemberRoles { get; set; } = new PointerList<MemberRole>();
        public PointerList<Member> Members { get; set; } = new PointerList<Member>();
        public PointerList<Article> Articles { get; set; } = new PointerList<Article>();
        public DateTime? StartDate { get; set; }
        public int? DaysToComplete { get; set; }
    }

    /// <summary>
    /// Makes a course, or an article, with a first lesson or units from a few fields.
    /// </summary>
    public class QuickItem : DataEntity
    {
        /// <summary>
        /// typeof(Course) or typeof(Article).
        /// </summary>
        public Type ItemType { get; set; }
        public string Name { get; set; }
        public string Excerpt { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string Instructor { get; set; }
        public string IntroText { get; set; }
        /// <summary>
        /// Each media pointer starts as an empty PointerItem rather than null, so its target can be
        /// set directly.
        /// </summary>
        public PointerItem<Media> Thumbnail { get; set; } = new PointerItem<Media>();
        public PointerItem<Media> CardThumbnail { get; set; } = new PointerItem<Media>();
        public PointerItem<Media> File { get; set; } = new PointerItem<Media>();
    }

    /// <summary>
    /// The payment form of a course purchase: a saved card, or the card and billing details.
    /// </summary>
    public class Purchase
    {
        public string MerchantCardId { get; set; }
        public string BillingName { get; set; }
        public string BillingAddress1 { get; set; }
        public string BillingAddress2 { get; set; }
        public string BillingCity { get; set; }
        public string BillingState { get; set; }
        public string BillingZip { get; set; }
        public string BillingCountry { get; set; }
        public string CardNumber { get; set; }
        /// <summary>
        /// Nullable, so a request that uses a saved card can leave the expiry out; CreditCard keeps
        /// its expiry as plain ints instead.
        /// </summary>
        public int? CardExpMonth { get; set; }
        public int? CardExpYear { get; set; }
        public string CardCVC { get; set; }
    }

    public class PurchasedCourse : DataEntity
    {
        public string MerchantChargeId { get; set; }
        public PointerItem<Course> Course { get; set; } = new PointerItem<Course>();
    }

    /// <summary>
    /// A member's card as the payment provider keeps it.
    /// </summary>
    public class CreditCard : DataEntity
    {
        public string MerchantCardId { get; set; }
        public string Last4 { get; set; }
        public string CardType { get; set; }
        public int ExpirationMonth { get; set; }
        public int ExpirationYear { get; set; }
    }

    public class Stats
    {
        /// <summary>
        /// Each count starts at 0 until set.
        /// </summary>
        public int NumCourses { get; set; }
        public int NumPublishedCourses { get; set; }
        public int NumMembers { get; set; }
        public int NumUsers { get; set; }
    }

    /// <summary>
    /// A member's multiple-choice responses, counted.
    /// </summary>
    public class AverageScore
    {
        /// <summary>
        /// Raw counts rather than a ratio; both at 0 means no responses were counted.
        /// </summary>
        public int CorrectAnswers { get; set; }
        public int IncorrectAnswers { get; set; }
    }
}
