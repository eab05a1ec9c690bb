using Garmerio.API.Models.Content;
using Garmerio.API.Services;
using Garmerio.Core.Enumerations;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Halide;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;

namespace Garmerio.API.Services
{
    /// <summary>
    /// Service for handling member service requests
    /// </summary>
    public class CommunityService : ICommunityService
    {
        private readonly IEntityService entityService;
        private readonly ICacheService CacheService;

        /// <summary>
        /// CommunityService constructor
        /// </summary>
        /// <param name="entityService"></param>
        /// <param name="CacheService"></param>
        public CommunityService(IEntityService entityService, ICacheService CacheService)
        {
            this.entityService = entityService;
            this.CacheService = CacheService;
        }

        /// <summary>
        /// Gets the interaction between a member and a specific content item
        /// </summary>
        /// <param name="memberId"></param>
        /// <param name="contentId"></param>
        /// <returns></returns>
        public async Task<ContentInteraction> GetContentInteraction(Guid memberId, Guid contentId)
        {
            // This key format must match the one built in SetContentInteractionCache, so that a
            // saved interaction replaces the cached lookup result.
            var cachekey = "wtcache.contentinteraction-" + memberId.ToString() + "-" + contentId.ToString();
            if (CacheService.Exists(cachekey))
            {
                return CacheService.Value<ContentInteraction>(cachekey);
            }

            // Both fields are filtered together, and only the first match is used when several
            // rows exist for the same member and content item.
            var interactions = await entityService.GetAll<ContentInteraction>(new List<QueryParameter>() {
                new QueryParameter() { Field = "MemberId", Value = memberId },
                new QueryParameter() { Field = "ContentId", Value = contentId },
            });
            var interaction = interactions.Content.FirstOrDefault();
            // The result is stored without expiry, so later calls for this pair skip the entity
            // lookup until SetContentInteractionCache overwrites the entry.
            CacheService.AddPermanent(cachekey, interaction);
            return interaction;
        }

        /// <summary>
        /// Saves a content interaction between a member and a specific content item
        /// </summary>
        /// <param name="interaction"></param>
        /// <returns></returns>
        public async Task SaveContentInteraction(ContentInteraction interaction)
        {
            // The entity is saved before it is cached, so a failed save leaves the previous cached
            // value in place.
            await entityService.Save(interaction);
            SetContentInteractionCache(interaction);
        }

        /// <summary>
        /// Sets the member interaction for a specific content item in the cache for quicker retrial
        /// </summary>
        /// <param name="interaction"></param>
        public void SetContentInteractionCache(ContentInteraction interaction)
        {
            // Same key format as GetContentInteraction; changing one without the other makes reads
            // return stale data.
            var cachekey = "wtcache.contentinteraction-" + interaction.MemberId.ToString() + "-" + interaction.ContentId.ToString();
            CacheService.AddPermanent(cachekey, interaction);
        }

    }
}
