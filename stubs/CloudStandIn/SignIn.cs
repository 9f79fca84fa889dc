// The sign-in half of the cloud stand-in (see Program.cs): only what MSAL's interactive and silent flows call on
// login.microsoftonline.com. The person at the sign-in page is stubs/bin/xdg-open, which names itself in login_hint.
using System.Buffers.Text;
using System.Net;
using System.Text;
using System.Text.Json;

namespace CloudStandIn;

public static class SignIn
{
    private static readonly string[] OpenIdScopes = ["openid", "profile", "offline_access", "email"];

    public static void Map(WebApplication app, Cloud cloud)
    {
        // The form_post page: a form that posts the code (or the error) and the state back to the redirect_uri.
        app.MapGet("/{tenant}/oauth2/v2.0/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            // The account is whoever login_hint names, with no page to sign in on. The real
            // authorize endpoint asks the person to sign in and uses login_hint only to prefill
            // it.
            var user = cloud.Find(query["login_hint"]);
            var scopes = Scopes(query["scope"]);
            var fields = user is null
                ? new Dictionary<string, string?> { ["error"] = "access_denied", ["error_description"] = $"AADSTS50034: There is no account called {query["login_hint"]}." }
                : !user.AllowsSharedMailboxes && scopes.Contains("Mail.Read.Shared", StringComparer.OrdinalIgnoreCase)
                    ? new() { ["error"] = "invalid_scope", ["error_description"] = "AADSTS70011: The provided value for the input parameter scope is not valid. Mail.Read.Shared is not allowed in this organisation." }
                    : new() { ["code"] = Cloud.Issue(cloud.Codes, user, scopes, TimeSpan.FromMinutes(10)) };
            fields["state"] = query["state"];
            var inputs = string.Concat(fields.Select(f => $"<input type=\"hidden\" name=\"{f.Key}\" value=\"{WebUtility.HtmlEncode(f.Value)}\">\n"));
            return Results.Content("<html><body onload=\"document.forms[0].submit()\">\n"
                + $"<form method=\"post\" action=\"{WebUtility.HtmlEncode(query["redirect_uri"])}\">\n{inputs}</form>\n</body></html>", "text/html");
        });

        // A code is good once; a refresh token until the stand-in stops.
        app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest request) =>
        {
            // redirect_uri and any PKCE code_verifier are not checked against the authorize
            // request here, as Microsoft's endpoint checks them.
            var form = await request.ReadFormAsync();
            Grant? grant = null;
            var found = form["grant_type"].ToString() switch
            {
                "authorization_code" => cloud.Codes.TryRemove(form["code"].ToString(), out grant),
                "refresh_token" => cloud.RefreshTokens.TryGetValue(form["refresh_token"].ToString(), out grant),
                _ => false,
            };
            if (!found || grant!.Expires < DateTimeOffset.UtcNow)
                return Results.Json(new { error = "invalid_grant", error_description = "AADSTS70000: The grant is unknown, used or expired." }, statusCode: 400);
            var user = grant.User;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new
            {
                ver = "2.0", iss = $"https://login.microsoftonline.com/{user.Tenant}/v2.0", aud = form["client_id"].ToString(),
                iat = now, nbf = now, exp = now + 3600, oid = user.Id, sub = user.Id, tid = user.Tenant,
                preferred_username = user.Address, name = user.Name,
            };
            return Results.Json(new
            {
                token_type = "Bearer",
                scope = string.Join(' ', grant.Scopes),
                expires_in = 3600,
                ext_expires_in = 3600,
                access_token = Cloud.Issue(cloud.AccessTokens, user, grant.Scopes, TimeSpan.FromHours(1)),
                refresh_token = Cloud.Issue(cloud.RefreshTokens, user, grant.Scopes, TimeSpan.FromDays(90)),
                id_token = Encode(new { alg = "none", typ = "JWT" }) + "." + Encode(claims) + ".",
                client_info = Encode(new { uid = user.Id, utid = user.Tenant }),
            });
        });
    }

    private static string[] Scopes(string? scope) =>
        (scope ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Except(OpenIdScopes, StringComparer.OrdinalIgnoreCase).ToArray();

    private static string Encode(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));
}
