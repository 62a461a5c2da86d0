/*
 * Code-behind for the confirm dialog: the constructor fills the headline and detail, and each
 * button closes the window with true or false as its result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace LandeNia.App.Views;

// Custom confirm dialog for destructive prompts. Open it with an owner: `await new ConfirmWindow(…).ShowDialog<bool>(this)`.
public partial class ConfirmWindow : Window
{
    public ConfirmWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the named controls exist before their text is
    /// set.
    /// </summary>
    public ConfirmWindow(string headline, string detail) : this()
    {
        HeadlineText.Text = headline;
        DetailText.Text = detail;
        // Hides the detail when it is null, empty or whitespace.
        DetailText.IsVisible = !string.IsNullOrWhiteSpace(detail);
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e) => Close(true);

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);
}
