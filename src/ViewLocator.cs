/*
 * Finds the view for a view model by name: ZenroFen.ViewModels.XViewModel gives
 * ZenroFen.Views.XView, or a text block naming the missing view.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ZenroFen.ViewModels;

namespace ZenroFen;

public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type is null ? new TextBlock { Text = "Not Found: " + name } : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
