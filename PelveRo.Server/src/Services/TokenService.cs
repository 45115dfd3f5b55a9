/*
 * Issues and reads the server's RS256 JWTs. Tokens are signed with the shared signing key and carry
 * the issuer and audience that ServerHost puts into Jwt:Issuer and Jwt:Audience, so the server's
 * own Bearer validation accepts them. Access tokens last 15 minutes and carry sub, email and
 * tenant_id; refresh tokens are opaque random strings kept in the database by OAuthService.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using PelveRo.Core.Models;
using PelveRo.Core.Services.Interfaces;

namespace PelveRo.Server.Services;

public class TokenService(IConfiguration configuration, ISigningKeyService signingKeyService) : ITokenService
{
    /// <summary>
    /// MapInboundClaims = false keeps claim types such as sub and tenant_id as written, instead of
    /// mapping them to long ClaimTypes URIs; ReadGuid's lookups depend on that. One static handler
    /// is shared by every instance.
    /// </summary>
    private static readonly JwtSecurityTokenHandler Handler = new() { MapInboundClaims = false };

    private string Issuer => configuration["Jwt:Issuer"] ?? "https://localhost:5000";
    private string Audience => configuration["Jwt:Audience"] ?? Issuer;

    public Task<string> GenerateAccessTokenAsync(User user, Tenant tenant) =>
        Task.FromResult(CreateToken(Audience, DateTime.UtcNow.AddMinutes(15),
            new Claim(JwtRegisteredClaimNames.Sub, user.Id.ToString()),
            new Claim(JwtRegisteredClaimNames.Email, user.Email),
            new Claim("tenant_id", tenant.Id.ToString()),
            new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString())));

    /// <summary>
    /// The ID token's audience is the clientId rather than Audience, and it lasts one hour. new
    /// DateTimeOffset(authTime) reads a Utc-kind value with zero offset, but reads an Unspecified
    /// or Local one as local time.
    /// </summary>
    public Task<string> GenerateIdTokenAsync(User user, Tenant tenant, string clientId, string? nonce, DateTime authTime)
    {
        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub, user.Id.ToString()),
            new(JwtRegisteredClaimNames.Email, user.Email),
            new(JwtRegisteredClaimNames.GivenName, user.FirstName),
            new(JwtRegisteredClaimNames.FamilyName, user.LastName),
            new("tenant_id", tenant.Id.ToString()),
            new(JwtRegisteredClaimNames.AuthTime, new DateTimeOffset(authTime).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
            new(JwtRegisteredClaimNames.Iat, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64)
        };
        // The nonce claim is added only when one was given and is non-empty.
        if (!string.IsNullOrEmpty(nonce)) claims.Add(new Claim(JwtRegisteredClaimNames.Nonce, nonce));
        return Task.FromResult(CreateToken(clientId, DateTime.UtcNow.AddHours(1), claims.ToArray()));
    }

    public Task<string> GenerateRefreshTokenAsync() =>
        Task.FromResult(Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(64)));

    /// <summary>
    /// Checks signature, issuer, Audience and lifetime with 30 seconds of skew, and returns only
    /// whether all of them passed. An ID token passes only if its clientId equals Audience.
    /// </summary>
    public async Task<bool> ValidateTokenAsync(string token)
    {
        var result = await Handler.ValidateTokenAsync(token, new TokenValidationParameters
        {
            IssuerSigningKey = signingKeyService.GetSigningKey(),
            ValidIssuer = Issuer,
            ValidAudience = Audience,
            ClockSkew = TimeSpan.FromSeconds(30)
        });
        return result.IsValid;
    }

    /// <summary>
    /// Decodes the token without checking its signature, issuer or lifetime, so callers that need a
    /// valid token must also call ValidateTokenAsync.
    /// </summary>
    public Task<Guid?> GetUserIdFromTokenAsync(string token) => Task.FromResult(ReadGuid(token, JwtRegisteredClaimNames.Sub));

    public Task<Guid?> GetTenantIdFromTokenAsync(string token) => Task.FromResult(ReadGuid(token, "tenant_id"));

    /// <summary>
    /// The token is valid from now until expires, and is signed with the signing key's credentials.
    /// </summary>
    private string CreateToken(string audience, DateTime expires, params Claim[] claims) =>
        Handler.WriteToken(new JwtSecurityToken(Issuer, audience, claims, DateTime.UtcNow, expires,
            signingKeyService.GetSigningCredentials()));

    /// <summary>
    /// Returns null when the string is not a readable JWT, when the claim is missing, or when its
    /// value is not a Guid.
    /// </summary>
    private static Guid? ReadGuid(string token, string claimType)
    {
        if (!Handler.CanReadToken(token)) return null;
        var value = Handler.ReadJwtToken(token).Claims.FirstOrDefault(c => c.Type == claimType)?.Value;
        return Guid.TryParse(value, out var id) ? id : null;
    }
}
