/*
 * Reads and saves one member's interaction with one content item, looked up by member id and
 * content id. The cache setter returns no Task, so it works synchronously, unlike the awaited load
 * and save.
 */
using Garmerio.API.Models.Community;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.User;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Garmerio.Shared.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using System;
using System.Dynamic;
using System.Net.Http;
using System.Threading.Tasks;
using Halide;
using Garmerio.Core.Models.Search;

namespace Garmerio.API.Services
{
    public interface ICommunityService
    {
        Task<ContentInteraction> GetContentInteraction(Guid memberId, Guid contentId);

        Task SaveContentInteraction(ContentInteraction interaction);

        void SetContentInteractionCache(ContentInteraction interaction);
    }
}
