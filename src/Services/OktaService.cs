/*
 * Drives a sign-in through an OAuth/OpenID Connect authorization-code flow against the configured
 * Okta endpoints. Every call reads AuthenticationOktaSettings fresh from the entity service. The
 * flow has an order: GetAuthUrl builds the browser redirect, GetTokensFromCode swaps the returned
 * code for tokens, and the id token is decoded locally for its subject and nonce. SyncUser then
 * uses the access token to fetch the profile and hands it to the ingest service as a member. It
 * also hands over every existing username.
 */
using Garmerio.API.Models.Ingest;
using Garmerio.API.Models.Settings;
using Garmerio.API.Models.User;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Garmerio.API.Services
{
    /// <summary>
    /// Carries the two raw token strings from the token endpoint; both stay null when the exchange
    /// does not succeed.
    /// </summary>
    public class OktaTokens
    {
        public string AccessToken;
        public string IdToken;
    }

    public class OktaService : IOktaService
    {
        private readonly IUserService user;
        private readonly IRoleService role;
        private readonly IEntityService entity;
        private readonly IIngestService ingest;

        public OktaService(IUserService user, IRoleService role, IEntityService entity, IIngestService ingest)
        {
            this.user = user;
            this.role = role;
            this.entity = entity;
            this.ingest = ingest;
        }

        /// <summary>
        /// The caller's redirect is sent as state: its ASCII bytes are Base64-encoded and then
        /// URL-escaped, so "/a" becomes "L2E=" and then "L2E%3D". OAuthUrl, ClientId and
        /// RedirectUrl go into the URL unescaped.
        /// </summary>
        public async Task<string> GetAuthUrl(string redirect, string nonce)
        {
            var settings = await entity.GetSetting<AuthenticationOktaSettings>();
            return string.Format("{0}/authorize?response_type=code&response_mode=form_post&client_id={1}&redirect_uri={2}&scope=openid%20profile%20email%20address&state={3}&nonce={4}",
                settings.OAuthUrl, settings.ClientId, settings.RedirectUrl, Uri.EscapeDataString(Convert.ToBase64String(Encoding.ASCII.GetBytes(redirect))), Uri.EscapeDataString(nonce));
        }

        /// <summary>
        /// The redirect_uri sent here is the same settings value GetAuthUrl used. The token
        /// endpoint expects the two to match.
        /// </summary>
        public async Task<OktaTokens> GetTokensFromCode(string code)
        {
            var settings = await entity.GetSetting<AuthenticationOktaSettings>();

            OktaTokens tokens = new OktaTokens();
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Client credentials go in a Basic header as Base64 of "ClientId:ClientSecret"
                // rather than in the form body.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(settings.ClientId + ":" + settings.ClientSecret)));

                var payload = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("grant_type", "authorization_code"),
                    new KeyValuePair<string, string>("redirect_uri", settings.RedirectUrl),
                    new KeyValuePair<string, string>("code", code)
                });

                var resp = await client.PostAsync(settings.OAuthUrl + "/token", payload);
                // A non-success status throws nothing; the caller gets an OktaTokens whose fields
                // are both null.
                if (resp.IsSuccessStatusCode)
                {
                    // Reading a property an ExpandoObject lacks through dynamic throws, so a
                    // success response without access_token or id_token fails here.
                    dynamic d = JsonConvert.DeserializeObject<ExpandoObject>(await resp.Content.ReadAsStringAsync());
                    tokens.AccessToken = d.access_token;
                    tokens.IdToken = d.id_token;
                }
            }

            return tokens;
        }

        /// <summary>
        /// ReadJwtToken only parses the token and does not validate it. The cast to string fails if
        /// the sub claim is not a string.
        /// </summary>
        public string GetIdFromIdToken(string idToken)
        {
            JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
            var jwtSecurityToken = tokenHandler.ReadJwtToken(idToken);

            return (string)jwtSecurityToken.Payload["sub"];
        }

        /// <summary>
        /// Payload.Nonce gives the token's nonce claim, or null when the token carries none.
        /// </summary>
        public string GetNonceFromIdToken(string idToken)
        {
            return new JwtSecurityTokenHandler().ReadJwtToken(idToken).Payload.Nonce;
        }

        /// <summary>
        /// The access token is sent as a Bearer header to the userinfo endpoint. The caller
        /// supplies the external id instead of it being read from the response.
        /// </summary>
        public async Task<Member> SyncUser(string accessToken, string oktaId)
        {
            var settings = await entity.GetSetting<AuthenticationOktaSettings>();

            IngestMember member = null;
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                var resp = await client.GetAsync(settings.OAuthUrl + "/userinfo");
                // If userinfo does not succeed, member stays null and is still passed to AddMember
                // below.
                if (resp.IsSuccessStatusCode)
                {
                    // Casting to IDictionary allows ContainsKey checks, so an absent claim becomes
                    // null. A claim whose value is not a string makes the cast fail.
                    var u = JsonConvert.DeserializeObject<ExpandoObject>(await resp.Content.ReadAsStringAsync()) as IDictionary<string, object>;
                    member = new IngestMember
                    {
                        ExternalId = oktaId,
                        UserId = u.ContainsKey("userId") ? (string)u["userId"] : null,
                        EmailAddress = u.ContainsKey("email") ? (string)u["email"] : null,
                        GivenName = u.ContainsKey("given_name") ? (string)u["given_name"] : null,
                        Surname = u.ContainsKey("family_name") ? (string)u["family_name"] : null,
                        Title = u.ContainsKey("title") ? (string)u["title"] : null,
                        Department = u.ContainsKey("department") ? (string)u["department"] : null,
                        City = u.ContainsKey("city") ? (string)u["city"] : null,
                        State = u.ContainsKey("state") ? (string)u["state"] : null,
                        ManagerId = u.ContainsKey("managerId") ? (string)u["managerId"] : null
                    };
                }
            }

            // The usernames of all UserBase entities are loaded on every call and given to
            // AddMember together with the member.
            var users = await entity.GetUniqueValues<string>(typeof(UserBase), nameof(UserBase.Username));
            var usernames = users.Select(u => u.Value).ToList();
            return await ingest.AddMember(member, usernames);
        }
    }
}
