/*
 * Consent page of the authorization-code flow. GET shows the client asking for access to the
 * signed-in user's account; Allow issues a code through IOAuthService.AuthorizeAsync and sends the
 * browser back to redirect_uri with code and state, Deny sends it back with error=access_denied.
 * The client must be active and belong to the user's tenant.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.WebUtilities;
using PelveRo.Core.Services.Interfaces;

namespace PelveRo.Server.Areas.Login.Pages.Account;

/// <summary>
/// Only the LoginCookies scheme is accepted; a visitor without that cookie is challenged before any
/// handler runs.
/// </summary>
[Authorize(AuthenticationSchemes = "LoginCookies")]
public class AuthorizeModel(IClientCredentialService clientCredentialService, IOAuthService oauthService) : PageModel
{
    public record ScopeInfo(string Name, string Description);

    /// <summary>
    /// These bind on POST only; GET fills them from the query in OnGetAsync, so a post must carry
    /// them back for the Allow and Deny handlers to see them.
    /// </summary>
    [BindProperty] public string ClientId { get; set; } = string.Empty;
    [BindProperty] public string ResponseType { get; set; } = "code";
    [BindProperty] public string RedirectUri { get; set; } = string.Empty;
    [BindProperty] public string Scope { get; set; } = string.Empty;
    [BindProperty] public string? State { get; set; }
    [BindProperty] public string? CodeChallenge { get; set; }
    [BindProperty] public string? CodeChallengeMethod { get; set; }
    [BindProperty] public string? Nonce { get; set; }
    public string ClientName { get; set; } = string.Empty;
    public string? UserEmail { get; set; }
    public List<ScopeInfo> RequestedScopes { get; set; } = new();
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// An absent response_type becomes "code" and an absent scope becomes "openid".
    /// </summary>
    public async Task<IActionResult> OnGetAsync(string client_id, string redirect_uri, string? response_type, string? scope,
        string? state, string? code_challenge, string? code_challenge_method, string? nonce)
    {
        (ClientId, RedirectUri, ResponseType, Scope) = (client_id, redirect_uri, response_type ?? "code", scope ?? "openid");
        (State, CodeChallenge, CodeChallengeMethod, Nonce) = (state, code_challenge, code_challenge_method, nonce);
        UserEmail = User.FindFirst(ClaimTypes.Email)?.Value;
        // One message covers an unknown client, an inactive client and a client from another
        // tenant.
        var client = await FindClientAsync();
        if (client is null)
        {
            ErrorMessage = "Unknown or inactive client for this account.";
            return Page();
        }
        ClientName = client.Name;
        // Splits on spaces, e.g. "openid email orders" gives three entries, the last described as
        // "Access orders".
        RequestedScopes = Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => new ScopeInfo(s, s switch
        {
            "openid" => "Sign you in with your account",
            "profile" => "Read your name",
            "email" => "Read your email address",
            _ => $"Access {s}"
        })).ToList();
        return Page();
    }

    /// <summary>
    /// The client is looked up again from the posted ClientId, since nothing found on GET is kept
    /// between requests.
    /// </summary>
    public async Task<IActionResult> OnPostAllowAsync()
    {
        var client = await FindClientAsync();
        if (client is null)
        {
            ErrorMessage = "Unknown or inactive client for this account.";
            return Page();
        }
        try
        {
            // The user id comes from the NameIdentifier claim that the login page sets.
            var code = await oauthService.AuthorizeAsync(client.TenantId, ClientId, RedirectUri, ResponseType, Scope, State, Nonce,
                CodeChallenge, CodeChallengeMethod, Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!));
            return Redirect(QueryHelpers.AddQueryString(RedirectUri, new Dictionary<string, string?> { ["code"] = code, ["state"] = State }));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Rejections from AuthorizeAsync are shown on the page instead of being redirected.
            ErrorMessage = ex.Message;
            return Page();
        }
    }

    /// <summary>
    /// Sends the browser back to the posted RedirectUri with error=access_denied and the state,
    /// without looking up the client.
    /// </summary>
    public IActionResult OnPostDeny() =>
        Redirect(QueryHelpers.AddQueryString(RedirectUri, new Dictionary<string, string?> { ["error"] = "access_denied", ["state"] = State }));

    private async Task<Core.Models.ClientCredential?> FindClientAsync()
    {
        // A blank id returns null without a lookup.
        if (string.IsNullOrWhiteSpace(ClientId)) return null;
        var client = await clientCredentialService.GetClientCredentialByClientIdAsync(ClientId);
        // The tenant id is compared as text with the "tenant_id" claim written at login, so a
        // client of another tenant counts as not found.
        return client is { IsActive: true } && client.TenantId.ToString() == User.FindFirstValue("tenant_id") ? client : null;
    }
}
