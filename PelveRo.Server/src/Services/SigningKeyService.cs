/*
 * Holds one RSA key used to sign JWTs with RS256 and to publish its public half as a JSON Web Key
 * Set. The constructor picks a directory from Jwt:KeyDirectory, or an application-data subfolder
 * when that is unset. It then loads signing-key.json there or, when that fails, generates a
 * 2048-bit key and tries to save it. The key and its id are fixed for the object's lifetime, so
 * every credential and key set it returns names the same kid.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Text.Json;
using PelveRo.Core.Services.Interfaces;
using Microsoft.IdentityModel.Tokens;

namespace PelveRo.Server.Services;

/// <summary>
/// Service that manages RSA signing keys for JWT tokens.
/// Persists the key to disk so it survives restarts.
/// </summary>
public class SigningKeyService : ISigningKeyService
{
    private readonly RsaSecurityKey _signingKey;
    private readonly string _keyId;
    private readonly ILogger<SigningKeyService> _logger;

    public SigningKeyService(IConfiguration configuration, ILogger<SigningKeyService> logger)
    {
        _logger = logger;

        // Try to load existing key from file based on config
        var keyDirectory = configuration["Jwt:KeyDirectory"] ?? 
                           Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelveRo");
        Directory.CreateDirectory(keyDirectory);
        
        var keyFilePath = Path.Combine(keyDirectory, "signing-key.json");
        
        // Runs once per instance. A second instance pointed at the same directory reuses the
        // stored key, provided the file was written.
        var (rsa, keyId) = LoadOrGenerateKey(keyFilePath);
        
        _keyId = keyId;
        _signingKey = new RsaSecurityKey(rsa) { KeyId = _keyId };
        
        _logger.LogInformation("Signing key loaded with KeyId: {KeyId}", _keyId);
    }

    public RsaSecurityKey GetSigningKey() => _signingKey;

    public string GetKeyId() => _keyId;

    /// <summary>
    /// Builds a new credentials object on each call, always RS256 over the shared key.
    /// </summary>
    public SigningCredentials GetSigningCredentials()
    {
        return new SigningCredentials(_signingKey, SecurityAlgorithms.RsaSha256)
        {
            // Disable signature provider caching
            CryptoProviderFactory = new CryptoProviderFactory { CacheSignatureProviders = false }
        };
    }

    /// <summary>
    /// Gets the JWKS (JSON Web Key Set) containing public keys for token verification.
    /// </summary>
    public JsonWebKeySet GetJsonWebKeySet()
    {
        // Converted from the public parameters alone, so the set carries no private key part.
        var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(new RsaSecurityKey(_signingKey.Rsa.ExportParameters(false)));
        jwk.Use = "sig";
        jwk.Alg = "RS256";
        jwk.Kid = _keyId;
        
        var jwks = new JsonWebKeySet();
        jwks.Keys.Add(jwk);
        return jwks;
    }

    /// <summary>
    /// Falls through to generation when the file is absent, deserializes to null, or throws, for
    /// example on bad Base64 or a malformed key. In the last two cases the unreadable file is then
    /// overwritten.
    /// </summary>
    private (RSA rsa, string keyId) LoadOrGenerateKey(string keyFilePath)
    {
        if (File.Exists(keyFilePath))
        {
            try
            {
                var json = File.ReadAllText(keyFilePath);
                var keyData = JsonSerializer.Deserialize<StoredKeyData>(json);
                
                if (keyData != null)
                {
                    var rsa = RSA.Create();
                    rsa.ImportRSAPrivateKey(Convert.FromBase64String(keyData.PrivateKey), out _);
                    _logger.LogInformation("Loaded existing signing key from {Path}", keyFilePath);
                    return (rsa, keyData.KeyId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load signing key, generating new one");
            }
        }

        return GenerateAndSaveKey(keyFilePath);
    }

    private (RSA rsa, string keyId) GenerateAndSaveKey(string keyFilePath)
    {
        var rsa = RSA.Create(2048);
        // The "N" format gives 32 hex digits, and the kid keeps the first 16 of them.
        var keyId = Guid.NewGuid().ToString("N")[..16];
        
        var keyData = new StoredKeyData
        {
            KeyId = keyId,
            PrivateKey = Convert.ToBase64String(rsa.ExportRSAPrivateKey()),
            CreatedAt = DateTime.UtcNow
        };

        // A failed write is only logged and the key is still used from memory. The next start then
        // generates a different key and kid, and tokens signed before that no longer match the
        // published key set.
        try
        {
            var json = JsonSerializer.Serialize(keyData, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(keyFilePath, json);
            _logger.LogInformation("Generated and saved new signing key to {Path}", keyFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not persist signing key");
        }

        return (rsa, keyId);
    }

    /// <summary>
    /// Shape of the JSON key file. CreatedAt is written but never read on load.
    /// </summary>
    private class StoredKeyData
    {
        public string KeyId { get; set; } = string.Empty;
        public string PrivateKey { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }
}
