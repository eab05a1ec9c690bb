/*
 * Declares the discussion models. Post and Topic both carry Posts, NumDirectPosts, NumTotalPosts
 * and Members, so either can hold posts. Because a Post holds Posts of its own, replies nest into
 * a tree below a topic or another post.
 */
using System;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Interfaces;
using Garmerio.API.Models.User;
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Models;

namespace Garmerio.API.Models.Community
{
    /// <summary>
    /// A discussion or a reply. Posts live under a topic, an article or another post ("Posts").
    /// </summary>
    public class Post : DataEntity, IInteractive, IDiscussable
    {
        public string Name { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// Starts as an empty pointer, so a new post never has a null Member.
        /// </summary>
        public PointerItem<Member> Member { get; set; } = new PointerItem<Member>();
        public bool Deleted { get; set; }
        public bool AwaitingApproval { get; set; }
        public bool IsPrivate { get; set; }
        public bool DislikeThresholdReached { get; set; }
        /// <summary>
        /// No initializer: null until it is set.
        /// </summary>
        public Guid[] ReplyingToMembers { get; set; }
        /// <summary>
        /// Starts empty, so a post with no replies has an empty list rather than null.
        /// </summary>
        public EntityList<Post> Posts { get; set; } = new EntityList<Post>();
        public int NumDirectPosts { get; set; }
        public int NumTotalPosts { get; set; }
        public Guid[] Members { get; set; }
        public int Likes { get; set; }
        public int Dislikes { get; set; }
        public ContentInteraction Interaction { get; set; }

        // Filled from the post's ancestors when it is read.
        public IDiscussable Parent { get; set; }
        public IDiscussable RootContent { get; set; }
        public IDiscussable TopContent { get; set; }
    }

    public class Topic : EditableContent, IDiscussable, IRoleBased
    {
        public EntityList<Post> Posts { get; set; } = new EntityList<Post>();
        public int NumDirectPosts { get; set; }
        public int NumTotalPosts { get; set; }
        public Guid[] Members { get; set; }
        /// <summary>
        /// Starts empty, like Posts, so a new topic has no null role list.
        /// </summary>
        public PointerList<MemberRole> MemberRoles { get; set; } = new PointerList<MemberRole>();
    }
}
