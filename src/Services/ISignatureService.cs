/*
 * Declares signing an entity for a user and fetching that user's signature for an entity.
 */
using System;
using System.Threading.Tasks;
using Garmerio.API.Models.Content;
using Garmerio.Core.Models;

namespace Garmerio.API.Services
{
    public interface ISignatureService
    {
        Task SignEntity(Guid entityId, User user);

        Task<Signature> GetSignature(Guid entityId, Guid userId);
    }
}
