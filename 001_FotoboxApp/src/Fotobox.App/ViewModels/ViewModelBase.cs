using CommunityToolkit.Mvvm.ComponentModel;

namespace Fotobox.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    public virtual void OnEscape() { }
    public virtual void OnShown() { }
    public virtual void OnClosed() { }
}
