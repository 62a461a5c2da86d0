using LandeNia.Core.Models;

namespace LandeNia.Core.Interfaces;

/// <summary>
/// Checks for and downloads LandeNia updates against the configured endpoint.
/// A failed verification never leads to launching anything.
/// </summary>
public interface IUpdateService
{
    /// <summary>Fetches the latest release manifest and compares its version — a failed
    /// check is reported via <see cref="UpdateCheckResult.Error"/>, never
    /// thrown, so a periodic/unattended check cannot crash the app over a transient
    /// network problem.</summary>
    Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default);

    /// <summary>Downloads the advertised payload and verifies it — a mismatch fails
    /// instead of running it. Never launches the installer/archive itself; the caller
    /// owns that.</summary>
    Task<bool> DownloadAndVerifyAsync(UpdateManifest manifest, string destinationPath, CancellationToken cancellationToken = default);
}
