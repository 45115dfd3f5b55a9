/*
 * The settings that ConfigurationService keeps in ~/.pelvero/config.json. ClientSecret and
 * CloudApiKey hold ciphertext; null fields fall back to the service's defaults.
 */
namespace PelveRo.Cli.Services;

public class CliConfig
{
    public string? ApiBaseUrl { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? CloudApiUrl { get; set; }
    public string? CloudApiKey { get; set; }
    public string? CloudDeveloperEmail { get; set; }
    public string? ActiveTenantId { get; set; }
    public string? ActiveTenantSubdomain { get; set; }
}
