using CommunityToolkit.Mvvm.ComponentModel;

namespace Fotobox.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    public virtual void OnEscape() { }
    public virtual void OnShown() { }
    public virtual void OnClosed() { }

    /// <summary>Gibt gehaltene Ressourcen frei, sobald die Seite endgültig geschlossen ist.</summary>
    protected virtual void OnDispose() { }

    /// <summary>Schließt die Seite und gibt danach ihre Ressourcen frei.</summary>
    public void CloseAndDispose()
    {
        // OnClosed runs first, so closing logic can still use resources that OnDispose frees.
        OnClosed();
        OnDispose();
    }
}
