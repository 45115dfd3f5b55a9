/*
 * Runs an OAuth 2.0 authorization-code flow with PKCE, refresh-token rotation and revocation,
 * storing state as rows reached through the injected connection. AuthorizeAsync checks the tenant
 * and client, then stores a single-use code bound to the tenant, client, redirect URI, scope and
 * optional PKCE challenge. ExchangeCodeForTokenAsync reads that row back, checks it, marks it used
 * and asks the token service for an access token, a refresh token and, for the openid scope, an ID
 * token. RefreshTokenAsync marks the presented refresh-token row revoked and inserts a
 * replacement. Users, tenants and token strings come from the injected services.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using PelveRo.Core.Models;
using Microsoft.Data.Sqlite;
using PelveRo.Core.Services.Interfaces;
using System.Data;
using Lorvivio.Guardian;
using Lorvivio.Tuxedo;
using Lorvivio.Tuxedo.Contrib;

namespace PelveRo.Server.Services;

public class OAuthService : IOAuthService
{
    private readonly IDbConnection _connection;
    private readonly ITokenService _tokenService;
    private readonly IUserService _userService;
    private readonly ITenantService _tenantService;

    public OAuthService(IDbConnection connection, ITokenService tokenService, IUserService userService, ITenantService tenantService)
    {
        _connection = connection;
        _tokenService = tokenService;
        _userService = userService;
        _tenantService = tenantService;
    }

    /// <summary>
    /// Returns the code string the client later passes to ExchangeCodeForTokenAsync. Scope is not
    /// guarded and may be null. When userId is null the stored code is unbound, and the exchange
    /// accepts whichever user presents it.
    /// </summary>
    public async Task<string> AuthorizeAsync(Guid tenantId, string clientId, string redirectUri,
        string responseType, string scope, string? state = null, string? nonce = null,
        string? codeChallenge = null, string? codeChallengeMethod = null, Guid? userId = null)
    {
        Guard.Against.Default(tenantId);
        Guard.Against.NullOrWhiteSpace(clientId);
        Guard.Against.NullOrWhiteSpace(redirectUri);
        Guard.Against.NullOrWhiteSpace(responseType);

        // The match is exact and order-sensitive, so "code token" passes but "token code" is
        // rejected.
        var validResponseTypes = new[] { "code", "token", "id_token", "code id_token", "code token", "id_token token", "code id_token token" };
        if (!validResponseTypes.Contains(responseType))
        {
            throw new InvalidOperationException($"Unsupported response_type: {responseType}");
        }

        var tenant = await _tenantService.GetTenantByIdAsync(tenantId);
        if (tenant == null || !tenant.IsActive)
        {
            throw new InvalidOperationException("Tenant not found or not active");
        }

        // The client must be active and registered under this tenant, so the same clientId
        // registered only under another tenant does not match.
        var client = await _connection.QueryFirstOrDefaultAsync<ClientCredential>(
            "SELECT * FROM \"ClientCredentials\" WHERE \"ClientId\" = @ClientId AND \"TenantId\" = @TenantId AND \"IsActive\" = 1",
            new { ClientId = clientId, TenantId = tenantId });

        if (client == null)
        {
            throw new InvalidOperationException("Invalid client credentials");
        }

        // Validate PKCE
        if (!string.IsNullOrEmpty(codeChallenge))
        {
            // A challenge sent without a method is stored as "plain", so the exchange compares the
            // verifier directly. With no challenge the method is stored as given, but the exchange
            // skips PKCE then, so that value is never checked.
            if (codeChallengeMethod == null)
            {
                codeChallengeMethod = "plain";
            }
            if (codeChallengeMethod != "S256" && codeChallengeMethod != "plain")
            {
                throw new InvalidOperationException("Invalid code_challenge_method. Must be S256 or plain.");
            }
        }

        // 32 random bytes in base64url without padding always give a 43-character code.
        var authorizationCode = GenerateAuthorizationCode();

        // The code expires 10 minutes after creation and stays IsUsed = false until a successful
        // exchange.
        var authCode = new Core.Models.AuthorizationCode
        {
            Id = Guid.NewGuid(),
            Code = authorizationCode,
            TenantId = tenantId,
            ClientId = clientId,
            RedirectUri = redirectUri,
            Scope = scope,
            State = state,
            Nonce = nonce,
            CodeChallenge = codeChallenge,
            CodeChallengeMethod = codeChallengeMethod,
            UserId = userId,
            ExpiresAt = DateTime.UtcNow.AddMinutes(10),
            IsUsed = false,
            CreatedAt = DateTime.UtcNow
        };

        await _connection.InsertAsync(authCode);

        return authorizationCode;
    }

    /// <summary>
    /// The checks run in order: code row, expiry, redirect URI, user binding, PKCE, client and
    /// secret, user, then tenant. The code is consumed only after all of them pass, and tokens are
    /// minted after that.
    /// </summary>
    public async Task<OAuthTokenResponse> ExchangeCodeForTokenAsync(
        string code, string clientId, string? clientSecret, string redirectUri, Guid userId, string? codeVerifier = null)
    {
        Guard.Against.NullOrWhiteSpace(code);
        Guard.Against.NullOrWhiteSpace(clientId);
        Guard.Against.NullOrWhiteSpace(redirectUri);
        Guard.Against.Default(userId);

        // Used codes are excluded by the query, so a replayed code fails with the same message as
        // an unknown one. Expiry is checked separately below.
        var authCode = await _connection.QueryFirstOrDefaultAsync<Core.Models.AuthorizationCode>(
            "SELECT * FROM \"AuthorizationCodes\" WHERE \"Code\" = @Code AND \"ClientId\" = @ClientId AND \"IsUsed\" = 0",
            new { Code = code, ClientId = clientId });

        if (authCode == null)
        {
            throw new InvalidOperationException("Invalid or expired authorization code");
        }

        // A code created at 12:00 is refused from 12:10 on, because ExpiresAt is then earlier than
        // the current UTC time.
        if (authCode.ExpiresAt < DateTime.UtcNow)
        {
            throw new InvalidOperationException("Authorization code has expired");
        }

        if (authCode.RedirectUri != redirectUri)
        {
            throw new InvalidOperationException("Redirect URI mismatch");
        }

        // A code bound to a user at authorization only accepts that user. An unbound code accepts
        // any userId, which is then written into the row below.
        if (authCode.UserId.HasValue && authCode.UserId.Value != userId)
        {
            throw new InvalidOperationException("Invalid or expired authorization code");
        }

        // PKCE is enforced only when a challenge was stored. A code without one ignores any
        // codeVerifier sent.
        if (!string.IsNullOrEmpty(authCode.CodeChallenge))
        {
            if (string.IsNullOrEmpty(codeVerifier))
            {
                throw new InvalidOperationException("code_verifier is required for PKCE");
            }

            if (!ValidatePkce(codeVerifier, authCode.CodeChallenge, authCode.CodeChallengeMethod))
            {
                throw new InvalidOperationException("Invalid code_verifier");
            }
        }

        // The tenant comes from the code row, so the client must still be active in the tenant the
        // code was issued for.
        var client = await _connection.QueryFirstOrDefaultAsync<ClientCredential>(
            "SELECT * FROM \"ClientCredentials\" WHERE \"ClientId\" = @ClientId AND \"TenantId\" = @TenantId AND \"IsActive\" = 1",
            new { ClientId = clientId, TenantId = authCode.TenantId });

        if (client == null)
        {
            throw new InvalidOperationException("Invalid client credentials");
        }

        // A supplied secret must match the stored BCrypt hash. An omitted secret is accepted only
        // when the code carries a PKCE challenge or the client has no hash. For example, a client
        // with a hash that uses no PKCE and sends no secret is rejected.
        if (!string.IsNullOrEmpty(clientSecret))
        {
            if (!VerifySecret(clientSecret, client.ClientSecretHash))
            {
                throw new InvalidOperationException("Invalid client secret");
            }
        }
        else if (string.IsNullOrEmpty(authCode.CodeChallenge) && !string.IsNullOrEmpty(client.ClientSecretHash))
        {
            throw new InvalidOperationException("Invalid client credentials");
        }

        var user = await _userService.GetUserByIdAsync(userId);
        if (user == null || !user.IsActive)
        {
            throw new InvalidOperationException("User not found or not active");
        }

        var tenant = await _tenantService.GetTenantByIdAsync(authCode.TenantId);
        if (tenant == null || !tenant.IsActive)
        {
            throw new InvalidOperationException("Tenant not found or not active");
        }

        // The code is marked used before any token is generated, so if token generation throws
        // afterwards the code stays consumed.
        authCode.IsUsed = true;
        authCode.UserId = userId;
        await _connection.UpdateAsync(authCode);

        var accessToken = await _tokenService.GenerateAccessTokenAsync(user, tenant);
        var refreshToken = await _tokenService.GenerateRefreshTokenAsync();
        string? idToken = null;

        // The scope is split on single spaces, so "openid" must appear as a whole word; "openid_x"
        // does not trigger an ID token.
        var scopes = authCode.Scope?.Split(' ') ?? Array.Empty<string>();
        if (scopes.Contains("openid"))
        {
            idToken = await _tokenService.GenerateIdTokenAsync(user, tenant, clientId, authCode.Nonce, DateTime.UtcNow);
        }

        // The refresh-token row lives 7 days and is tied to the user, tenant and client that are
        // checked on refresh.
        var refreshTokenEntity = new RefreshToken
        {
            Id = Guid.NewGuid(),
            Token = refreshToken,
            UserId = userId,
            TenantId = authCode.TenantId,
            ClientId = clientId,
            ExpiresAt = DateTime.UtcNow.AddDays(7),
            IsRevoked = false,
            CreatedAt = DateTime.UtcNow
        };

        await _connection.InsertAsync(refreshTokenEntity);

        // ExpiresIn is a fixed 900 seconds (15 minutes) and is not read from the token service.
        return new OAuthTokenResponse
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            IdToken = idToken,
            TokenType = "Bearer",
            ExpiresIn = 900,
            Scope = authCode.Scope
        };
    }

    /// <summary>
    /// Validates the refresh token, client, user and tenant, then rotates the token. The user and
    /// tenant come from the stored row, not from the caller.
    /// </summary>
    public async Task<OAuthTokenResponse> RefreshTokenAsync(string refreshToken, string clientId, string? clientSecret)
    {
        Guard.Against.NullOrWhiteSpace(refreshToken);
        Guard.Against.NullOrWhiteSpace(clientId);

        var refreshTokenEntity = await _connection.QueryFirstOrDefaultAsync<RefreshToken>(
            "SELECT * FROM \"RefreshTokens\" WHERE \"Token\" = @Token AND \"ClientId\" = @ClientId AND \"IsRevoked\" = 0",
            new { Token = refreshToken, ClientId = clientId });

        if (refreshTokenEntity == null)
        {
            throw new InvalidOperationException("Invalid or revoked refresh token");
        }

        if (refreshTokenEntity.ExpiresAt < DateTime.UtcNow)
        {
            throw new InvalidOperationException("Refresh token has expired");
        }

        var client = await _connection.QueryFirstOrDefaultAsync<ClientCredential>(
            "SELECT * FROM \"ClientCredentials\" WHERE \"ClientId\" = @ClientId AND \"TenantId\" = @TenantId AND \"IsActive\" = 1",
            new { ClientId = clientId, TenantId = refreshTokenEntity.TenantId });

        if (client == null)
        {
            throw new InvalidOperationException("Invalid client credentials");
        }

        // Unlike the code exchange there is no PKCE exemption here: a client with a stored hash
        // must always send a matching secret.
        if (!string.IsNullOrEmpty(clientSecret))
        {
            if (!VerifySecret(clientSecret, client.ClientSecretHash))
            {
                throw new InvalidOperationException("Invalid client secret");
            }
        }
        else if (!string.IsNullOrEmpty(client.ClientSecretHash))
        {
            throw new InvalidOperationException("Invalid client credentials");
        }

        var user = await _userService.GetUserByIdAsync(refreshTokenEntity.UserId);
        if (user == null || !user.IsActive)
        {
            throw new InvalidOperationException("User not found or not active");
        }

        var tenant = await _tenantService.GetTenantByIdAsync(refreshTokenEntity.TenantId);
        if (tenant == null || !tenant.IsActive)
        {
            throw new InvalidOperationException("Tenant not found or not active");
        }

        // Revoke old refresh token and generate new one
        refreshTokenEntity.IsRevoked = true;
        await _connection.UpdateAsync(refreshTokenEntity);

        var accessToken = await _tokenService.GenerateAccessTokenAsync(user, tenant);
        // The replacement keeps the old row's user and tenant but gets a fresh 7-day expiry, so
        // each rotation extends the session by a week from now.
        var newRefreshToken = await _tokenService.GenerateRefreshTokenAsync();

        var newRefreshTokenEntity = new RefreshToken
        {
            Id = Guid.NewGuid(),
            Token = newRefreshToken,
            UserId = refreshTokenEntity.UserId,
            TenantId = refreshTokenEntity.TenantId,
            ClientId = clientId,
            ExpiresAt = DateTime.UtcNow.AddDays(7),
            IsRevoked = false,
            CreatedAt = DateTime.UtcNow
        };

        await _connection.InsertAsync(newRefreshTokenEntity);

        // No IdToken or Scope is set on a refresh response.
        return new OAuthTokenResponse
        {
            AccessToken = accessToken,
            RefreshToken = newRefreshToken,
            TokenType = "Bearer",
            ExpiresIn = 900
        };
    }

    public async Task<bool> ValidateAccessTokenAsync(string accessToken)
    {
        return await _tokenService.ValidateTokenAsync(accessToken);
    }

    /// <summary>
    /// The lookup matches the token across all clients and ignores IsRevoked. An unknown token is a
    /// silent no-op, and an already revoked one is simply updated again.
    /// </summary>
    public async Task RevokeTokenAsync(string token)
    {
        var refreshToken = await _connection.QueryFirstOrDefaultAsync<RefreshToken>(
            "SELECT * FROM \"RefreshTokens\" WHERE \"Token\" = @Token",
            new { Token = token });

        if (refreshToken != null)
        {
            refreshToken.IsRevoked = true;
            await _connection.UpdateAsync(refreshToken);
        }
    }

    /// <summary>
    /// Only stored refresh tokens are revoked, one update per active row. Access tokens are not
    /// stored by this class and are unaffected.
    /// </summary>
    public async Task RevokeAllTokensForUserAsync(Guid userId)
    {
        var tokens = await _connection.QueryAsync<RefreshToken>(
            "SELECT * FROM \"RefreshTokens\" WHERE \"UserId\" = @UserId AND \"IsRevoked\" = 0",
            new { UserId = userId });

        foreach (var token in tokens)
        {
            token.IsRevoked = true;
            await _connection.UpdateAsync(token);
        }
    }

    /// <summary>
    /// For S256 the verifier's ASCII bytes are hashed with SHA-256 and base64url-encoded before
    /// comparison. Any other method value, including null, falls back to a plain string comparison.
    /// </summary>
    private static bool ValidatePkce(string codeVerifier, string codeChallenge, string? codeChallengeMethod)
    {
        if (codeChallengeMethod == "S256")
        {
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier));
            var expectedChallenge = Base64UrlEncode(hash);
            return expectedChallenge == codeChallenge;
        }
        else
        {
            return codeVerifier == codeChallenge;
        }
    }

    /// <summary>
    /// For 32 bytes standard Base64 gives 44 characters ending in one "=". Swapping "+" and "/" and
    /// trimming the padding leaves 43 characters.
    /// </summary>
    private static string Base64UrlEncode(byte[] input)
    {
        return Convert.ToBase64String(input)
            .Replace("+", "-")
            .Replace("/", "_")
            .TrimEnd('=');
    }

    private static string GenerateAuthorizationCode()
    {
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
            return Base64UrlEncode(bytes);
        }
    }

    /// <summary>
    /// Any exception from Verify, such as one thrown for a hash string it cannot parse, is reported
    /// as a mismatch rather than propagated.
    /// </summary>
    private static bool VerifySecret(string secret, string hash)
    {
        try
        {
            return BCrypt.Net.BCrypt.Verify(secret, hash);
        }
        catch
        {
            return false;
        }
    }
}
