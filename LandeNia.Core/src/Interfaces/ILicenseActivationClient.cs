namespace LandeNia.Core.Interfaces;

/// <summary>
/// HTTP seam over the license server's activation endpoints.
/// Kept as its own interface — separate from <see cref="ILicenseService"/> — so an
/// implementation swap (or an offline/local stub) never touches license state logic.
/// </summary>
public interface ILicenseActivationClient
{
    /// <summary>Activates <paramref name="licenseKey"/> for a device and returns the issued token.</summary>
    Task<ActivationResult> ActivateAsync(string email, string licenseKey, string deviceFingerprint, CancellationToken cancellationToken = default);

    /// <summary>Whether <paramref name="token"/> is still a valid, active activation, or the server could not be reached.</summary>
    Task<ValidationOutcome> ValidateAsync(string token, CancellationToken cancellationToken = default);

    /// <summary>Frees this device's activation slot on the server.</summary>
    Task DeactivateAsync(string token, CancellationToken cancellationToken = default);
}

/// <summary>The server's answer on revalidation; <see cref="Offline"/> when it could not be reached.</summary>
public enum ValidationOutcome
{
    StillValid,
    Revoked,
    Offline,
}
