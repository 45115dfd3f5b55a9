/*
 * Request and response shapes of the client-credential endpoints. Only the create response carries
 * the plain secret.
 */
namespace PelveRo.Core.DTOs;

/// <summary>
/// Name starts as an empty string, so a body that omits it gives "" rather than null; Description
/// stays null.
/// </summary>
public class ClientCredentialCreateDto
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public class ClientCredentialUpdateDto
{
    public string? Name { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Mirrors ClientCredential without ClientSecretHash or Description, so a read can never expose
/// either.
/// </summary>
public class ClientCredentialResponseDto
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string ClientId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
}

/// <summary>
/// Has a plain ClientSecret beside the credential fields, matching the pair that
/// GenerateClientCredentialsAsync returns.
/// </summary>
public class ClientCredentialWithSecretDto
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}
