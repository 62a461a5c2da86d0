namespace LandeNia.Core.Interfaces;

/// <summary>
/// Free / Trial / Full licensing. Trial is a fixed period from the first launch;
/// activation is local and must work fully offline.
/// </summary>
public interface ILicenseService
{
    LicenseInfo Current { get; }

    /// <summary>The free edition's cap on indexed assets, or null when the current edition is unlimited.</summary>
    int? MaxAssets { get; }

    event EventHandler? Changed;

    /// <summary>Loads persisted state and starts the trial clock on first run.</summary>
    void Load();

    /// <summary>Verifies a signed activation token. Returns false for a bad signature.</summary>
    bool Activate(string token);

    void Deactivate();

    /// <summary>True when the licence has gone unvalidated past the offline grace period.</summary>
    bool RevalidationRequired { get; }

    /// <summary>Asks the licence server whether the stored token is still valid; offline keeps the grace window.</summary>
    Task RevalidateAsync(ILicenseActivationClient client, CancellationToken cancellationToken = default);

    /// <summary>
    /// A stable, hashed device identifier embedded in every activation token, so a
    /// token copied from one machine is rejected on another.
    /// </summary>
    string DeviceId { get; }
}

/// <summary>The license edition in effect.</summary>
public enum LicenseEdition
{
    Free = 0,
    Trial = 1,
    Full = 2,
    Nfr = 3,
}
