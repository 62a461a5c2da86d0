namespace LandeNia.Core.Interfaces;

/// <summary>
/// Persists user preferences. No setting may ever change where files are stored.
/// </summary>
public interface ISettingsService
{
    string? Get(string key);

    void Set(string key, string value);

    /// <summary>Active UI language code (e.g. "de-DE" or "en-US").</summary>
    string Language { get; set; }

    /// <summary>Theme name, reserved for the UI layer.</summary>
    string Theme { get; set; }

    /// <summary>Default thumbnail size in pixels for the grid.</summary>
    int ThumbnailSize { get; set; }

    /// <summary>Main grid view mode (card size or list modes).</summary>
    string ViewMode { get; set; }

    /// <summary>Sort key for the main grid.</summary>
    string SortField { get; set; }

    /// <summary>True when the grid sorts descending.</summary>
    bool SortDescending { get; set; }

    /// <summary>True once the first-run onboarding dialog has been dismissed.</summary>
    bool OnboardingCompleted { get; set; }

    /// <summary>True once the small one-time tips hint above the asset grid has been
    /// dismissed (lightweight companion to <see cref="OnboardingCompleted"/>).</summary>
    bool TipsSeen { get; set; }
}

public static class SettingKeys
{
    public const string Language = "language";
    public const string Theme = "theme";
    public const string ThumbnailSize = "thumbnail_size";
    public const string OnboardingCompleted = "onboarding_completed";
    public const string TipsSeen = "tips_seen";
    public const string ViewMode = "view_mode";
    public const string SortField = "sort_field";
    public const string SortDescending = "sort_descending";
}
