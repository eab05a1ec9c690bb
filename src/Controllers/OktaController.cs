using System;
using System.Text;
using System.Threading.Tasks;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Garmerio.API.Models.User;
using Halide;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [Route("okta")]
    public class OktaController : Controller
    {
        private readonly IOktaService okta;
        private readonly IUserService user;
        private readonly IAssignmentService assign;
        private readonly IEntityService entity;

        public OktaController(IOktaService okta, IUserService user, IAssignmentService assign, IEntityService entity)
        {
            this.okta = okta;
            this.user = user;
            this.assign = assign;
            this.entity = entity;
        }

        [HttpGet]
        public async Task<IActionResult> Index(string redirect)
        {
            string authenticationUrl = await this.okta.GetAuthUrl(redirect);
            return Redirect(authenticationUrl);
        }

        [HttpPost]
        public async Task<IActionResult> Index(string code, string state)
        {
            string redirect = Encoding.ASCII.GetString(Convert.FromBase64String(state));

            OktaTokens tokens = await this.okta.GetTokensFromCode(code);
            if (tokens.AccessToken.HasValue() && tokens.IdToken.HasValue())
            {
                Member member = await this.okta.SyncUser(tokens.AccessToken, this.okta.GetIdFromIdToken(tokens.IdToken));

                if (member != null)
                {
                    await this.assign.ProcessAutoAssignments(member);
                    AuthResult<Member> result = await this.user.Authenticate<Member>(member.Username, null, true);

                    if (result.AccessToken != null)
                    {
                        await this.entity.SaveActivity(6, result.User.Id, result.User.Id);
                        return Redirect(redirect + "?token=" + result.AccessToken.Token.ToString() + "&expires=" + result.AccessToken.Expiration.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    else
                    {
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
