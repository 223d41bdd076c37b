using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Fotobox.App.ViewModels;

namespace Fotobox.App;

/// <summary>
/// Ordnet jedem <see cref="ViewModelBase"/> die zugehörige View als Avalonia-
/// <see cref="IDataTemplate"/> zu, indem im Typnamen „ViewModel" durch „View" ersetzt
/// wird.
/// </summary>
[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        // Every "ViewModel" is replaced, including the namespace:
        // "Fotobox.App.ViewModels.MainViewModel" becomes "Fotobox.App.Views.MainView".
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // Without an assembly-qualified name, only this assembly and the core library are
        // searched.
        var type = Type.GetType(name);

        if (type != null)
            return (Control)Activator.CreateInstance(type)!;

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
