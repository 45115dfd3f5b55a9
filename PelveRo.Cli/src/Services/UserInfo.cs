/*
 * Holds user details; the optional first name, last name and last login time are nullable, while
 * Id and Email start as empty text.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PelveRo.Cli.Services;

/// <summary>
/// Model for user information
/// </summary>
public class UserInfo
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastLoginAt { get; set; }
}
