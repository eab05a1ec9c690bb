// Stand-in for an Okta authorization server ({OAuthUrl} = http://127.0.0.1:5081/oauth2/default/v1):
// /authorize form-posts a code back, /token exchanges it (client id and secret checked) for an access
// token and an id_token JWT whose "sub" is the user's id, /userinfo answers the user's profile. The
// users come from okta-users.json; the client from the "Okta" section of appsettings.json.
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.Tokens;

namespace Hosts
{
    public static class OktaHost
    {
        record Grant(JsonObject User, string RedirectUri, string Nonce, DateTime Expires);

        static readonly object gate = new object();
        static readonly Dictionary<string, Grant> codes = new();
        static readonly Dictionary<string, JsonObject> accessTokens = new();
        static readonly SymmetricSecurityKey signingKey = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));

        public static void Map(WebApplication app)
        {
            string clientId = app.Configuration["Okta:ClientId"], clientSecret = app.Configuration["Okta:ClientSecret"];
            string usersFile = Path.Combine(app.Environment.ContentRootPath, app.Configuration["Okta:UsersFile"] ?? "okta-users.json");
            var users = JsonNode.Parse(File.ReadAllText(usersFile)).AsArray().Select(u => u.AsObject()).ToList();
            var v1 = app.MapGroup("/oauth2/default/v1");

            v1.MapGet("/authorize", (HttpRequest req) =>
            {
                string redirectUri = req.Query["redirect_uri"], state = req.Query["state"], hint = req.Query["login_hint"];
                if (req.Query["client_id"] != clientId || string.IsNullOrEmpty(redirectUri))
                {
                    return Results.BadRequest(new JsonObject
                    {
                        ["error"] = "invalid_client",
                        ["error_description"] = "Unknown client_id or missing redirect_uri."
                    });
                }

                if (req.Query["response_type"] != "code")
                {
                    return Results.BadRequest(new JsonObject
                    {
                        ["error"] = "unsupported_response_type",
                        ["error_description"] = "Only response_type=code is served."
                    });
                }

                // The user comes from login_hint, matched by e-mail or id, or else is the first
                // listed user, and no sign-in page is shown. Okta itself asks the user to sign in.
                var user = hint == null ? users.FirstOrDefault() : users.FirstOrDefault(u => (string)u["email"] == hint || (string)u["id"] == hint);
                if (user == null)
                {
                    return Results.BadRequest(new JsonObject { ["error"] = "access_denied", ["error_description"] = "No such user: " + hint });
                }

                string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                lock (gate)
                {
                    codes[code] = new Grant(user, redirectUri, req.Query["nonce"], DateTime.UtcNow.AddMinutes(5));
                }

                // The code always goes back in an auto-submitted form post, whatever response_mode
                // the request names. Okta answers the code flow with a query-string redirect
                // unless form_post is asked for.
                string html = $"""
                    <!DOCTYPE html>
                    <html><head><title>Signing in</title></head>
                    <body onload="document.forms[0].submit()">
                    <form method="post" action="{WebUtility.HtmlEncode(redirectUri)}">
                    <input type="hidden" name="code" value="{code}" />
                    <input type="hidden" name="state" value="{WebUtility.HtmlEncode(state)}" />
                    <noscript><button type="submit">Continue</button></noscript>
                    </form></body></html>
                    """;
                return Results.Content(html, "text/html; charset=utf-8");
            });

            v1.MapPost("/token", async (HttpRequest req) =>
            {
                string auth = req.Headers.Authorization;
                string basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret));
                if (auth != basic)
                {
                    return Results.Json(new JsonObject
                    {
                        ["error"] = "invalid_client",
                        ["error_description"] = "Client authentication failed."
                    }, statusCode: 401);
                }

                var form = await req.ReadFormAsync();
                if (form["grant_type"] != "authorization_code")
                {
                    return Results.BadRequest(new JsonObject
                    {
                        ["error"] = "unsupported_grant_type",
                        ["error_description"] = "Only authorization_code is served."
                    });
                }

                Grant grant;
                lock (gate)
                {
                    if (codes.Remove(form["code"].ToString(), out grant) && grant.Expires < DateTime.UtcNow)
                    {
                        grant = null;
                    }
                }
                if (grant == null || grant.RedirectUri != form["redirect_uri"])
                {
                    return Results.BadRequest(new JsonObject
                    {
                        ["error"] = "invalid_grant",
                        ["error_description"] = "The authorization code is invalid or has expired."
                    });
                }

                string accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                lock (gate)
                {
                    accessTokens[accessToken] = grant.User;
                }

                string issuer = $"{req.Scheme}://{req.Host}/oauth2/default";
                var claims = new List<Claim> { new("sub", (string)grant.User["id"]), new("email", (string)grant.User["email"]) };
                if (grant.Nonce != null)
                {
                    claims.Add(new("nonce", grant.Nonce));
                }

                // The id_token is signed with HS256 under a random key made at start-up and never
                // published, so only this process could check it. Okta signs with RS256 keys
                // listed at its keys endpoint.
                var idToken = new JwtSecurityToken(issuer, clientId, claims, DateTime.UtcNow, DateTime.UtcNow.AddHours(1),
                    new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256));
                // The scope is fixed, whatever the request asked for.
                return Results.Json(new JsonObject
                {
                    ["token_type"] = "Bearer",
                    ["expires_in"] = 3600,
                    ["access_token"] = accessToken,
                    ["scope"] = "openid profile email address",
                    ["id_token"] = new JwtSecurityTokenHandler().WriteToken(idToken)
                });
            });

            v1.MapGet("/userinfo", (HttpContext context) =>
            {
                string auth = context.Request.Headers.Authorization;
                JsonObject user = null;
                lock (gate)
                {
                    if (auth != null && auth.StartsWith("Bearer "))
                    {
                        accessTokens.TryGetValue(auth[7..], out user);
                    }
                }
                if (user == null)
                {
                    context.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
                    return Results.Json(new JsonObject { ["error"] = "invalid_token" }, statusCode: 401);
                }
                var info = new JsonObject { ["sub"] = user["id"].DeepClone(), ["name"] = $"{user["given_name"]} {user["family_name"]}" };
                // Every stored field of the user is returned, not only the claims of the granted
                // scopes as in Okta.
                foreach (var (key, value) in user.Where(p => p.Key != "id" && p.Value != null))
                {
                    info[key] = value.DeepClone();
                }

                return Results.Json(info);
            });
        }
    }
}
