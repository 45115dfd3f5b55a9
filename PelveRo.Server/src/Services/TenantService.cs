/*
 * Reads and registers tenants in the Tenants table through the request's connection. A registered
 * tenant starts unverified and inactive with a verification token valid for 24 hours; verifying
 * with that token makes it verified and active and clears the token.
 */
using System.Data;
using System.Security.Cryptography;
using Lorvivio.Guardian;
using Lorvivio.Tuxedo;
using Lorvivio.Tuxedo.Contrib;
using PelveRo.Core.Models;
using PelveRo.Core.Services.Interfaces;

namespace PelveRo.Server.Services;

public class TenantService(IDbConnection connection) : ITenantService
{
    /// <summary>
    /// Ordered by Name, so callers get a stable listing.
    /// </summary>
    public Task<IEnumerable<Tenant>> GetAllTenantsAsync() =>
        connection.QueryAsync<Tenant>("SELECT * FROM \"Tenants\" ORDER BY \"Name\"");

    public Task<Tenant?> GetTenantByIdAsync(Guid tenantId) =>
        connection.QueryFirstOrDefaultAsync<Tenant>("SELECT * FROM \"Tenants\" WHERE \"Id\" = @Id", new { Id = tenantId });

    /// <summary>
    /// COLLATE NOCASE makes the match ignore case, but SQLite folds ASCII letters only.
    /// </summary>
    public Task<Tenant?> GetTenantBySubdomainAsync(string subdomain) =>
        connection.QueryFirstOrDefaultAsync<Tenant>(
            "SELECT * FROM \"Tenants\" WHERE \"Subdomain\" = @Subdomain COLLATE NOCASE", new { Subdomain = subdomain });

    public async Task<Tenant> RegisterTenantAsync(string email, string name)
    {
        Guard.Against.NullOrWhiteSpace(email);
        Guard.Against.NullOrWhiteSpace(name);

        // A plain = comparison on TEXT, which is case-sensitive under SQLite's default collation.
        var existing = await connection.QueryFirstOrDefaultAsync<Tenant>(
            "SELECT * FROM \"Tenants\" WHERE \"Email\" = @Email", new { Email = email });
        if (existing is not null)
        {
            throw new InvalidOperationException("A tenant with this email already exists");
        }

        // Lowercases the name, turns spaces into hyphens and drops every character that is not a
        // letter, digit or hyphen. For example, "Acme Corp!" becomes "acme-corp".
        var slug = new string(name.ToLowerInvariant().Replace(' ', '-').Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
        // Subdomain takes the slug, a hyphen and the first four characters of a 32-character hex
        // Guid, so slicing at slug.Length + 5 always stays in range. For example, "acme-corp" (9
        // characters) gives 14, such as "acme-corp-3f9a". A name with no letters or digits gives
        // just a hyphen and four characters.
        var tenant = new Tenant
        {
            Id = Guid.NewGuid(),
            Name = name,
            Email = email,
            Subdomain = $"{slug}-{Guid.NewGuid():N}"[..(slug.Length + 5)],
            IsVerified = false,
            IsActive = false,
            VerificationToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            VerificationTokenExpiry = DateTime.UtcNow.AddHours(24),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        await connection.InsertAsync(tenant);
        return tenant;
    }

    public async Task<Tenant> VerifyTenantAsync(string verificationToken, Guid? tenantId = null)
    {
        Guard.Against.NullOrWhiteSpace(verificationToken);

        // Finds the tenant by token alone. A mismatched tenantId gets the same "Invalid
        // verification token" message as an unknown token.
        var tenant = await connection.QueryFirstOrDefaultAsync<Tenant>(
            "SELECT * FROM \"Tenants\" WHERE \"VerificationToken\" = @Token", new { Token = verificationToken });
        if (tenant is null || (tenantId.HasValue && tenant.Id != tenantId.Value))
        {
            throw new InvalidOperationException("Invalid verification token");
        }
        // A null expiry compares as false here, so it is not treated as expired.
        if (tenant.VerificationTokenExpiry < DateTime.UtcNow)
        {
            throw new InvalidOperationException("Verification token has expired");
        }

        tenant.IsVerified = true;
        tenant.IsActive = true;
        // Clearing the token means a second use of the same link fails at the lookup above as an
        // invalid token.
        tenant.VerificationToken = null;
        tenant.VerificationTokenExpiry = null;
        tenant.UpdatedAt = DateTime.UtcNow;
        // UpdateAsync rewrites every column of the row with this Id.
        await connection.UpdateAsync(tenant);
        return tenant;
    }
}
