/*
 * First-run setup that attaches user-picked folders to the default library as watched folders,
 * then marks onboarding done. InitializeAsync must be awaited before any folder is added, because
 * _libraryId stays zero until it resolves the default library and AddFolderAsync passes that id
 * straight to the repository. Start and Skip both persist the completed flag before raising
 * Finished.
 */
using System.Collections.ObjectModel;
using LandeNia.App.Services;
using CommunityToolkit.Mvvm.Input;
using LandeNia.Core.Interfaces;

namespace LandeNia.App.ViewModels;

/// <summary>
/// First-run onboarding: picks watched folders, then signals
/// completion so the shell can move on to the workspace.
/// </summary>
public sealed partial class OnboardingViewModel : ViewModelBase
{
    private readonly ISettingsService _settings;
    private readonly ILibraryRepository _libraries;
    private readonly IWatchedFolderRepository _folders;
    private readonly IFolderPickerService _folderPicker;

    private long _libraryId;

    public ObservableCollection<string> AddedFolders { get; } = new();

    public OnboardingViewModel(
        ISettingsService settings,
        ILibraryRepository libraries,
        IWatchedFolderRepository folders,
        IFolderPickerService folderPicker)
    {
        _settings = settings;
        _libraries = libraries;
        _folders = folders;
        _folderPicker = folderPicker;
    }

    /// <summary>Raised when the user starts using LandeNia (or skips).</summary>
    public event EventHandler? Finished;

    /// <summary>Resolves the destination library up front so picked folders attach to it.</summary>
    public async Task InitializeAsync()
    {
        var library = await _libraries.GetOrCreateDefaultAsync();
        _libraryId = library.Id;
    }

    [RelayCommand]
    private async Task AddFolderAsync()
    {
        var path = await _folderPicker.PickFolderAsync();

        // A cancelled picker (null or blank path) does nothing, and so does a path already listed
        // this session; the list check is an exact string match.
        if (string.IsNullOrWhiteSpace(path) || AddedFolders.Contains(path))
            return;

        // A folder the repository already watches is not added again, but it is still listed so
        // the user sees it as chosen.
        if (await _folders.GetByPathAsync(path) is null)
            await _folders.AddAsync(_libraryId, path, true);

        AddedFolders.Add(path);
    }

    [RelayCommand]
    private void Start()
    {
        // The flag is set before Finished fires, so handlers that read the setting already see
        // onboarding as completed.
        _settings.OnboardingCompleted = true;
        Finished?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Skip the tutorial without having to add a folder first.</summary>
    [RelayCommand]
    private void Skip()
    {
        _settings.OnboardingCompleted = true;
        Finished?.Invoke(this, EventArgs.Empty);
    }
}
