/*
 * The browser and OAuth jobs: dashboard sign-in and tenants page, the printed sign-in links, the
 * authorization-code flow with PKCE through the login and consent pages, an id_token a client's
 * OpenID Connect validator accepts, refresh and revoke, the client-credentials grant, and
 * discovery/JWKS against the server's own token validation.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using PelveRo.Core.Models;
using PelveRo.Server.Services;

namespace PelveRo.Tests;

/// <summary>
/// Shares the serialised "server" collection with the other test classes, so tests do not race over
/// the same tenant and client.
/// </summary>
[Collection("server")]
public class OAuthAndPagesTests(ServerFixture server)
{
    /// <summary>
    /// The same value goes into the authorize request, the consent form and the code exchange.
    /// </summary>
    private const string RedirectUri = "https://app.test/callback";

    /// <summary>
    /// Follows a page's form: reads its antiforgery token and posts the fields to the given URL.
    /// </summary>
    private static async Task<HttpResponseMessage> PostForm(HttpClient http, string pageUrl, string postUrl, Dictionary<string, string> fields)
    {
        // The antiforgery token is tied to a cookie, so callers pass a cookie-enabled client and
        // fetch the page first. Adds the hidden token's value to the caller's dictionary; if the
        // page has no such field, an empty value is posted.
        var page = await http.GetStringAsync(pageUrl);
        fields["__RequestVerificationToken"] = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await http.PostAsync(postUrl, new FormUrlEncodedContent(fields));
    }

    /// <summary>
    /// The default is the fixture user's real password; tests pass "wrong" to get a refusal.
    /// </summary>
    private Dictionary<string, string> Credentials(string password = ServerFixture.Password) =>
        new() { ["Tenant"] = server.Subdomain, ["Email"] = ServerFixture.Email, ["Password"] = password };

    /// <summary>
    /// Asserts the status before reading the body, and still returns error bodies as JSON so
    /// callers can check error_description.
    /// </summary>
    private async Task<JsonElement> Token(HttpClient http, Dictionary<string, string> form, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await http.PostAsync("/oauth/token", new FormUrlEncodedContent(form));
        Assert.Equal(expected, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Root_leads_to_the_dashboard_login_and_the_tenants_page_lists_the_tenant()
    {
        // This client hands back redirects without following them, so each hop is read from its
        // Location header.
        var http = server.Client(cookies: true);
        Assert.Equal("/dashboard", (await http.GetAsync("/")).Headers.Location!.OriginalString);
        Assert.Equal("/Dashboard/Tenants", (await http.GetAsync("/dashboard")).Headers.Location!.OriginalString);
        // PathAndQuery keeps the return-address query on the login URL even if Location is
        // absolute.
        var login = (await http.GetAsync("/Dashboard/Tenants")).Headers.Location!.PathAndQuery;
        Assert.StartsWith("/Dashboard/Login", login);

        // Posting back to the same URL keeps its query, so a successful sign-in knows where to
        // return.
        var wrong = await PostForm(http, login, login, Credentials("wrong"));
        Assert.Contains("Invalid tenant, email or password.", await wrong.Content.ReadAsStringAsync());

        var signedIn = await PostForm(http, login, login, Credentials());
        Assert.Equal("/Dashboard/Tenants", signedIn.Headers.Location!.OriginalString);
        var page = await http.GetStringAsync("/Dashboard/Tenants");
        // The page must show the tenant's client and the signed-in user's email.
        Assert.Contains("Test Co Client", page);
        Assert.Contains(ServerFixture.Email, page);
    }

    [Fact]
    public async Task The_printed_sign_in_links_open_the_form_for_their_tenant_and_sign_in_to_the_dashboard()
    {
        // Two link shapes are checked: the subdomain in the path, and the tenant id as a token
        // query. Each gets a fresh cookie client so one link's session cannot help the other.
        foreach (var link in new[] { $"/login/{server.Subdomain}", $"/Login?token={server.TenantId}" })
        {
            var http = server.Client(cookies: true);
            // Either link must pre-fill the form with the tenant's subdomain.
            Assert.Contains($"name=\"Tenant\" value=\"{server.Subdomain}\"", await http.GetStringAsync(link));
            Assert.Equal("/Dashboard/Tenants", (await PostForm(http, link, link, Credentials())).Headers.Location!.OriginalString);
            Assert.Contains("Test Co Client", await http.GetStringAsync("/Dashboard/Tenants"));
        }
    }

    [Fact]
    public async Task Authorization_code_flow_with_pkce_gives_tokens_that_refresh_and_revoke()
    {
        var http = server.Client(cookies: true);
        // 32 random bytes give a 43-character unpadded base64url verifier. The S256 challenge is
        // the base64url of that verifier's SHA-256.
        var verifier = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var validator = new OpenIdConnectProtocolValidator();
        // The validator remembers nothing; the nonce is given back to it when the id_token is
        // checked.
        var nonce = validator.GenerateNonce();
        var authorize = $"/oauth/authorize?client_id={server.ClientId}&redirect_uri={Uri.EscapeDataString(RedirectUri)}" +
                        $"&response_type=code&scope=openid%20profile&state=xyz&code_challenge={challenge}&code_challenge_method=S256&nonce={Uri.EscapeDataString(nonce)}";
        // authorize redirects to consent, and consent, with no session yet, redirects to login.
        var consentUrl = (await http.GetAsync(authorize)).Headers.Location!.OriginalString;
        var loginUrl = (await http.GetAsync(consentUrl)).Headers.Location!.PathAndQuery;
        Assert.StartsWith("/Login/Account/Login", loginUrl);
        // After sign-in, the login page must send the browser back to the exact consent URL it
        // came from.
        Assert.Equal(consentUrl, (await PostForm(http, loginUrl, loginUrl, Credentials())).Headers.Location!.OriginalString);
        Assert.Contains("Test Co Client", await http.GetStringAsync(consentUrl));

        // The consent page supplies the antiforgery token, while the fields repeat the original
        // request, including the PKCE challenge and nonce.
        var allow = await PostForm(http, consentUrl, "/Login/Account/Authorize?handler=Allow", new()
        {
            ["ClientId"] = server.ClientId, ["ResponseType"] = "code", ["RedirectUri"] = RedirectUri, ["Scope"] = "openid profile",
            ["State"] = "xyz", ["CodeChallenge"] = challenge, ["CodeChallengeMethod"] = "S256", ["Nonce"] = nonce
        });
        var callback = allow.Headers.Location!;
        Assert.StartsWith(RedirectUri, callback.OriginalString);
        Assert.Contains("state=xyz", callback.Query);
        // The code is captured up to the next "&" in the callback query.
        var code = Regex.Match(callback.Query, "code=([^&]+)").Groups[1].Value;

        // The form carries no client_secret, so the code_verifier alone has to satisfy the
        // exchange.
        Dictionary<string, string> Exchange(string codeVerifier) => new()
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = RedirectUri,
            ["client_id"] = server.ClientId, ["code_verifier"] = codeVerifier
        };
        // A wrong verifier is refused with a specific message, but the code is not spent: the next
        // exchange with the real verifier still succeeds.
        var wrongVerifier = await Token(http, Exchange("not-the-verifier"), HttpStatusCode.BadRequest);
        Assert.Equal("Invalid code_verifier", wrongVerifier.GetProperty("error_description").GetString());
        var tokens = await Token(http, Exchange(verifier));
        var idToken = tokens.GetProperty("id_token").GetString();
        // Checks the id_token against the nonce that was sent and against the access token issued
        // with it; any mismatch throws and fails the test.
        validator.ValidateTokenResponse(new OpenIdConnectProtocolValidationContext
        {
            Nonce = nonce, ValidatedIdToken = new JwtSecurityTokenHandler().ReadJwtToken(idToken),
            ProtocolMessage = new OpenIdConnectMessage { IdToken = idToken, AccessToken = tokens.GetProperty("access_token").GetString() }
        });
        // A third exchange of the same code fails because the code was used up by the successful
        // one.
        await Token(http, Exchange(verifier), HttpStatusCode.BadRequest);

        var validate = await server.Client(token: tokens.GetProperty("access_token").GetString()).GetAsync($"/api/auth/{server.Subdomain}/validate");
        Assert.Equal(HttpStatusCode.OK, validate.StatusCode);

        Dictionary<string, string> Refresh(JsonElement from, string secret) => new()
        {
            ["grant_type"] = "refresh_token", ["refresh_token"] = from.GetProperty("refresh_token").GetString()!,
            ["client_id"] = server.ClientId, ["client_secret"] = secret
        };
        // The refresh grant requires the client secret: an empty one gets 401.
        await Token(http, Refresh(tokens, ""), HttpStatusCode.Unauthorized);
        var refreshed = await Token(http, Refresh(tokens, server.ClientSecret));
        // Reusing the first refresh token after it was exchanged fails, so each refresh returns a
        // new token and retires the old one.
        await Token(http, Refresh(tokens, server.ClientSecret), HttpStatusCode.BadRequest);
        // The revoke response is not checked; the next refresh shows whether it worked.
        await http.PostAsync("/oauth/revoke", new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = refreshed.GetProperty("refresh_token").GetString()! }));
        await Token(http, Refresh(refreshed, server.ClientSecret), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task An_expired_authorization_code_is_refused()
    {
        var http = server.Client(cookies: true);
        // Goes straight to the consent page with no PKCE, so the exchange below authenticates with
        // client_secret instead.
        var consent = $"/Login/Account/Authorize?client_id={server.ClientId}&redirect_uri={Uri.EscapeDataString(RedirectUri)}&response_type=code&scope=openid";
        var login = (await http.GetAsync(consent)).Headers.Location!.PathAndQuery;
        // Only the session cookie from this sign-in matters, so its response is ignored.
        await PostForm(http, login, login, Credentials());
        var allow = await PostForm(http, consent, "/Login/Account/Authorize?handler=Allow", new()
        {
            ["ClientId"] = server.ClientId, ["ResponseType"] = "code", ["RedirectUri"] = RedirectUri, ["Scope"] = "openid"
        });
        var code = Regex.Match(allow.Headers.Location!.Query, "code=([^&]+)").Groups[1].Value;
        // Moves the stored code's expiry into the past; the trailing SELECT 1 gives Scalar a value
        // to return.
        await server.Scalar<long>("UPDATE \"AuthorizationCodes\" SET \"ExpiresAt\" = '2000-01-01 00:00:00' WHERE \"Code\" = @c; SELECT 1", ("@c", code));
        var expired = await Token(http, new()
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = RedirectUri,
            ["client_id"] = server.ClientId, ["client_secret"] = server.ClientSecret
        }, HttpStatusCode.BadRequest);
        // The error must name expiry specifically, not a generic invalid code.
        Assert.Equal("Authorization code has expired", expired.GetProperty("error_description").GetString());
    }

    [Fact]
    public async Task Client_credentials_token_opens_the_tenant_and_verifies_against_the_published_keys()
    {
        var http = server.Client();
        Dictionary<string, string> Grant(string secret) => new()
        {
            ["grant_type"] = "client_credentials", ["client_id"] = server.ClientId, ["client_secret"] = secret
        };
        await Token(http, Grant("wrong-secret"), HttpStatusCode.Unauthorized);
        var accessToken = (await Token(http, Grant(server.ClientSecret))).GetProperty("access_token").GetString();
        // A token from the client-credentials grant is accepted on the tenant's users API.
        Assert.Equal(HttpStatusCode.OK, (await server.Client(token: accessToken).GetAsync($"/api/tenants/{server.TenantId}/users")).StatusCode);

        var discovery = await http.GetFromJsonAsync<JsonElement>("/.well-known/openid-configuration");
        var issuer = discovery.GetProperty("issuer").GetString();
        // jwks_uri is absolute; reducing it to PathAndQuery fetches it through the test client's
        // base address.
        var keys = new JsonWebKeySet(await http.GetStringAsync(new Uri(discovery.GetProperty("jwks_uri").GetString()!).PathAndQuery));
        // The issuer doubles as the expected audience. Validation uses only the published keys, so
        // a passing check shows discovery and JWKS match the server's signing.
        var result = await new JwtSecurityTokenHandler().ValidateTokenAsync(accessToken, new TokenValidationParameters
        {
            ValidIssuer = issuer, ValidAudience = issuer, IssuerSigningKeys = keys.GetSigningKeys()
        });
        Assert.True(result.IsValid);
        // The tenant_id claim must carry the fixture tenant's id.
        Assert.Equal(server.TenantId.ToString(), result.Claims["tenant_id"]);
    }

    [Fact]
    public async Task A_token_signed_with_the_key_but_for_another_issuer_is_refused()
    {
        // Uses the server's own key directory but a different issuer, so the token below is signed
        // with a valid key yet names the wrong issuer.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Jwt:KeyDirectory"] = Path.Combine(server.Root, "keys"), ["Jwt:Issuer"] = "https://elsewhere.test"
        }).Build();
        var tokens = new TokenService(configuration, new SigningKeyService(configuration, NullLogger<SigningKeyService>.Instance));
        var token = await tokens.GenerateAccessTokenAsync(new User { Id = Guid.NewGuid() }, new Tenant { Id = server.TenantId });
        var response = await server.Client(token: token).GetAsync($"/api/tenants/{server.TenantId}/clients");
        // The server must refuse it on issuer alone.
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}
