/*
 * Shared view model base that adds ObservableObject's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MX36App.ViewModels;

public abstract class ViewModelBase : ObservableObject { }
