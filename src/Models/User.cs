/*
 * Models for users and roles. A shared base adds name fields and an e-mail flag to the Core user,
 * and back-office users and learners are its two subtypes. Back-office roles point to the member
 * roles whose members they manage.
 */
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Models;

namespace Garmerio.API.Models.User
{
    public class UserBase : Core.Models.User
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// A missing part counts as empty and the join is trimmed. With only FirstName "Ann" this
        /// gives "Ann", and with neither name it gives an empty string.
        /// </summary>
        public string FullName => ((FirstName ?? "") + " " + (LastName ?? "")).Trim();
        public bool EmailNotifications { get; set; }
    }

    /// <summary>
    /// A back-office user.
    /// </summary>
    public class User : UserBase
    {
        public bool SuperAdmin { get; set; }

        /// <summary>
        /// Also sees role-based content that has no roles.
        /// </summary>
        public bool OpenAccess { get; set; }
    }

    /// <summary>
    /// A learner.
    /// </summary>
    public class Member : UserBase
    {
        public string ExternalId { get; set; }
        public string JobTitle { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// Starts as an empty pointer rather than null, as the two lists below start empty.
        /// </summary>
        public PointerItem<Member> ReportsTo { get; set; } = new PointerItem<Member>();
        public string MerchantCustomerId { get; set; }
        public PropertyList<CreditCard> CreditCards { get; set; } = new PropertyList<CreditCard>();
        public PropertyList<PurchasedCourse> PurchasedCourses { get; set; } = new PropertyList<PurchasedCourse>();
    }
}

namespace Garmerio.API.Models.User.Role
{
    public class UserRole : Core.Models.Role
    {
        public bool Administrator { get; set; }

        /// <summary>
        /// The member roles whose members this role manages.
        /// </summary>
        public PointerList<MemberRole> MemberRoles { get; set; } = new PointerList<MemberRole>();
    }

    public class MemberRole : Core.Models.Role
    {
    }
}
