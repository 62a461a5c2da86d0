/*
 * Once the window is shown, initializes its view model, then closes the window when the model
 * raises Finished.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using LandeNia.App.Localization;
using LandeNia.App.ViewModels;

namespace LandeNia.App.Views;

public partial class OnboardingWindow : Window
{
    public OnboardingWindow()
    {
        InitializeComponent();
        Opened += async (_, _) =>
        {
            if (DataContext is OnboardingViewModel vm)
            {
                await vm.InitializeAsync();
                // Subscribed only after InitializeAsync completes, so a Finished raised during
                // initialization would not close the window.
                vm.Finished += (_, _) => Close();
            }
        };
    }
}
