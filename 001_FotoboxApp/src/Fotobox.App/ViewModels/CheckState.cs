namespace Fotobox.App.ViewModels;

/// <summary>Der Zustand eines Punkts der Bereitschaftsprüfung.</summary>
public enum CheckState
{
    Ok,
    Attention,
    Unknown,
}
