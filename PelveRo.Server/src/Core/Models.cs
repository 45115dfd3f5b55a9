/*
 * Rows of the SQLite tables that the services read and write. Each class names its quoted table and
 * its Guid key for the Contrib insert, update and delete calls; Guids are stored as TEXT through
 * GuidTypeHandler, booleans as INTEGER 0/1.
 */
using System.Text.Json.Serialization;
using Lorvivio.Tuxedo.Contrib;

namespace PelveRo.Core.Models;

[Table("Tenants")]
public class Tenant
{
    [ExplicitKey] public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// Built by RegisterTenantAsync as a name slug plus a hyphen and four hex characters.
    /// GetTenantBySubdomainAsync matches it case-insensitively.
    /// </summary>
    public string Subdomain { get; set; } = string.Empty;
    public bool IsVerified { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// 48 lowercase hex characters made from 24 random bytes. It is set with a 24-hour expiry at
    /// registration, and verification sets both fields back to null.
    /// </summary>
    public string? VerificationToken { get; set; }
    public DateTime? VerificationTokenExpiry { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

[Table("Users")]
public class User
{
    [ExplicitKey] public Guid Id { get; set; }
    /// <summary>
    /// UsersController compares this with the route's tenant and answers 404 when they differ.
    /// </summary>
    public Guid TenantId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public bool EmailVerified { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

[Table("ClientCredentials")]
public class ClientCredential
{
    [ExplicitKey] public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string ClientId { get; set; } = string.Empty;
    /// <summary>
    /// Only the hash is a column; the plain secret is not stored in this row.
    /// </summary>
    public string ClientSecretHash { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime? RevokedAt { get; set; }
}

[Table("AuthorizationCodes")]
public class AuthorizationCode
{
    [ExplicitKey] public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public Guid TenantId { get; set; }
    public string ClientId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, matching AuthorizeAsync's optional userId.
    /// </summary>
    public Guid? UserId { get; set; }
    public string RedirectUri { get; set; } = string.Empty;
    public string? Scope { get; set; }
    public string? State { get; set; }
    public string? CodeChallenge { get; set; }
    public string? CodeChallengeMethod { get; set; }
    public string? Nonce { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool IsUsed { get; set; }
    public DateTime CreatedAt { get; set; }
}

[Table("RefreshTokens")]
public class RefreshToken
{
    [ExplicitKey] public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid UserId { get; set; }
    public string? ClientId { get; set; }
    /// <summary>
    /// An opaque value from GenerateRefreshTokenAsync: 64 random bytes, base64url-encoded without
    /// padding, which gives 86 characters.
    /// </summary>
    public string Token { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsRevoked { get; set; }
}

/// <summary>
/// The token endpoint's answer, with the OAuth 2.0 member names.
/// </summary>
public class OAuthTokenResponse
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "Bearer", so a response only needs to set the other members.
    /// </summary>
    [JsonPropertyName("token_type")] public string TokenType { get; set; } = "Bearer";
    /// <summary>
    /// Given in seconds, as OAuth 2.0 defines it. For example, TokenService's 15-minute access
    /// token would be 900.
    /// </summary>
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
    [JsonPropertyName("id_token")] public string? IdToken { get; set; }
    [JsonPropertyName("scope")] public string? Scope { get; set; }
}
