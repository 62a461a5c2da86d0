using Avalonia.Controls;
using Avalonia.Input;

namespace LandeNia.App.Views;

public partial class PreviewWindow : Window
{
    public PreviewWindow()
    {
      InitializeComponent();
    }

    public void Show(Avalonia.Media.IImage image, string caption)
    {
      Big.Source = image;
      Title = caption;
    }

    private void OnBackdropPressed(object? sender, PointerPressedEventArgs e) => Close();
    private void OnImagePressed(object? sender, PointerPressedEventArgs e) => Close(); // клик по картинке тоже закрывает
    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
      if (e.Key == Key.Enter || e.Key == Key.Escape)
        Close();
    }
}
