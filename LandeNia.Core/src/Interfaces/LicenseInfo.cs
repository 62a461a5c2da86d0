/*
 * Holds the current licence (edition, email, optional expiry and device) and derives edition and
 * expiry checks from it.
 */
namespace LandeNia.Core.Interfaces;

public sealed record LicenseInfo(
    LicenseEdition Edition,
    string? Email,
    DateTimeOffset? ExpiresAt,
    string? DeviceId)
{
    public static LicenseInfo Free { get; } = new(LicenseEdition.Free, null, null, null);

    public bool IsFull => Edition == LicenseEdition.Full;
    /// <summary>
    /// A null expiry never counts as expired, so Free never expires.
    /// </summary>
    public bool IsExpired => ExpiresAt.HasValue && ExpiresAt.Value < DateTimeOffset.UtcNow;
    /// <summary>
    /// Nfr counts as unlimited but not as full.
    /// </summary>
    public bool IsUnlimited => Edition is LicenseEdition.Full or LicenseEdition.Nfr;
}
