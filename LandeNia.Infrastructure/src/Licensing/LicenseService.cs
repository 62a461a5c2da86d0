/*
 * Works out the current licence edition from three files: the token in license.dat, the
 * last-validated time in validated.dat and the clock watermark in clock.dat. Load and Activate
 * check a token with either verifier, then its expiry and device, and ApplyState publishes the
 * result through Set, which raises Changed. RevalidateAsync asks a client about the stored token.
 * StillValid refreshes the timestamp, Revoked deletes both licence files, and any other outcome,
 * including a thrown exception, changes nothing, so only the 30-day window decides. Once the last
 * validation is over 30 days old by the guarded clock, Current falls to Free while the token
 * stays.
 */
using System.Globalization;
using LandeNia.Core.Interfaces;
using LandeNia.Infrastructure.Storage;
using Microsoft.Extensions.Logging;

namespace LandeNia.Infrastructure.Licensing;

/// <summary>
/// License cache + Free/Pro resolution (H5). PersonalFree caps at 500 assets; Pro is
/// unlimited. Activation verifies the SIGNED offline token; the result is cached so
/// offline use works. Revalidation updates the cache; offline = grace, not instant
/// downgrade (S2: no lock paying customers out mid-gig); 30 days unvalidated → Free.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    /// <summary>
    /// Cap reported by MaxAssets whenever Current is not unlimited, including when an overdue
    /// licence has been shed to Free.
    /// </summary>
    private const int FreeAssetCap = 500;
    private readonly string _licensePath;
    private readonly string _validatedPath;
    private readonly LicenseTokenVerifier _verifier;
    private readonly Ed25519LicenseVerifier _edVerifier;
    private readonly ClockGuard _clock;
    private readonly ILogger<LicenseService> _logger;

    // Verifies either token format (our signed format or the drarito Ed25519 token). Device /
    // expiry re-checks stay in IsUsable.
    private LicenseInfo? VerifyAny(string token) => _edVerifier.Verify(token) ?? _verifier.Verify(token);
    /// <summary>
    /// The verified, usable licence; kept even while Current is Free for being overdue, so a later
    /// StillValid or Load restores it.
    /// </summary>
    private LicenseInfo? _localInfo;

    public LicenseInfo Current { get; private set; } = LicenseInfo.Free;

    public LicenseService(AppPaths paths, ILogger<LicenseService> logger,
        LicenseTokenVerifier? verifier = null, Ed25519LicenseVerifier? edVerifier = null)
    {
        _licensePath = Path.Combine(paths.RootDirectory, "license.dat");
        _validatedPath = Path.Combine(paths.RootDirectory, "validated.dat");
        // Deactivate never deletes this watermark, so it outlives removal of the licence.
        _clock = new ClockGuard(Path.Combine(paths.RootDirectory, "clock.dat"));
        _verifier = verifier ?? new LicenseTokenVerifier();
        _edVerifier = edVerifier ?? new Ed25519LicenseVerifier();
        _logger = logger;
        DeviceId = DeviceFingerprint.Compute();
    }

    public string DeviceId { get; }
    public int? MaxAssets => Current.IsUnlimited ? null : FreeAssetCap;
    public bool RevalidationRequired { get; private set; }

    public event EventHandler? Changed;

    public void Load()
    {
        var token = SecureStorage.Read(_licensePath);
        // An expired, foreign-device or unverifiable token leaves _localInfo null, but the token
        // file itself stays on disk.
        _localInfo = token is not null && VerifyAny(token) is { } info && IsUsable(info) ? info : null;
        // Stamps a good licence that has no readable timestamp, because ApplyState never treats a
        // null timestamp as overdue.
        if (_localInfo is not null && ReadLastValidated() is null)
            MarkValidated(); // fresh activation counts as validated

        ApplyState();
    }

    public bool Activate(string token)
    {
        var info = VerifyAny(token);
        if (info is null || !IsUsable(info))
        {
            _logger.LogWarning("License activation rejected");
            return false;
        }

        // If this write throws, Activate exits before _localInfo or the timestamp change.
        SecureStorage.Write(_licensePath, token);
        _localInfo = info;
        MarkValidated();
        ApplyState();
        _logger.LogInformation("License activated: {Edition} for {Email}", info.Edition, info.Email);
        return true;
    }

    public void Deactivate()
    {
        SecureStorage.Delete(_licensePath);
        SecureStorage.Delete(_validatedPath);
        _localInfo = null;
        ApplyState();
    }

    public async Task RevalidateAsync(ILicenseActivationClient client, CancellationToken cancellationToken = default)
    {
        var token = SecureStorage.Read(_licensePath);
        if (token is null) return; // Free — nothing to validate

        ValidationOutcome outcome;
        // Any exception, cancellation included, becomes Offline, so a failed call never downgrades
        // the licence.
        try { outcome = await client.ValidateAsync(token, cancellationToken); }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "Revalidation failed (treated as offline)");
            outcome = ValidationOutcome.Offline;
        }

        switch (outcome)
        {
            case ValidationOutcome.StillValid:
                // If the token no longer passes local checks, the earlier _localInfo stays; the
                // timestamp is refreshed in both cases.
                _localInfo = VerifyAny(token) is { } validInfo && IsUsable(validInfo) ? validInfo : _localInfo;
                MarkValidated();
                ApplyState();
                break;
            case ValidationOutcome.Revoked:
                _logger.LogInformation("License revoked by server — reverting to Free");
                Deactivate();
                break;
            default: // Offline — grace window applies
                ApplyState();
                break;
        }
    }

    private void ApplyState()
    {
        if (_localInfo is null)
        {
            RevalidationRequired = false;
            Set(LicenseInfo.Free);
            return;
        }

        var last = ReadLastValidated();
        // Example: validated at day 0 noon, guarded now at day 30 12:01 gives 30 days 1 minute,
        // which is overdue; exactly 30 days is not. Setting the clock back cannot shrink the gap,
        // since EffectiveNow never goes below the watermark.
        var overdue = last is not null && _clock.EffectiveNow() - last.Value > TimeSpan.FromDays(30);
        RevalidationRequired = overdue;

        // Overdue past grace → shed premium benefits until revalidated; the license itself remains.
        Set(overdue ? LicenseInfo.Free : _localInfo);
    }

    private void MarkValidated()
    {
        // Stamped from the guarded clock; a failed write leaves the old or missing timestamp in
        // place.
        try { SecureStorage.Write(_validatedPath, _clock.EffectiveNow().ToString("o", CultureInfo.InvariantCulture)); }
        catch { /* best effort */ }
    }

    private DateTimeOffset? ReadLastValidated()
    {
        var raw = SecureStorage.Read(_validatedPath);
        // Missing or unparsable content gives null, so ApplyState reports no overdue and Load
        // writes a fresh stamp.
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? value : null;
    }

    private bool IsUsable(LicenseInfo info)
    {
        // A null ExpiresAt never expires; otherwise expiry is judged by the guarded clock.
        if (info.ExpiresAt is { } exp && exp < _clock.EffectiveNow()) return false;
        // A null device id is accepted on any machine; Matches accepts the new or the legacy hash.
        return info.DeviceId is null || DeviceFingerprint.Matches(info.DeviceId); // device-bound: don't move the token
    }

    private void Set(LicenseInfo info)
    {
        Current = info;
        // Raised on every Set, even when the edition did not change.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
