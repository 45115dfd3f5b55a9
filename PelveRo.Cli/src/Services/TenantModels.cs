/*
 * Holds plain data classes for tenant registration results, verification results and tenant
 * details. Their string properties start as empty text, so they are not null unless a caller sets
 * null.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PelveRo.Cli.Services;

/// <summary>
/// Response model for tenant registration
/// </summary>
public class TenantRegistrationResponse
{
    public string TenantId { get; set; } = string.Empty;
    public string VerificationUrl { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Response model for tenant verification
/// </summary>
public class TenantVerificationResponse
{
    public bool IsVerified { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Model for tenant information
/// </summary>
public class TenantInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public bool IsVerified { get; set; }
    public DateTime CreatedAt { get; set; }
}
