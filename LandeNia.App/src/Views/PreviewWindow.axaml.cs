/*
 * Displays one image with a caption as the window title; each input handler here closes the
 * window, with key presses closing it only for Enter or Escape.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace LandeNia.App.Views;

public partial class PreviewWindow : Window
{
    public PreviewWindow()
    {
      InitializeComponent();
    }

    public void SetImage(IImage image, string caption)
    {
      // The caption is used as the window title.
      PreviewImage.Source = image;
      Title = caption;
    }

    private void OnBackdropPressed(object? sender, PointerPressedEventArgs e) => Close();
    private void OnImagePressed(object? sender, PointerPressedEventArgs e) => Close(); // a click on the image closes it too
    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
      // Any other key is ignored and leaves the window open.
      if (e.Key == Key.Enter || e.Key == Key.Escape)
        Close();
    }
}
