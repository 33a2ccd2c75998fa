/*
 * Common base for view models, giving them ObservableObject property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JaldeVio.IntakeSender.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
