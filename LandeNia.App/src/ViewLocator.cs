/*
 * Finds the view for a view model by name: "…ViewModels.XViewModel" shows "…Views.XView" when that
 * type exists, otherwise a text naming the missing view.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using LandeNia.App.ViewModels;

namespace LandeNia.App;

public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null) return null;
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type is not null
            ? (Control)Activator.CreateInstance(type)!
            : new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
