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
        /// The back-office editor of an item, optionally of a given type, under a parent, on a tab.
        /// </summary>
        string EditUrl(Guid id, string type = null, Guid? parentId = null, string tab = null);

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

        public string EditUrl(Guid id, string type = null, Guid? parentId = null, string tab = null)
        {
            string query = (type != null ? "&type=" + Uri.EscapeDataString(type) : string.Empty)
                + (parentId.HasValue ? "&parentid=" + parentId.Value : string.Empty)
                + (tab != null ? "&tab=" + Uri.EscapeDataString(tab) : string.Empty);
            return $"{baseUrl}/edit/{id}" + (query.Length > 0 ? "?" + query.Substring(1) : string.Empty);
        }

        public string ApprovePostUrl(Guid? postId)
        {
            return $"{baseUrl}/community/approve/{postId}";
        }
    }
}
