using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Ein Eintrag der Bereitschaftsprüfung: Titel, Detail, Zustand und optional
/// eine Aktion.
/// </summary>
public sealed record ReadinessItem(
    string Title,
    string Detail,
    CheckState State,
    string? ActionText = null,
    IRelayCommand? Go = null)
{
    public bool IsOk => State == CheckState.Ok;
    public bool IsAttention => State == CheckState.Attention;
    public bool IsUnknown => State == CheckState.Unknown;
    /// <summary>
    /// The action button needs both a command and a label; an item with only one of them shows no
    /// action.
    /// </summary>
    public bool HasAction => Go is not null && ActionText is not null;
}

/// <summary>
/// Ein Schritt des Aufbaus; <paramref name="content"/> ist der Bildschirm,
/// der in den Aufbau eingebettet wird.
/// </summary>
public sealed partial class SetupStep(string title, ViewModelBase? content = null)
    : ObservableObject
{
    public string Title { get; } = title;

    /// <summary>
    /// Der Bildschirm des Schritts; <c>null</c> heißt, dass er keinen eigenen
    /// Bildschirm hat.
    /// </summary>
    public ViewModelBase? Content { get; } = content;

    /// <summary>
    /// Set by the owning setup after construction: Number counts from 1, and IsLast is true only on
    /// the final step.
    /// </summary>
    public int Number { get; internal set; }
    public bool IsLast { get; internal set; }

    [ObservableProperty] private bool _isCurrent;
    [ObservableProperty] private bool _isDone;
}
