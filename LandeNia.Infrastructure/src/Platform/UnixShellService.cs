/*
 * Carries out shell actions on macOS and Linux by starting external processes. Files, folders and
 * URLs open with open or xdg-open. Reveal uses open -R or opens the parent folder, and launch-with
 * uses open -a or a direct spawn. Every public method returns a completed task and logs failures
 * instead of throwing. No process is awaited; its handle is released as soon as it starts.
 */
using LandeNia.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace LandeNia.Infrastructure.Platform;

/// <summary>
/// Platform shell actions for macOS (<c>open</c>) and Linux (<c>xdg-open</c>). Windows
/// has its own service; this is selected for every non-Windows OS. Reveal uses
/// <c>open -R</c> on macOS (real "Show in Finder") and falls back to opening the
/// parent folder on Linux.
///
/// All process invocation passes arguments via <see cref="ProcessStartInfo.ArgumentList"/>
/// (never a single concatenated string) so paths with spaces/quotes can't break or inject.
/// </summary>
public sealed class UnixShellService : IPlatformShellService
{
    private readonly ILogger<UnixShellService> _logger;

    public UnixShellService(ILogger<UnixShellService> logger) => _logger = logger;

    /// <summary>
    /// This is checked on each call, so one build chooses macOS or Linux behaviour at run time.
    /// </summary>
    private static bool IsMac => OperatingSystem.IsMacOS();

    public Task OpenFileAsync(string filePath)
    {
        if (!File.Exists(filePath))
        {
            _logger.LogWarning("OpenFile: not found {Path}", filePath);
            // A missing file is logged and ignored. OpenFolderAsync, by contrast, skips a missing
            // folder without logging.
            return Task.CompletedTask;
        }
        Open(filePath);
        return Task.CompletedTask;
    }

    public Task OpenFolderAsync(string folderPath)
    {
        if (Directory.Exists(folderPath)) Open(folderPath);
        return Task.CompletedTask;
    }

    public Task OpenUrlAsync(string url)
    {
        // The URL is handed to the opener as is, and the opener picks a handler from its scheme.
        Open(url);
        return Task.CompletedTask;
    }

    public Task RevealInFileManagerAsync(string filePath)
    {
        try
        {
            // This branch applies only on macOS with an existing path. For example, /a/b.png is
            // shown selected, while on Linux the same call opens /a.
            if (IsMac && (File.Exists(filePath) || Directory.Exists(filePath)))
            {
                // `open -R` selects the item in Finder, matching the Windows "/select," behavior.
                Run("open", "-R", filePath);
                return Task.CompletedTask;
            }

            // Linux (and folders): open the containing folder.
            var folder = File.Exists(filePath) ? Path.GetDirectoryName(filePath) : filePath;
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) Open(folder);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reveal failed for {Path}", filePath);
        }
        return Task.CompletedTask;
    }

    public Task LaunchWithAsync(string exePath, string filePath)
    {
        try
        {
            // A macOS bundle ending in .app is started through open -a with the file; anything
            // else is treated as a plain executable.
            if (IsMac && exePath.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            {
                Run("open", "-a", exePath, filePath);
            }
            else
            {
                // A plain executable is spawned directly with the file as its argument.
                var psi = new ProcessStartInfo(exePath) { UseShellExecute = false };
                psi.ArgumentList.Add(filePath);
                Start(psi);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LaunchWith failed for {Exe} {Path}", exePath, filePath);
        }
        return Task.CompletedTask;
    }

    private void Open(string target)
    {
        try { Run(IsMac ? "open" : "xdg-open", target); }
        catch (Exception ex) { _logger.LogWarning(ex, "Open failed for {Target}", target); }
    }

    /// <summary>
    /// Each argument becomes its own ArgumentList entry, so no shell quoting is involved.
    /// </summary>
    private static void Run(string fileName, params string[] args)
    {
        var psi = new ProcessStartInfo(fileName) { UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        Start(psi);
    }

    /// <summary>
    /// The process is not waited on. Dispose only releases this handle, and the child process keeps
    /// running.
    /// </summary>
    private static void Start(ProcessStartInfo psi) => Process.Start(psi)?.Dispose();
}
