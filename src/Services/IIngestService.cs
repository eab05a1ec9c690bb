/*
 * Declares the contract for adding an ingested member, given the list of usernames already taken.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Garmerio.API.Models.Ingest;
using Garmerio.API.Models.User;

namespace Garmerio.API.Services
{
    public interface IIngestService
    {
        Task<Member> AddMember(IngestMember ingestMember, List<string> existingUsernames);
    }
}
