namespace LandeNia.Core.Interfaces;

/// <summary>
/// Platform-specific shell integration, so UI code is not written directly against one OS.
/// </summary>
public interface IPlatformShellService
{
    /// <summary>Opens the file with its registered default application.</summary>
    Task OpenFileAsync(string filePath);

    /// <summary>Shows the file in the platform file manager, selected where supported.</summary>
    Task RevealInFileManagerAsync(string filePath);

    /// <summary>Opens the file with a user-chosen application.</summary>
    Task LaunchWithAsync(string exePath, string filePath);

    /// <summary>Opens a folder in the platform file manager.</summary>
    Task OpenFolderAsync(string folderPath);

    /// <summary>Opens a URL in the default browser.</summary>
    Task OpenUrlAsync(string url);
}
