/*
 * OAuth 2.0 / OpenID Connect endpoints. /oauth/authorize hands the request to the Login area's
 * consent page (which asks for the LoginCookies sign-in first); /oauth/token serves the
 * authorization_code (with PKCE), refresh_token and client_credentials grants; /oauth/revoke
 * revokes a refresh token; discovery and JWKS describe the issuer and its signing key.
 */
using System.Data;
using Lorvivio.Tuxedo;
using Microsoft.AspNetCore.Mvc;
using PelveRo.Core.Models;
using PelveRo.Core.Services.Interfaces;

namespace PelveRo.Server.Controllers;

/// <summary>
/// ApiController together with [FromForm] binds the token request from the form fields.
/// </summary>
[ApiController]
public class OAuthController(
    IOAuthService oauthService,
    IClientCredentialService clientCredentialService,
    ITenantService tenantService,
    ITokenService tokenService,
    ISigningKeyService signingKeyService,
    IDbConnection connection,
    IConfiguration configuration) : ControllerBase
{
    /// <summary>
    /// Maps the snake_case form fields of a token request onto properties.
    /// </summary>
    public class TokenRequest
    {
        [FromForm(Name = "grant_type")] public string? GrantType { get; set; }
        [FromForm(Name = "code")] public string? Code { get; set; }
        [FromForm(Name = "redirect_uri")] public string? RedirectUri { get; set; }
        [FromForm(Name = "client_id")] public string? ClientId { get; set; }
        [FromForm(Name = "client_secret")] public string? ClientSecret { get; set; }
        [FromForm(Name = "code_verifier")] public string? CodeVerifier { get; set; }
        [FromForm(Name = "refresh_token")] public string? RefreshToken { get; set; }
    }

    /// <summary>
    /// Request.QueryString includes its leading "?", so the whole query reaches the consent page
    /// unchanged.
    /// </summary>
    [HttpGet("oauth/authorize")]
    public IActionResult Authorize() => Redirect("/Login/Account/Authorize" + Request.QueryString);

    /// <summary>
    /// Requests with other content types don't match this action and get 415.
    /// </summary>
    [HttpPost("oauth/token")]
    [Consumes("application/x-www-form-urlencoded")]
    public async Task<IActionResult> Token([FromForm] TokenRequest request)
    {
        try
        {
            switch (request.GrantType)
            {
                case "authorization_code":
                    // The code's user is looked up first, so an unknown code fails as
                    // invalid_grant before the service is called, and the service receives that
                    // user id.
                    var userId = await connection.QueryFirstOrDefaultAsync<Guid?>(
                        "SELECT \"UserId\" FROM \"AuthorizationCodes\" WHERE \"Code\" = @Code", new { request.Code });
                    if (userId is null)
                    {
                        return TokenError(400, "invalid_grant", "Invalid or expired authorization code");
                    }
                    return Ok(await oauthService.ExchangeCodeForTokenAsync(request.Code!, request.ClientId!, request.ClientSecret,
                        request.RedirectUri!, userId.Value, request.CodeVerifier));
                case "refresh_token":
                    // The refresh token, client id and secret go to the service as given.
                    return Ok(await oauthService.RefreshTokenAsync(request.RefreshToken!, request.ClientId!, request.ClientSecret));
                case "client_credentials":
                    // A missing credential, a missing tenant and an inactive tenant all get the
                    // same 401 answer.
                    var credential = await clientCredentialService.ValidateClientCredentialsAsync(request.ClientId!, request.ClientSecret!);
                    var tenant = credential is null ? null : await tenantService.GetTenantByIdAsync(credential.TenantId);
                    if (tenant is not { IsActive: true })
                    {
                        return TokenError(401, "invalid_client", "Invalid client credentials");
                    }
                    // The client itself is the token's subject.
                    var client = new User { Id = credential!.Id, TenantId = tenant.Id, Email = credential.ClientId };
                    // Only an access token is returned, reported as lasting 900 seconds; this
                    // grant issues no refresh token.
                    return Ok(new OAuthTokenResponse { AccessToken = await tokenService.GenerateAccessTokenAsync(client, tenant), ExpiresIn = 900 });
                default:
                    // Covers a missing grant_type as well, which then reads "Unsupported
                    // grant_type: ".
                    return TokenError(400, "unsupported_grant_type", $"Unsupported grant_type: {request.GrantType}");
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Chooses by message text, case-sensitively: "Invalid client secret" gives 401
            // invalid_client, while "Code expired" or "Client mismatch" gives 400 invalid_grant.
            return TokenError(ex.Message.Contains("client") ? 401 : 400, ex.Message.Contains("client") ? "invalid_client" : "invalid_grant", ex.Message);
        }
    }

    [HttpPost("oauth/revoke")]
    public async Task<IActionResult> Revoke([FromForm] string token)
    {
        // Answers 200 whatever the service finds, unless it throws.
        await oauthService.RevokeTokenAsync(token);
        return Ok();
    }

    [HttpGet(".well-known/openid-configuration")]
    public IActionResult Discovery()
    {
        // The issuer comes from configuration, but the endpoints are built from the request's
        // scheme and host, so they follow the address the caller used.
        var issuer = configuration["Jwt:Issuer"]!;
        var baseUrl = $"{Request.Scheme}://{Request.Host}";
        return Ok(new Dictionary<string, object>
        {
            ["issuer"] = issuer,
            ["authorization_endpoint"] = $"{baseUrl}/oauth/authorize",
            ["token_endpoint"] = $"{baseUrl}/oauth/token",
            ["revocation_endpoint"] = $"{baseUrl}/oauth/revoke",
            ["jwks_uri"] = $"{baseUrl}/.well-known/jwks.json",
            ["response_types_supported"] = new[] { "code" },
            ["grant_types_supported"] = new[] { "authorization_code", "refresh_token", "client_credentials" },
            ["subject_types_supported"] = new[] { "public" },
            ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
            ["code_challenge_methods_supported"] = new[] { "S256", "plain" },
            ["scopes_supported"] = new[] { "openid", "profile", "email" }
        });
    }

    /// <summary>
    /// Only the RSA fields (n, e) of each key are published, along with kty, use, alg and kid.
    /// </summary>
    [HttpGet(".well-known/jwks.json")]
    public IActionResult Jwks() => Ok(new
    {
        keys = signingKeyService.GetJsonWebKeySet().Keys.Select(k => new { kty = k.Kty, use = k.Use, alg = k.Alg, kid = k.Kid, n = k.N, e = k.E })
    });

    /// <summary>
    /// Error body shaped as { error, error_description } with the given status.
    /// </summary>
    private ObjectResult TokenError(int status, string error, string description) =>
        StatusCode(status, new { error, error_description = description });
}
