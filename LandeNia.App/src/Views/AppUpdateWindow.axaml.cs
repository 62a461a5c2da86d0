/*
 * Ties the dialog to its view model: the model's CloseRequested closes the window, and any close
 * cancels the model's download.
 */
using Avalonia.Controls;

namespace LandeNia.App.Views;

public partial class AppUpdateWindow : Window
{
    public AppUpdateWindow()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            if (DataContext is ViewModels.AppUpdateViewModel vm)
                vm.CloseRequested += () => Close();
        };

        // Runs on every close path, including the title bar button.
        Closing += (_, _) =>
        {
            if (DataContext is ViewModels.AppUpdateViewModel vm)
                vm.CancelDownload();
        };
    }
}
