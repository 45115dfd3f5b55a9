/*
 * Models of the client-credential answers of the local server and of the cloud service's
 * developer, tenant, user and client answers. Where a create answer names the id differently from
 * a list row (TenantId, UserId, ClientId), both names read and write the same value.
 */
namespace PelveRo.Cli.Services;

public class ClientInfo
{
    public string Id { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string? ClientSecret { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
}

public class CloudDeveloperInfo
{
    public string DeveloperId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
}

public class CloudTenantInfo
{
    public string Id { get; set; } = string.Empty;
    public string TenantId { get => Id; set => Id = value; }
    public string Subdomain { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Authority { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

public class CloudUserInfo
{
    public string Id { get; set; } = string.Empty;
    public string UserId { get => Id; set => Id = value; }
    public string Email { get; set; } = string.Empty;
    public string? Name { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class CloudClientInfo
{
    public string Id { get; set; } = string.Empty;
    public string ClientId { get => Id; set => Id = value; }
    public string? ClientSecret { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}
