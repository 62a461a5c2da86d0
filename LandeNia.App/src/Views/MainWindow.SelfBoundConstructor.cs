/*
 * Loads the window's XAML layout, then binds it to a new MainWindowViewModel instance.
 */
using Avalonia.Controls;
using LandeNia.App.ViewModels;

namespace LandeNia.App.Views;

/// <summary>Main application window.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        this.DataContext = new MainWindowViewModel();
    }
}
