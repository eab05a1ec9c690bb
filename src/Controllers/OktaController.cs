/*
 * Runs an Okta sign-in round trip. The GET action sets a nonce cookie and redirects to an
 * authorization URL built from the redirect target and that nonce. The POST action decodes the
 * redirect from state, checks it against the configured client base URL and exchanges the code for
 * tokens. It then matches the ID token's nonce with the cookie, syncs and auto-assigns the member,
 * and redirects back with either a token or an error.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Garmerio.API.Models.User;
using Halide;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace Garmerio.API.Controllers
{
    [Route("okta")]
    public class OktaController : Controller
    {
        private readonly IOktaService okta;
        private readonly IUserService user;
        private readonly IAssignmentService assign;
        private readonly IEntityService entity;
        private readonly string clientUrl;

        public OktaController(IOktaService okta, IUserService user, IAssignmentService assign, IEntityService entity, IConfiguration configuration)
        {
            // Trailing slashes are trimmed so the prefix check below can append exactly one, and a
            // missing setting becomes an empty string.
            this.clientUrl = (configuration.GetSection("API").GetValue<string>("ClientBaseUrl") ?? string.Empty).TrimEnd('/');
            this.okta = okta;
            this.user = user;
            this.assign = assign;
            this.entity = entity;
        }

        [HttpGet]
        public async Task<IActionResult> Index(string redirect)
        {
            // The nonce is kept in this browser, so only the sign-in it started can end here.
            string nonce = Guid.NewGuid().ToString();
            // Browsers reject SameSite None without Secure, so None is used only over HTTPS, where
            // a cross-site POST back must still carry the cookie. Plain HTTP falls back to Lax.
            Response.Cookies.Append("okta-nonce", nonce, new CookieOptions { HttpOnly = true, Secure = Request.IsHttps, SameSite = Request.IsHttps ? SameSiteMode.None : SameSiteMode.Lax });
            string authenticationUrl = await this.okta.GetAuthUrl(redirect, nonce);
            return Redirect(authenticationUrl);
        }

        [HttpPost]
        public async Task<IActionResult> Index(string code, string state)
        {
            // State holds the redirect URL as ASCII in base64, and invalid base64 throws a
            // FormatException here.
            string redirect = Encoding.ASCII.GetString(Convert.FromBase64String(state));
            // Adding a slash to both sides means a client base X matches X or X/path but not
            // Xsuffix, so a look-alike host cannot pass the prefix test.
            if (!(redirect + "/").StartsWith(clientUrl + "/"))
            {
                return BadRequest();
            }

            string nonce = Request.Cookies["okta-nonce"];
            // The cookie is removed before the token exchange, so a nonce serves at most one
            // callback.
            Response.Cookies.Delete("okta-nonce");
            OktaTokens tokens = await this.okta.GetTokensFromCode(code);
            // Fails when either token is absent, when the cookie is missing, or when the ID
            // token's nonce differs from the cookie.
            if (tokens.AccessToken.HasValue() && tokens.IdToken.HasValue() && nonce != null && this.okta.GetNonceFromIdToken(tokens.IdToken) == nonce)
            {
                Member member = await this.okta.SyncUser(tokens.AccessToken, this.okta.GetIdFromIdToken(tokens.IdToken));

                if (member != null)
                {
                    await this.assign.ProcessAutoAssignments(member);
                    // Authenticates the synced member by username, with a null password and true
                    // as the third argument.
                    AuthResult<Member> result = await this.user.Authenticate<Member>(member.Username, null, true);

                    if (result.AccessToken != null)
                    {
                        await this.entity.SaveActivity((int)Core.Models.System.ActivityLogType.UserLogin, result.User.Id, result.User.Id);
                        // The token and its expiry, formatted as yyyy-MM-dd HH:mm:ss, are appended
                        // to the redirect as query values.
                        return Redirect(redirect + "?token=" + result.AccessToken.Token.ToString() + "&expires=" + result.AccessToken.Expiration.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    else
                    {
                        // A synced member without an access token gets "unauthorized", which
                        // differs from the "authissue" used for sync or token failures.
                        return Redirect(redirect + "?error=unauthorized");
                    }
                }
                else
                {
                    return Redirect(redirect + "?error=authissue");
                }
            }
            else
            {
                return Redirect(redirect + "?error=authissue");
            }
        }
    }
}
