/*
 * Creates, checks, reads, lists, deactivates and edits OAuth client credentials held in the
 * ClientCredentials table through the injected connection. A new secret is returned in plain text
 * exactly once, and only its BCrypt hash is stored. Validation finds an active row by client id,
 * verifies the secret against the stored hash, and writes back a LastUsedAt stamp. Revoking only
 * clears IsActive, so a revoked row stops validating but stays readable through the lookup and
 * list methods.
 */
using System.Data;
using PelveRo.Core.Models;
using PelveRo.Core.Services.Interfaces;
using BCrypt.Net;
using Lorvivio.Guardian;
using Lorvivio.Tuxedo;
using Lorvivio.Tuxedo.Contrib;

namespace PelveRo.Server.Services;

/// <summary>
/// Client credentials management service.
/// </summary>
public class ClientCredentialService(IDbConnection connection) : IClientCredentialService
{
    private readonly IDbConnection _connection = connection;

    /// <summary>
    /// The tenant must exist and be active before anything is generated. Because only the hash is
    /// saved, a lost secret cannot be recovered, only replaced by a new credential.
    /// </summary>
    public async Task<(ClientCredential credential, string clientSecret)> GenerateClientCredentialsAsync(Guid tenantId, string name, string? description = null)
    {
        Guard.Against.Default(tenantId);
        Guard.Against.NullOrWhiteSpace(name);

        var tenant = await _connection.QueryFirstOrDefaultAsync<Tenant>(
            "SELECT * FROM \"Tenants\" WHERE \"Id\" = @Id",
            new { Id = tenantId });
        if (tenant is null)
        {
            throw new InvalidOperationException("Tenant not found");
        }
        if (!tenant.IsActive)
        {
            throw new InvalidOperationException("Tenant is not active");
        }

        // For the client id, 16 random bytes give 24 Base64 characters ending in "==". Removing
        // padding leaves 22, any "+" or "/" also go, and the rest is lowercased and prefixed with
        // client_. The secret is made the same way from 32 bytes: 44 characters with one "=", so
        // at most 43 after stripping.
        var clientId = $"client_{Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))
            .Replace("+", "").Replace("/", "").Replace("=", "").ToLower()}";

        var clientSecret = $"secret_{Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .Replace("+", "").Replace("/", "").Replace("=", "").ToLower()}";

        var clientSecretHash = BCrypt.Net.BCrypt.HashPassword(clientSecret);

        var credential = new ClientCredential
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            ClientId = clientId,
            ClientSecretHash = clientSecretHash,
            Name = name,
            Description = description,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            LastUsedAt = null
        };

        // The row is stored active, with LastUsedAt null until the first successful validation.
        await _connection.InsertAsync(credential);

        return (credential, clientSecret);
    }

    public async Task<ClientCredential?> ValidateClientCredentialsAsync(string clientId, string clientSecret)
    {
        Guard.Against.NullOrWhiteSpace(clientId);
        Guard.Against.NullOrWhiteSpace(clientSecret);

        // Only active rows match, so a revoked client id returns null just like an unknown one.
        var credential = await _connection.QueryFirstOrDefaultAsync<ClientCredential>(
            "SELECT * FROM \"ClientCredentials\" WHERE \"ClientId\" = @ClientId AND \"IsActive\" = 1",
            new { ClientId = clientId });

        if (credential is null)
        {
            return null;
        }

        // Any exception from Verify, such as a malformed stored hash, is swallowed and ends in
        // null, the same as a wrong secret. Each success writes the row back to record LastUsedAt;
        // a failure of that write is not taken for a wrong secret and reaches the caller.
        var valid = false;
        try
        {
            valid = BCrypt.Net.BCrypt.Verify(clientSecret, credential.ClientSecretHash, hashType: HashType.SHA384);
        }
        catch
        {
            // BCrypt verification failed
        }

        if (valid)
        {
            credential.LastUsedAt = DateTime.UtcNow;
            await _connection.UpdateAsync(credential);
            return credential;
        }

        return null;
    }

    public async Task<ClientCredential?> GetClientCredentialByIdAsync(Guid credentialId)
    {
        Guard.Against.Default(credentialId);
        return await _connection.QueryFirstOrDefaultAsync<ClientCredential>(
            "SELECT * FROM \"ClientCredentials\" WHERE \"Id\" = @Id",
            new { Id = credentialId });
    }

    public async Task<ClientCredential?> GetClientCredentialByClientIdAsync(string clientId)
    {
        Guard.Against.NullOrWhiteSpace(clientId);
        return await _connection.QueryFirstOrDefaultAsync<ClientCredential>(
            "SELECT * FROM \"ClientCredentials\" WHERE \"ClientId\" = @ClientId",
            new { ClientId = clientId });
    }

    public async Task<IEnumerable<ClientCredential>> ListClientCredentialsAsync(Guid tenantId)
    {
        Guard.Against.Default(tenantId);
        return await _connection.QueryAsync<ClientCredential>(
            "SELECT * FROM \"ClientCredentials\" WHERE \"TenantId\" = @TenantId ORDER BY \"CreatedAt\" DESC",
            new { TenantId = tenantId });
    }

    /// <summary>
    /// Revocation is soft: the row stays and is still returned by the getters and the list, but
    /// validation ignores it.
    /// </summary>
    public async Task RevokeClientCredentialAsync(Guid credentialId)
    {
        Guard.Against.Default(credentialId);
        var credential = await GetClientCredentialByIdAsync(credentialId)
            ?? throw new InvalidOperationException("Client credential not found");

        credential.IsActive = false;

        await _connection.UpdateAsync(credential);
    }

    public async Task UpdateClientCredentialAsync(Guid credentialId, string? name = null, string? description = null)
    {
        Guard.Against.Default(credentialId);
        var credential = await GetClientCredentialByIdAsync(credentialId)
            ?? throw new InvalidOperationException("Client credential not found");

        // The name is replaced only when it has text. The description is replaced whenever it is
        // non-null, so "" clears it and null leaves it unchanged.
        if (!string.IsNullOrWhiteSpace(name))
        {
            credential.Name = name;
        }

        if (description is not null)
        {
            credential.Description = description;
        }

        await _connection.UpdateAsync(credential);
    }
}
