using LandeNia.Core.Interfaces;
using NSec.Cryptography;
using System.Text.Json;

namespace LandeNia.Infrastructure.Licensing;

/// <summary>
/// Verifies drarito license tokens (<c>base64url(payload) + "." + base64url(sig)</c>,
/// Ed25519 over the ASCII bytes of the encoded payload). The payload carries the product
/// code, email, device hash and expiry. NSec, no HTTP here. Constructor takes the base64
/// public key and an optional product code.
/// </summary>
public sealed class Ed25519LicenseVerifier
{
    private readonly byte[] _publicKey;
    private readonly string _productCode;
    // Public release key. The private key lives only on the issuing host; rotating it
    // invalidates every issued token, so treat this constant as load-bearing.
    private const string DefaultPublicKeyBase64 = "IL+1wU79I7+wFnMNlYhrevveGaNZ/PyfEmdI9sjDQEE=";

    /// <summary>
    /// A null key uses the built-in release key; a blank one disables verification, because Verify
    /// then requires exactly 32 key bytes.
    /// </summary>
    public Ed25519LicenseVerifier(string? publicKeyBase64 = null, string? productCode = null)
    {
        var key = publicKeyBase64 ?? DefaultPublicKeyBase64;
        _publicKey = string.IsNullOrWhiteSpace(key) ? [] : Convert.FromBase64String(key);
        _productCode = productCode ?? "PANDAFILE";
    }

    public LicenseInfo? Verify(string token)
    {
        if (_publicKey.Length != 32) return null;
        try
        {
            // A token is exactly two dot-separated parts: encoded payload, then signature.
            var parts = token.Trim().Split('.');
            if (parts.Length != 2) return null;

            var algorithm = SignatureAlgorithm.Ed25519;
            var pubKey = PublicKey.Import(algorithm, _publicKey, KeyBlobFormat.RawPublicKey);
            // The signature covers the still-encoded payload text, so it is checked before any
            // decoding or JSON parsing.
            var payloadBytes = System.Text.Encoding.ASCII.GetBytes(parts[0]);
            var sigBytes = FromBase64Url(parts[1]);
            if (!algorithm.Verify(pubKey, payloadBytes, sigBytes)) return null;

            var payload = JsonSerializer.Deserialize<Payload>(FromBase64Url(parts[0]), JsonOptions);
            if (payload is null) return null;
            // A correctly signed token for another product code is rejected.
            if (!string.Equals(payload.ProductCode, _productCode, StringComparison.OrdinalIgnoreCase)) return null;

            // Every accepted token maps to Full; expiry and device checks are left to the
            // caller.
            return new LicenseInfo(LicenseEdition.Full, payload.Email, payload.ExpiresAt, payload.DeviceHash);
        }
        catch { return null; }
    }

    private static byte[] FromBase64Url(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding base64url omits: a length of 2 mod 4 needs "==", 3 needs "=".
        t = (t.Length % 4) switch { 2 => t + "==", 3 => t + "=", _ => t };
        return Convert.FromBase64String(t);
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed class Payload
    {
        public string? ProductCode { get; set; }
        public string? Email { get; set; }
        public string? DeviceHash { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
    }
}
