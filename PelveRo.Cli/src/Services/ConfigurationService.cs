/*
 * Keeps the tool's settings in a JSON file under a hidden folder in the user's profile. The
 * constructor loads that file once into a single in-memory CliConfig, which every getter reads and
 * every setter changes. Each setter rewrites the whole file right away, so the file reflects the
 * latest change. Client secrets and cloud API keys are stored only as Base64 ciphertext: on
 * Windows through DPAPI bound to the current user, and elsewhere through AES-GCM with a random
 * 256-bit key kept in a file beside the config. Secrets are decrypted on demand, and a failed
 * decryption gives an empty string.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelveRo.Cli.Services;

/// <summary>
/// Service for managing CLI configuration including API endpoint and credentials
/// </summary>
public class ConfigurationService
{
    /// <summary>
    /// Folder that holds the config file and, off Windows, the encryption key file.
    /// </summary>
    private readonly string _configDirectory;
    private readonly string _configFilePath;
    /// <summary>
    /// Loaded state that all properties read; the URL getters fall back to built-in defaults when
    /// the matching field is null.
    /// </summary>
    private CliConfig? _config;

    /// <summary>
    /// Gets the configured API base URL
    /// </summary>
    public virtual string ApiBaseUrl => _config?.ApiBaseUrl ?? "https://api.cloud-auth.example";

    /// <summary>
    /// Gets whether credentials are configured
    /// </summary>
    public virtual bool HasCredentials => !string.IsNullOrEmpty(_config?.ClientId) && !string.IsNullOrEmpty(_config?.ClientSecret);

    /// <summary>
    /// Gets the cloud API base URL for SaaS operations
    /// </summary>
    public virtual string CloudApiUrl => _config?.CloudApiUrl ?? "https://auth.cloud-auth.example";

    /// <summary>
    /// Gets whether cloud API key is configured
    /// </summary>
    public virtual bool HasCloudApiKey => !string.IsNullOrEmpty(_config?.CloudApiKey);

    /// <summary>
    /// Gets the cloud developer email
    /// </summary>
    public virtual string? CloudDeveloperEmail => _config?.CloudDeveloperEmail;

    /// <summary>
    /// Gets the active tenant ID for cloud operations
    /// </summary>
    public virtual string? ActiveTenantId => _config?.ActiveTenantId;

    /// <summary>
    /// Gets the active tenant subdomain
    /// </summary>
    public virtual string? ActiveTenantSubdomain => _config?.ActiveTenantSubdomain;

    /// <summary>
    /// Order matters: the folder must exist before any setter writes the config file or the key
    /// file is created inside it.
    /// </summary>
    public ConfigurationService()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _configDirectory = Path.Combine(userProfile, ".pelvero");
        _configFilePath = Path.Combine(_configDirectory, "config.json");
        
        EnsureConfigDirectoryExists();
        LoadConfig();
    }

    /// <summary>
    /// Gets the stored credentials
    /// </summary>
    public virtual (string? clientId, string? clientSecret) GetCredentials()
    {
        if (_config == null)
            return (null, null);

        // HasCredentials only checks that both stored strings are non-empty, so the secret
        // returned here can still be an empty string if the stored ciphertext no longer decrypts,
        // for example after the key file was replaced.
        var secret = !string.IsNullOrEmpty(_config.ClientSecret) ? Decrypt(_config.ClientSecret) : null;
        return (_config.ClientId, secret);
    }

    /// <summary>
    /// Sets the API base URL
    /// </summary>
    public void SetApiBaseUrl(string url)
    {
        EnsureConfigLoaded();
        // The null-forgiving operator holds because EnsureConfigLoaded has just made sure a config
        // exists.
        _config!.ApiBaseUrl = url;
        SaveConfig();
    }

    /// <summary>
    /// Sets the API credentials (client ID and secret)
    /// </summary>
    public void SetCredentials(string clientId, string clientSecret)
    {
        EnsureConfigLoaded();
        _config!.ClientId = clientId;
        // Only the secret is encrypted; the client ID is stored as plain text.
        _config.ClientSecret = Encrypt(clientSecret);
        SaveConfig();
    }

    /// <summary>
    /// Clears the stored credentials
    /// </summary>
    public void ClearCredentials()
    {
        EnsureConfigLoaded();
        _config!.ClientId = null;
        _config.ClientSecret = null;
        SaveConfig();
    }

    /// <summary>
    /// Gets the stored cloud API key
    /// </summary>
    public virtual string? GetCloudApiKey()
    {
        if (_config == null || string.IsNullOrEmpty(_config.CloudApiKey))
            return null;

        return Decrypt(_config.CloudApiKey);
    }

    /// <summary>
    /// Sets the cloud API key for cloud operations
    /// </summary>
    public void SetCloudApiKey(string apiKey, string email)
    {
        EnsureConfigLoaded();
        // The key is encrypted, but the developer email is stored as plain text.
        _config!.CloudApiKey = Encrypt(apiKey);
        _config.CloudDeveloperEmail = email;
        SaveConfig();
    }

    /// <summary>
    /// Sets the cloud API base URL
    /// </summary>
    public void SetCloudApiUrl(string url)
    {
        EnsureConfigLoaded();
        _config!.CloudApiUrl = url;
        SaveConfig();
    }

    /// <summary>
    /// Sets the active tenant for cloud operations; nulls clear it
    /// </summary>
    public void SetActiveTenant(string? tenantId, string? subdomain)
    {
        EnsureConfigLoaded();
        _config!.ActiveTenantId = tenantId;
        _config.ActiveTenantSubdomain = subdomain;
        SaveConfig();
    }

    /// <summary>
    /// Clears the stored cloud credentials
    /// </summary>
    public void ClearCloudCredentials()
    {
        // Clears the cloud key together with the active tenant and leaves the API URLs and client
        // credentials untouched.
        EnsureConfigLoaded();
        _config!.CloudApiKey = null;
        _config.CloudDeveloperEmail = null;
        _config.ActiveTenantId = null;
        _config.ActiveTenantSubdomain = null;
        SaveConfig();
    }

    /// <summary>
    /// Gets the full configuration
    /// </summary>
    public CliConfig GetConfig()
    {
        EnsureConfigLoaded();
        // Returns a fresh copy for display in which the secret fields hold a fixed marker instead
        // of ciphertext (the cloud key only when one is stored), so this method never hands out
        // stored ciphertext.
        return new CliConfig
        {
            ApiBaseUrl = ApiBaseUrl,
            ClientId = _config!.ClientId,
            ClientSecret = "[ENCRYPTED]",
            CloudApiUrl = CloudApiUrl,
            CloudApiKey = !string.IsNullOrEmpty(_config.CloudApiKey) ? "[ENCRYPTED]" : null,
            CloudDeveloperEmail = _config.CloudDeveloperEmail,
            ActiveTenantId = _config.ActiveTenantId,
            ActiveTenantSubdomain = _config.ActiveTenantSubdomain
        };
    }

    private void EnsureConfigDirectoryExists()
    {
        if (!Directory.Exists(_configDirectory))
        {
            Directory.CreateDirectory(_configDirectory);
        }
    }

    /// <summary>
    /// LoadConfig always leaves _config set, so this normally finds it non-null and does nothing.
    /// </summary>
    private void EnsureConfigLoaded()
    {
        if (_config == null)
        {
            _config = new CliConfig();
        }
    }

    /// <summary>
    /// A missing file, JSON that deserializes to null, and any read or parse exception all give an
    /// empty config, so an unreadable file is replaced by defaults on the next save.
    /// </summary>
    private void LoadConfig()
    {
        if (File.Exists(_configFilePath))
        {
            try
            {
                var json = File.ReadAllText(_configFilePath);
                _config = JsonSerializer.Deserialize<CliConfig>(json) ?? new CliConfig();
            }
            catch
            {
                _config = new CliConfig();
            }
        }
        else
        {
            _config = new CliConfig();
        }
    }

    private void SaveConfig()
    {
        // Indented output keeps the file readable by hand; WriteAllText replaces the file in full.
        var json = JsonSerializer.Serialize(_config, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_configFilePath, json);
    }

    private string Encrypt(string plainText)
    {
        // Platform-aware encryption: DPAPI on Windows, AES-GCM on Linux/macOS
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            // Decrypt must pass the same entropy bytes to Unprotect, or decryption fails.
            var entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");
            var data = Encoding.UTF8.GetBytes(plainText);
            // CurrentUser scope means only the same Windows account can unprotect the data.
            var encrypted = ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }
        else
        {
            // AES-GCM for Linux/macOS (DPAPI is Windows-only)
            var key = GetOrCreateEncryptionKey();
            // A fresh random nonce on each call means two encryptions of the same secret give
            // different ciphertext and no nonce repeats under one key.
            var nonce = new byte[12]; // 96-bit nonce for GCM
            RandomNumberGenerator.Fill(nonce);
            
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            var cipherBytes = new byte[plainBytes.Length];
            var tag = new byte[16]; // 128-bit authentication tag
            
            // The 16 here is the tag size in bytes and matches the tag buffer.
            using var aesGcm = new AesGcm(key, 16);
            aesGcm.Encrypt(nonce, plainBytes, cipherBytes, tag);
            
            // Combine nonce + tag + ciphertext
            var result = new byte[12 + 16 + cipherBytes.Length];
            // Stored layout is nonce (bytes 0–11), tag (12–27), then ciphertext (28 onward), and
            // Decrypt splits at the same offsets; a 10-byte secret becomes 38 bytes, which Base64
            // turns into 52 characters.
            Buffer.BlockCopy(nonce, 0, result, 0, 12);
            Buffer.BlockCopy(tag, 0, result, 12, 16);
            Buffer.BlockCopy(cipherBytes, 0, result, 28, cipherBytes.Length);
            
            return Convert.ToBase64String(result);
        }
    }

    private string Decrypt(string encryptedText)
    {
        try
        {
            // Platform-aware decryption: DPAPI on Windows, AES-GCM on Linux/macOS
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                var entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");
                var encryptedData = Convert.FromBase64String(encryptedText);
                var decrypted = ProtectedData.Unprotect(encryptedData, entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }
            else
            {
                // AES-GCM for Linux/macOS
                var key = GetOrCreateEncryptionKey();
                var combined = Convert.FromBase64String(encryptedText);
                
                // Extract nonce (12 bytes) + tag (16 bytes) + ciphertext
                var nonce = new byte[12];
                var tag = new byte[16];
                // Input shorter than 28 bytes gives a negative array size, which throws and lands
                // in the catch below.
                var cipherBytes = new byte[combined.Length - 28];
                
                Buffer.BlockCopy(combined, 0, nonce, 0, 12);
                Buffer.BlockCopy(combined, 12, tag, 0, 16);
                Buffer.BlockCopy(combined, 28, cipherBytes, 0, cipherBytes.Length);
                
                var plainBytes = new byte[cipherBytes.Length];
                using var aesGcm = new AesGcm(key, 16);
                // Decrypt checks the tag and throws if the key, nonce or data don't match, for
                // example after the key file was regenerated.
                aesGcm.Decrypt(nonce, cipherBytes, tag, plainBytes);
                
                return Encoding.UTF8.GetString(plainBytes);
            }
        }
        catch
        {
            // Every failure, including bad Base64, a wrong key or a changed tag, ends here as an
            // empty string, the same value an empty secret would give.
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the key created on first use, or creates one now; if the key file is deleted, a new
    /// key is made and previously stored secrets stop decrypting.
    /// </summary>
    private byte[] GetOrCreateEncryptionKey()
    {
        var keyPath = Path.Combine(_configDirectory, "encryption-key");
        
        if (File.Exists(keyPath))
        {
            // The file holds the 32-byte key as Base64, and Trim drops surrounding whitespace such
            // as a trailing newline.
            var keyBase64 = File.ReadAllText(keyPath).Trim();
            return Convert.FromBase64String(keyBase64);
        }
        
        // Generate a new 256-bit key
        var key = new byte[32];
        RandomNumberGenerator.Fill(key);
        File.WriteAllText(keyPath, Convert.ToBase64String(key));
        
        // Set file permissions to user-only (Unix-like systems)
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            // Limits the key file to read and write by its owner (mode 600).
            File.SetUnixFileMode(keyPath, System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserWrite);
        }
        
        return key;
    }
}
