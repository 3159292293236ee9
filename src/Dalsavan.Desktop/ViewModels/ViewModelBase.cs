/*
 * Gives view models a shared base with property-change notification from ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dalsavan.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject;
