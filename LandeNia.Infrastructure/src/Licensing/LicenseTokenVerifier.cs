/*
 * Verifies tokens in our own signed format: the same dot-separated Ed25519 layout as the other
 * verifier, checked against LicenseConfig's public key and product code. While that key is still
 * the placeholder (not base64, or not 32 bytes) every token is rejected.
 */
using LandeNia.Core.Interfaces;

namespace LandeNia.Infrastructure.Licensing;

/// <summary>Verifies a licence token signed for this product with <see cref="LicenseConfig"/>'s key.</summary>
public sealed class LicenseTokenVerifier
{
    private readonly Ed25519LicenseVerifier? _inner;

    public LicenseTokenVerifier()
    {
        try { _inner = new Ed25519LicenseVerifier(LicenseConfig.Ed25519PublicKeyBase64, LicenseConfig.ProductCode); }
        catch (FormatException) { _inner = null; }
    }

    /// <summary>The licence the token carries, or null when it is not validly signed for this product.</summary>
    public LicenseInfo? Verify(string token) => _inner?.Verify(token);
}
