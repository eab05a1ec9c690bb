using System.Threading.Tasks;
using Garmerio.API.Models.User;
using Garmerio.Core.Models;

namespace Garmerio.API.Services
{
    public interface IOktaService
    {
        /// <summary>
        /// The sign-in address; the id token that comes back carries the nonce.
        /// </summary>
        Task<string> GetAuthUrl(string redirect, string nonce);

        Task<OktaTokens> GetTokensFromCode(string code);

        /// <summary>
        /// Reads the user id out of an id token without awaiting any remote call.
        /// </summary>
        string GetIdFromIdToken(string idToken);

        /// <summary>
        /// Reads the nonce out of an id token, or null.
        /// </summary>
        string GetNonceFromIdToken(string idToken);

        /// <summary>
        /// Creates or updates the local member from the Okta account and returns it.
        /// </summary>
        Task<Member> SyncUser(string accessToken, string oktaId);
    }
}
