/*
 * Request and response models for login. The request requires a well-formed Email and a Password.
 */
using System.ComponentModel.DataAnnotations;

namespace PelveRo.Server.Controllers;

public class LoginRequest
{
    [Required]
    [EmailAddress]
    public string Email { get; set; } = string.Empty;

    [Required]
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// RememberMe defaults to false, and the nullable fields below have no validation attributes
    /// and are null when omitted.
    /// </summary>
    public bool RememberMe { get; set; }
    public string? ClientId { get; set; }
    public string? ResponseType { get; set; }
    public string? RedirectUri { get; set; }
    public string? Scope { get; set; }
    public string? State { get; set; }
}

/// <summary>
/// Ids are carried as strings, and the name fields are optional.
/// </summary>
public class LoginResponse
{
    public string UserId { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string TenantName { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
}

/// <summary>
/// Answer of the session check: the token's user and tenant as they are now stored.
/// </summary>
public class ValidateResponse
{
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string TenantId { get; set; } = string.Empty;
    public string TenantName { get; set; } = string.Empty;
    public bool IsValid { get; set; }
}
