using FluentEmail.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Lorvivio.Guardian;

namespace PelveRo.Server.Services;

/// <summary>
/// Email service implementation using FluentEmail.
/// </summary>
public class EmailService(
    IConfiguration configuration,
    ILogger<EmailService> logger,
    IFluentEmail? fluentEmail = null) : PelveRo.Core.Services.Interfaces.IEmailService
{
    private readonly IFluentEmail? _fluentEmail = fluentEmail;

    public async Task SendVerificationEmailAsync(string email, string name, string verificationToken)
    {
        Guard.Against.NullOrWhiteSpace(email);
        Guard.Against.NullOrWhiteSpace(name);
        Guard.Against.NullOrWhiteSpace(verificationToken);

        var baseUrl = configuration["ApiBaseUrl"] ?? "https://localhost:5000";
        var verificationUrl = $"{baseUrl}/api/tenants/verify?token={verificationToken}";

        logger.LogInformation("Verification email for {Email}", email);

        // Without a sender, the link is available only from the warning log entry, and the method
        // returns without sending.
        if (_fluentEmail is null)
        {
            logger.LogWarning("Email service not configured. Verification URL: {Url}", verificationUrl);
            return;
        }

        var subject = "Verify Your PelveRo Account";
        var body =
            $"Hello {name}, Please verify your email: {verificationUrl}";

        // The second Body argument false sends plain text.
        await _fluentEmail.To(email, name)
            .Subject(subject)
            .Body(body, false)
            .SendAsync();
    }

    public async Task SendWelcomeEmailAsync(string email, string name)
    {
        Guard.Against.NullOrWhiteSpace(email);
        Guard.Against.NullOrWhiteSpace(name);

        // This is logged before sending and whether or not a sender exists. Without one, nothing
        // else happens.
        logger.LogInformation("Welcome email sent to {Email}", email);

        if (_fluentEmail is not null)
        {
            await _fluentEmail.To(email, name)
                .Subject("Welcome to PelveRo!")
                .Body(
                    $"Hello {name}, Your account is now active.",
                    false)
                .SendAsync();
        }
    }

    public async Task SendPasswordResetEmailAsync(string email, string name, string resetToken)
    {
        Guard.Against.NullOrWhiteSpace(email);

        var baseUrl = configuration["ApiBaseUrl"] ?? "https://localhost:5000";
        // The reset link follows the same pattern but points at /api/auth/reset-password.
        var resetUrl = $"{baseUrl}/api/auth/reset-password?token={resetToken}";

        logger.LogInformation("Password reset email for {Email}", email);

        if (_fluentEmail is null)
        {
            logger.LogWarning("Email service not configured. Password reset URL: {Url}", resetUrl);
        }
        else
        {
            await _fluentEmail.To(email, name)
                .Subject("Reset Your Password")
                .Body(
                    $"Reset your password: {resetUrl}",
                    false)
                .SendAsync();
        }
    }

    /// <summary>
    /// isHtml chooses an HTML or plain-text body, and the recipient is addressed without a display
    /// name.
    /// </summary>
    public async Task SendEmailAsync(string to, string subject, string body, bool isHtml = false)
    {
        Guard.Against.NullOrWhiteSpace(to);

        if (_fluentEmail is null)
        {
            logger.LogWarning("Email service not configured. Would send to {To}: {Subject}", to, subject);
            return;
        }

        await _fluentEmail.To(to)
            .Subject(subject)
            .Body(body, isHtml)
            .SendAsync();
    }
}
