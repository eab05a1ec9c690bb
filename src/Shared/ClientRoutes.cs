using System;
using Microsoft.Extensions.Configuration;

namespace Garmerio.Shared.Services
{
    /// <summary>
    /// Links into the client (the web front end) for notifications and e-mails.
    /// </summary>
    public interface IClientRoutes
    {
        /// <summary>
        /// The back-office editor of an item. The caller passes no type, parent or tab; they add nothing.
        /// </summary>
        string EditUrl(Guid id, string type, Guid? parentId, string tab);

        /// <summary>
        /// Where a moderator reviews a post that awaits approval.
        /// </summary>
        string ApprovePostUrl(Guid? postId);
    }

    /// <summary>
    /// Builds the links from API:ClientBaseUrl in the configuration.
    /// </summary>
    public class ClientRoutes : IClientRoutes
    {
        private readonly string baseUrl;

        public ClientRoutes(IConfiguration configuration)
        {
            baseUrl = (configuration.GetSection("API").GetValue<string>("ClientBaseUrl") ?? string.Empty).TrimEnd('/');
        }

        public string EditUrl(Guid id, string type, Guid? parentId, string tab)
        {
            return $"{baseUrl}/edit/{id}";
        }

        public string ApprovePostUrl(Guid? postId)
        {
            return $"{baseUrl}/community/approve/{postId}";
        }
    }
}
