using System.Diagnostics;
using LandeNia.Core.Interfaces;
using Microsoft.Extensions.Logging;

// WHAT: the "open natively" hand-off (ADR-0010). A custom file type's Preview
// button and Edit button both funnel here — the OS, not the app, renders the
// document. ShellExecute resolves Windows' own Open-with registration.
namespace LandeNia.Infrastructure.Platform;

public sealed class WindowsShellService : IPlatformShellService
{
    private readonly ILogger<WindowsShellService> _logger;
    public WindowsShellService(ILogger<WindowsShellService> logger) => _logger = logger;

    /// <summary>
    /// Fire-and-forget hand-off: the task is always already completed, and a missing file or a
    /// failed launch only logs, so callers never see an exception.
    /// </summary>
    public Task OpenFileAsync(string filePath)
    {
        if (!File.Exists(filePath))
        {
            _logger.LogWarning("OpenFile: not found {Path}", filePath);
            return Task.CompletedTask;
        }
        // UseShellExecute makes Windows pick the registered handler for the file type; without it
        // Process.Start would try to run the document as an executable.
        try { Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { _logger.LogWarning(ex, "OpenFile failed for {Path}", filePath); }
        return Task.CompletedTask;
    }

    public Task RevealInFileManagerAsync(string filePath)
    {
        // /select, with the path in one argument — the quoting Explorer needs.
        try
        {
            // A file is shown selected in its folder; a directory is opened itself; any other path
            // does nothing and logs nothing.
            if (File.Exists(filePath))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{filePath}\"") { UseShellExecute = true })?.Dispose();
            else if (Directory.Exists(filePath))
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{filePath}\"") { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Reveal failed for {Path}", filePath); }
        return Task.CompletedTask;
    }

    public Task LaunchWithAsync(string exePath, string filePath)
    {
        if (!File.Exists(exePath))
        {
            _logger.LogWarning("LaunchWith: application not found {Exe}", exePath);
            return Task.CompletedTask;
        }
        try
        {
            // The argument-list overload quotes the file path for the target app, so spaces in it
            // survive; shell execution is off because exePath is the program to run.
            Process.Start(new ProcessStartInfo(exePath, new[] { filePath }) { UseShellExecute = false })?.Dispose();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "LaunchWith failed for {Exe} {Path}", exePath, filePath); }
        return Task.CompletedTask;
    }

    // Guarded like the rest of this service: a missing handler or a bad URL
    // must log and return, not crash the app.
    public Task OpenUrlAsync(string url)
    {
        // Shell execution lets the OS route the URL to its registered handler, such as the default
        // browser.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { _logger.LogWarning(ex, "OpenUrl failed for {Url}", url); }
        return Task.CompletedTask;
    }

    // ADR-0012: the "Open containing folder" link on a search result. Directories
    // open directly; a missing path logs and returns rather than raising.
    public Task OpenFolderAsync(string folderPath)
    {
        try
        {
            // A path that is not an existing directory is silently skipped, without a log entry.
            if (Directory.Exists(folderPath))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folderPath}\"") { UseShellExecute = true })?.Dispose();
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "OpenFolder failed for {Path}", folderPath); }
        return Task.CompletedTask;
    }
}
