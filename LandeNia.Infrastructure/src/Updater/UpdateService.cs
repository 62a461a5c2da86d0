/*
 * Compares the version in a remote JSON manifest with the running version and downloads the file
 * the manifest points to. The file is kept only when its SHA-256 matches the manifest.
 * CheckForUpdateAsync hands back the manifest only when it is newer, and DownloadAndVerifyAsync
 * takes that manifest. Both methods log problems and report them through their return values
 * instead of throwing.
 */
using LandeNia.Core;
using LandeNia.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace LandeNia.Infrastructure.Updater;

/// <summary>
/// Checks the update manifest and downloads + verifies updates. Every download is
/// SHA-256-verified against the manifest; a mismatching file is deleted.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    /// <summary>
    /// Manifest property names bind regardless of casing, so "version" and "Version" both work.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly ILogger<UpdateService> _logger;
    private readonly string _endpoint;
    private readonly string _currentVersion;

    public UpdateService(HttpClient http, ILogger<UpdateService> logger, string? endpoint = null, string? currentVersion = null)
    {
        _http = http;
        _logger = logger;
        _endpoint = endpoint ?? "https://updates.example/products/app/latest";
        _currentVersion = currentVersion ?? AppInfo.Version;
    }

    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var body = await _http.GetStringAsync(_endpoint, cancellationToken);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(body, JsonOptions);
            // A JSON body of literally null deserializes to null and is reported as no update
            // rather than as an exception.
            if (manifest is null)
                return new UpdateCheckResult(false, _currentVersion, null, "Empty manifest");

            var newer = IsNewer(manifest.Version, _currentVersion);
            // The manifest is passed on only when it is newer; otherwise the result carries null.
            return new UpdateCheckResult(newer, _currentVersion, newer ? manifest : null);
        }
        catch (Exception ex)
        {
            // Any failure becomes a no-update result carrying the exception message. This includes
            // network errors, malformed JSON and cancellation.
            _logger.LogWarning(ex, "Update check failed");
            return new UpdateCheckResult(false, _currentVersion, null, ex.Message);
        }
    }

    public async Task<bool> DownloadAndVerifyAsync(UpdateManifest manifest, string destinationPath, CancellationToken cancellationToken = default)
    {
        try
        {
            // A bare file name gives an empty directory name, which makes CreateDirectory throw;
            // that lands in the catch and returns false.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

            await using (var response = await _http.GetStreamAsync(manifest.Url, cancellationToken))
            await using (var file = File.Create(destinationPath))
            {
                // Both streams close when this block ends, so the file is fully written before it
                // is reopened for hashing.
                await response.CopyToAsync(file, cancellationToken);
            }

            var actual = await ComputeSha256Async(destinationPath, cancellationToken);
            // The computed hash is lowercase hex and the comparison ignores case, so a manifest
            // with uppercase hex still matches.
            if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Update SHA-256 mismatch (expected {Expected}, got {Actual})", manifest.Sha256, actual);
                TryDelete(destinationPath);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update download failed");
            // A partial or failed download is removed, so no unverified file is left at the
            // destination.
            TryDelete(destinationPath);
            return false;
        }
    }

    public static bool IsNewer(string candidate, string current)
    {
        // Both strings must parse, and an unparsable one yields false. Version compares each part
        // as a number: "1.10.0" is newer than "1.2.0" because 10 > 2.
        return TryParse(candidate, out var c) && TryParse(current, out var o) && c > o;
    }

    private static bool TryParse(string s, out Version version)
    {
        // Strip any pre-release/build suffix (e.g. "1.0.0-beta.1") for comparison.
        var core = s.Split('-', '+')[0];
        return Version.TryParse(core, out version!);
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(fs, ct);
        // The 32-byte digest becomes 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash);
    }

    private static void TryDelete(string path)
    {
        // Deletion errors are swallowed because every caller is already reporting a failure.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
