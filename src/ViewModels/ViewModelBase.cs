/*
 * Common base that gives view models the toolkit's property-change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenroFen.ViewModels;

public abstract class ViewModelBase : ObservableObject;
