// The stand-in's OpenID Connect identity server, at the server's own root as the authority:
// discovery, the token endpoint (password and refresh-token grants), introspection and userinfo,
// as CoreService asks them through IdentityModel. Tokens it issues are the web API's tokens too
// (one store). Clients are not checked. Part of the stand-in server, not a real sign-in service.
using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json.Linq;

public static class Identity
{
    public static void Map(WebApplication app, Store store)
    {
        // The key is new at each start and is only published: no token here is signed with it, as
        // this server issues random strings and no ID token, which an OpenID Connect provider
        // signs as a JWT.
        var key = RSA.Create(2048).ExportParameters(false);

        app.MapGet("/.well-known/openid-configuration", (HttpContext ctx) =>
        {
            var authority = StandInServer.Root(ctx).TrimEnd('/');
            return StandInServer.Json(new JObject
            {
                ["issuer"] = authority,
                ["jwks_uri"] = authority + "/.well-known/openid-configuration/jwks",
                ["token_endpoint"] = authority + "/connect/token",
                ["introspection_endpoint"] = authority + "/connect/introspect",
                ["userinfo_endpoint"] = authority + "/connect/userinfo",
                ["grant_types_supported"] = new JArray("password", "refresh_token"),
                ["scopes_supported"] = new JArray("api1")
            });
        });

        app.MapGet("/.well-known/openid-configuration/jwks", () => StandInServer.Json(new JObject
        {
            ["keys"] = new JArray(new JObject
            {
                ["kty"] = "RSA", ["use"] = "sig", ["alg"] = "RS256", ["kid"] = "stand-in",
                ["n"] = WebEncoders.Base64UrlEncode(key.Modulus), ["e"] = WebEncoders.Base64UrlEncode(key.Exponent)
            })
        }));

        app.MapPost("/connect/token", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            // An unknown grant type also gives invalid_grant here, where OAuth 2.0 names
            // unsupported_grant_type for it.
            var user = (string)form["grant_type"] switch
            {
                "password" => store.FindUser(form["username"]) is User u && u.Password == form["password"] ? u : null,
                "refresh_token" => store.TokenUser(form["refresh_token"], true),
                _ => null
            };
            if (user == null)
                return Results.Content(new JObject { ["error"] = "invalid_grant" }.ToString(), "application/json", null, 400);
            return StandInServer.Json(store.Issue(user, StandInServer.Root(ctx)));
        });

        app.MapPost("/connect/introspect", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var user = store.TokenUser(form["token"], false);
            if (user == null)
                return StandInServer.Json(new JObject { ["active"] = false });
            var answer = new JObject
            {
                ["active"] = true, ["id"] = user.Name, ["username"] = user.Name, ["scope"] = "api1",
                ["api1_uri"] = StandInServer.Root(ctx),
                ["is_pvad"] = new JArray(user.Pvads.Select(x => x.ToString()))
            };
            if (user.Role != null)
                answer["role"] = user.Role;
            return StandInServer.Json(answer);
        });

        app.MapGet("/connect/userinfo", (HttpContext ctx) =>
        {
            var user = store.Authenticate(ctx.Request.Headers.Authorization);
            if (user == null)
                return Results.StatusCode(401);
            return StandInServer.Json(new JObject { ["sub"] = user.Name, ["project_id"] = user.ProjectId, ["project_contact"] = user.ProjectContact });
        });
    }
}
