/*
 * Checks an offline license token by splitting it into payload and signature segments and
 * verifying the Ed25519 signature against the configured raw public key. It then decodes the
 * payload JSON and checks its product code and optional expiry. Every failure, including thrown
 * exceptions, yields false rather than an error.
 */
using System.Text;
using System.Text.Json;

using NSec.Cryptography;

namespace DXFFix.Core.Licensing;

/// <summary>
/// Verifies an Ed25519-signed license token fully offline.
/// Token format: &lt;payload JSON base64url&gt;.&lt;signature base64url&gt;, signed over the ASCII text of the payload segment.
/// </summary>
public sealed class Ed25519LicenseVerifier
{
    private readonly byte[] _publicKey;
    private readonly string _productCode;

    public Ed25519LicenseVerifier(string publicKeyBase64, string productCode)
    {
        // An empty or whitespace key becomes an empty array, which fails the 32-byte check in
        // IsValid, so every token is rejected.
        _publicKey = string.IsNullOrWhiteSpace(publicKeyBase64)
            ? Array.Empty<byte>()
            : Convert.FromBase64String(publicKeyBase64);
        _productCode = productCode;
    }

    public bool IsValid(string token, DateTimeOffset now)
    {
        if (_publicKey.Length != 32 || string.IsNullOrWhiteSpace(token))
            return false;

        try
        {
            var parts = token.Trim().Split('.');
            if (parts.Length != 2) return false;

            var algorithm = SignatureAlgorithm.Ed25519;
            var pub = PublicKey.Import(algorithm, _publicKey, KeyBlobFormat.RawPublicKey);
            var data = Encoding.ASCII.GetBytes(parts[0]);
            var sig = FromBase64Url(parts[1]);

            // The signature is checked over the still-encoded payload text, so the JSON is parsed
            // only after authenticity is established.
            if (!algorithm.Verify(pub, data, sig))
                return false;

            var payload = JsonSerializer.Deserialize<Payload>(FromBase64Url(parts[0]), JsonOptions);
            if (payload is null) return false;

            if (!string.Equals(payload.ProductCode, _productCode, StringComparison.OrdinalIgnoreCase))
                return false;

            // A payload without ExpiresAt never expires, and one expiring exactly at now is still
            // accepted.
            if (payload.ExpiresAt is { } exp && exp < now)
                return false;

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores stripped padding, so a 22-character segment gets two '=' to reach 24. A length
        // remainder of 1 is left as is and makes FromBase64String throw.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    private sealed class Payload
    {
        public string? ProductCode { get; set; }
        public string? Email { get; set; }
        public string? DeviceHash { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
}
