using System;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Models;

namespace Garmerio.API.Models.Interfaces
{
    /// <summary>
    /// Visible only to members of the listed roles; no roles means visible to all.
    /// </summary>
    public interface IRoleBased
    {
        PointerList<MemberRole> MemberRoles { get; set; }
    }

    /// <summary>
    /// Can be liked and disliked; Interaction is the current member's own.
    /// </summary>
    public interface IInteractive
    {
        ContentInteraction Interaction { get; set; }
        int Likes { get; }
        int Dislikes { get; }
    }

    /// <summary>
    /// Holds posts ("Posts", counted in NumDirectPosts and NumTotalPosts); Members are the ids of
    /// everyone who posted below it.
    /// </summary>
    public interface IDiscussable
    {
        Guid? Id { get; }
        Guid[] Members { get; set; }
    }
}
