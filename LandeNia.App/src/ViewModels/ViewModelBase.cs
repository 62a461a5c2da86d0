/*
 * Common base that gives view models ObservableObject's property-change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LandeNia.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
