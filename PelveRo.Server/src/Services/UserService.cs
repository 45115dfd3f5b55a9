/*
 * Manages user accounts scoped to tenants over a single injected database connection, running SQL
 * queries and entity insert, update and delete calls through it. Creating a user or changing a
 * password stores only a BCrypt hash. Sign-in checks look the user up by tenant and email, then
 * verify the password against that hash. Email uniqueness is enforced per tenant by querying
 * before writing, so the same address may exist in different tenants. Update, password, delete and
 * confirm operations all load the row through GetUserByIdAsync first and throw
 * InvalidOperationException when it is absent.
 */
using PelveRo.Core.Models;
using PelveRo.Core.Services.Interfaces;
using BCrypt.Net;
using Lorvivio.Guardian;
using Lorvivio.Tuxedo;
using Lorvivio.Tuxedo.Contrib;
using System.Data;

namespace PelveRo.Server.Services;

/// <summary>
/// Implementation of IUserService using Tuxedo and Guardian
/// </summary>
public class UserService : IUserService
{
    /// <summary>
    /// Every method uses this connection. This class neither opens nor disposes it, so its lifetime
    /// belongs to whoever supplied it.
    /// </summary>
    private readonly IDbConnection _connection;

    public UserService(IDbConnection connection)
    {
        _connection = connection;
    }

    public async Task<User> CreateUserAsync(Guid tenantId, string email, string password, string? firstName = null, string? lastName = null)
    {
        Guard.Against.Default(tenantId, nameof(tenantId));
        Guard.Against.NullOrWhiteSpace(email, nameof(email));
        Guard.Against.NullOrWhiteSpace(password, nameof(password));

        // Verify tenant exists and is active
        var tenant = await _connection.QueryFirstOrDefaultAsync<Tenant>(
            "SELECT * FROM \"Tenants\" WHERE \"Id\" = @Id",
            new { Id = tenantId });
        // Users can only be created under a tenant that exists and is active; a missing or
        // inactive tenant is an error, not a silent no-op.
        if (tenant == null)
        {
            throw new InvalidOperationException("Tenant not found");
        }
        if (!tenant.IsActive)
        {
            throw new InvalidOperationException("Tenant is not active");
        }

        // Check if user already exists in this tenant
        var existingUser = await _connection.QueryFirstOrDefaultAsync<User>(
            "SELECT * FROM \"Users\" WHERE \"TenantId\" = @TenantId AND \"Email\" = @Email",
            new { TenantId = tenantId, Email = email });
        if (existingUser != null)
        {
            throw new InvalidOperationException("A user with this email already exists for this tenant");
        }

        var user = new User
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            Email = email,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(password, workFactor: 11),
            FirstName = firstName ?? string.Empty,
            LastName = lastName ?? string.Empty,
            IsActive = true,
            EmailVerified = false,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        await _connection.InsertAsync(user);
        return user;
    }

    public async Task<User> UpdateUserAsync(Guid userId, string? email = null, string? firstName = null, string? lastName = null, bool? isActive = null)
    {
        Guard.Against.Default(userId, nameof(userId));

        var user = await GetUserByIdAsync(userId) ?? throw new InvalidOperationException("User not found");

        // Check if new email is available (if different)
        if (!string.IsNullOrWhiteSpace(email) && email != user.Email)
        {
            var existingUser = await _connection.QueryFirstOrDefaultAsync<User>(
                "SELECT * FROM \"Users\" WHERE \"TenantId\" = @TenantId AND \"Email\" = @Email AND \"Id\" != @UserId",
                new { TenantId = user.TenantId, Email = email, UserId = userId });
            if (existingUser != null)
            {
                throw new InvalidOperationException("A user with this email already exists for this tenant");
            }
            user.Email = email;
            user.EmailVerified = false;
        }

        // Null means leave the field as it is, while an empty string does overwrite; for example,
        // firstName "" blanks the stored name.
        if (firstName != null) user.FirstName = firstName;
        if (lastName != null) user.LastName = lastName;
        if (isActive.HasValue) user.IsActive = isActive.Value;
        user.UpdatedAt = DateTime.UtcNow;

        await _connection.UpdateAsync(user);
        return user;
    }

    public async Task UpdatePasswordAsync(Guid userId, string newPassword)
    {
        Guard.Against.Default(userId, nameof(userId));
        Guard.Against.NullOrWhiteSpace(newPassword, nameof(newPassword));

        var user = await GetUserByIdAsync(userId) ?? throw new InvalidOperationException("User not found");

        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword, workFactor: 11);
        user.UpdatedAt = DateTime.UtcNow;
        await _connection.UpdateAsync(user);
    }

    public async Task DeleteUserAsync(Guid userId)
    {
        Guard.Against.Default(userId, nameof(userId));

        var user = await GetUserByIdAsync(userId) ?? throw new InvalidOperationException("User not found");

        await _connection.DeleteAsync(user);
    }

    public async Task<User?> GetUserByIdAsync(Guid userId)
    {
        Guard.Against.Default(userId, nameof(userId));

        return await _connection.QueryFirstOrDefaultAsync<User>(
            "SELECT * FROM \"Users\" WHERE \"Id\" = @Id",
            new { Id = userId });
    }

    public async Task<User?> GetUserByEmailAsync(Guid tenantId, string email)
    {
        Guard.Against.Default(tenantId, nameof(tenantId));
        Guard.Against.NullOrWhiteSpace(email, nameof(email));

        return await _connection.QueryFirstOrDefaultAsync<User>(
            "SELECT * FROM \"Users\" WHERE \"TenantId\" = @TenantId AND \"Email\" = @Email",
            new { TenantId = tenantId, Email = email });
    }

    public async Task<IEnumerable<User>> GetUsersByTenantIdAsync(Guid tenantId)
    {
        Guard.Against.Default(tenantId, nameof(tenantId));

        return await _connection.QueryAsync<User>(
            "SELECT * FROM \"Users\" WHERE \"TenantId\" = @TenantId ORDER BY \"Email\"",
            new { TenantId = tenantId });
    }

    public async Task<bool> ValidateUserCredentialsAsync(Guid tenantId, string email, string password)
    {
        var user = await GetUserByEmailAsync(tenantId, email);
        // Unknown and inactive users fail the same way as a wrong password, so the caller cannot
        // tell which case occurred.
        if (user == null || !user.IsActive) return false;

        // Verify can throw rather than return false when the stored hash is not a valid BCrypt
        // string; catching it turns such a row into a failed check instead of an error.
        try
        {
            return BCrypt.Net.BCrypt.Verify(password, user.PasswordHash);
        }
        catch
        {
            return false;
        }
    }

    public async Task<User?> ValidateUserCredentialsAndGetUserAsync(Guid tenantId, string email, string password)
    {
        // Same checks as ValidateUserCredentialsAsync, but hands back the loaded user so a login
        // needs only one lookup.
        var user = await GetUserByEmailAsync(tenantId, email);
        if (user == null || !user.IsActive) return null;

        try
        {
            var isValid = BCrypt.Net.BCrypt.Verify(password, user.PasswordHash);
            return isValid ? user : null;
        }
        catch
        {
            return null;
        }
    }

    public async Task ConfirmEmailAsync(Guid userId)
    {
        Guard.Against.Default(userId, nameof(userId));

        var user = await GetUserByIdAsync(userId) ?? throw new InvalidOperationException("User not found");

        user.EmailVerified = true;
        user.UpdatedAt = DateTime.UtcNow;
        await _connection.UpdateAsync(user);
    }
}
