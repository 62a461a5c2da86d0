/*
 * Immutable positional record of six update values, all required, with no defaults.
 */
namespace LandeNia.Core.Interfaces;

public sealed record UpdateManifest(
    string Version,
    string Url,
    string Sha256,
    string Signature,
    bool Mandatory,
    string ReleaseNotes);
