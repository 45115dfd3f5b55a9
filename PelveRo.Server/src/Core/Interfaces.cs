/*
 * Service contracts the controllers, pages and other services are written against; each carries
 * the members its callers use.
 */
using Microsoft.IdentityModel.Tokens;
using PelveRo.Core.Models;

namespace PelveRo.Core.Services.Interfaces;

/// <summary>
/// TokenService signs with GetSigningCredentials and validates with GetSigningKey; GetJsonWebKeySet
/// gives the same key in JSON Web Key Set form.
/// </summary>
public interface ISigningKeyService
{
    RsaSecurityKey GetSigningKey();
    SigningCredentials GetSigningCredentials();
    JsonWebKeySet GetJsonWebKeySet();
}

/// <summary>
/// RegisterTenantAsync throws InvalidOperationException for an email that is already registered.
/// VerifyTenantAsync's optional tenantId, when given, must match the tenant that owns the token.
/// </summary>
public interface ITenantService
{
    Task<IEnumerable<Tenant>> GetAllTenantsAsync();
    Task<Tenant?> GetTenantByIdAsync(Guid tenantId);
    Task<Tenant?> GetTenantBySubdomainAsync(string subdomain);
    Task<Tenant> RegisterTenantAsync(string email, string name);
    Task<Tenant> VerifyTenantAsync(string verificationToken, Guid? tenantId = null);
}

/// <summary>
/// The stored entity carries only ClientSecretHash, so the plain secret comes back beside it as the
/// second element of the tuple.
/// </summary>
public interface IClientCredentialService
{
    Task<(ClientCredential credential, string clientSecret)> GenerateClientCredentialsAsync(Guid tenantId, string name, string? description = null);
    Task<ClientCredential?> ValidateClientCredentialsAsync(string clientId, string clientSecret);
    Task<ClientCredential?> GetClientCredentialByIdAsync(Guid credentialId);
    Task<ClientCredential?> GetClientCredentialByClientIdAsync(string clientId);
    Task<IEnumerable<ClientCredential>> ListClientCredentialsAsync(Guid tenantId);
    Task RevokeClientCredentialAsync(Guid credentialId);
    Task UpdateClientCredentialAsync(Guid credentialId, string? name = null, string? description = null);
}

/// <summary>
/// UpdateUserAsync, UpdatePasswordAsync and DeleteUserAsync take only a user id. UsersController
/// therefore loads the user and checks its TenantId against the route before calling them.
/// </summary>
public interface IUserService
{
    Task<User> CreateUserAsync(Guid tenantId, string email, string password, string? firstName = null, string? lastName = null);
    Task<User> UpdateUserAsync(Guid userId, string? email = null, string? firstName = null, string? lastName = null, bool? isActive = null);
    Task UpdatePasswordAsync(Guid userId, string newPassword);
    Task DeleteUserAsync(Guid userId);
    Task<User?> GetUserByIdAsync(Guid userId);
    Task<IEnumerable<User>> GetUsersByTenantIdAsync(Guid tenantId);
    Task<User?> ValidateUserCredentialsAndGetUserAsync(Guid tenantId, string email, string password);
}

/// <summary>
/// The codeChallenge and codeChallengeMethod parameters, together with ExchangeCodeForTokenAsync's
/// codeVerifier, carry the PKCE values. clientSecret is nullable for clients that send none.
/// </summary>
public interface IOAuthService
{
    Task<string> AuthorizeAsync(Guid tenantId, string clientId, string redirectUri, string responseType, string scope,
        string? state = null, string? nonce = null, string? codeChallenge = null, string? codeChallengeMethod = null, Guid? userId = null);
    Task<OAuthTokenResponse> ExchangeCodeForTokenAsync(string code, string clientId, string? clientSecret, string redirectUri, Guid userId, string? codeVerifier = null);
    Task<OAuthTokenResponse> RefreshTokenAsync(string refreshToken, string clientId, string? clientSecret);
    Task RevokeTokenAsync(string token);
}

/// <summary>
/// Implemented by TokenService. The two Get...FromToken methods return null rather than throwing
/// when a token cannot be read.
/// </summary>
public interface ITokenService
{
    Task<string> GenerateAccessTokenAsync(User user, Tenant tenant);
    Task<string> GenerateIdTokenAsync(User user, Tenant tenant, string clientId, string? nonce, DateTime authTime);
    Task<string> GenerateRefreshTokenAsync();
    Task<bool> ValidateTokenAsync(string token);
    Task<Guid?> GetUserIdFromTokenAsync(string token);
    Task<Guid?> GetTenantIdFromTokenAsync(string token);
}

/// <summary>
/// TenantsController.Register calls this right after RegisterTenantAsync, passing the tenant's new
/// VerificationToken.
/// </summary>
public interface IEmailService
{
    Task SendVerificationEmailAsync(string email, string name, string verificationToken);
}
