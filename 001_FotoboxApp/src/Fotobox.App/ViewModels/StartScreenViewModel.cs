/*
 * Wraps one start-screen element for the editor. Position and size are derived from the element's
 * relative coordinates and the owner's board size and padding, and a set of flags decides which
 * settings the panel offers for the element's kind. Every settings write goes through Set, which
 * changes the model only while the item is selected, raises the matching property change and then
 * reports the edit to the owner. StartPresetTile turns a ready-made preset into the brushes its
 * preview tile draws with.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.Core.StartScreen;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Ein Element der Startseite im Editor. Haelt das Element aus dem Projekt und
/// meldet jede Aenderung an den Editor weiter.
/// </summary>
public sealed partial class StartEditorItem : ObservableObject
{
    /// <summary>
    /// The owner supplies board size, padding, font choices, option names and the page state flags,
    /// and receives every change via Changed.
    /// </summary>
    private readonly StartScreenEditorViewModel _owner;

    public StartEditorItem(StartScreenEditorViewModel owner, StartElement model)
    {
        _owner = owner;
        Model = model;
    }

    public StartElement Model { get; }

    /// <summary>
    /// Every setter checks this flag through Set, so edits to an item that is not selected are
    /// silently ignored.
    /// </summary>
    [ObservableProperty] public partial bool IsSelected { get; set; }
    [ObservableProperty] public partial int HitOrder { get; set; }

    // --- Lage und Groesse, bezogen auf die aktuelle Leinwand ----------------------

    public double Left => _owner.Padding + Model.X * _owner.BoardWidth;
    /// <summary>
    /// Model coordinates are fractions of the board. With Padding 20, X 0.25 and BoardWidth 800,
    /// Left is 20 + 200 = 220.
    /// </summary>
    public double Top => _owner.Padding + Model.Y * _owner.BoardHeight;
    /// <summary>
    /// Sizes are fractions of the board without padding, so Width 0.5 on an 800 wide board gives
    /// 400. None of these four notify on their own; RefreshRect does that.
    /// </summary>
    public double PixelWidth => Model.Width * _owner.BoardWidth;
    public double PixelHeight => Model.Height * _owner.BoardHeight;

    /// <summary>
    /// Kinds are matched as fixed strings. Any unknown kind falls through to the photo task title,
    /// and "auswahl" asks the owner for the name behind Model.Option.
    /// </summary>
    public string Title => Model.Kind switch
    {
        "text" => Model.Source switch
        {
            "namen" => "Namen",
            "anlass" => "Kleine Zeile",
            "datum" => "Datum",
            "titel" => "Überschrift",
            "untertitel" => "Zeile darunter",
            "studio" => "Studioname",
            _ => "Text",
        },
        "bild" => Model.ImageSource switch
        {
            "feier" => "Logo der Feier",
            "firma" => "Firmenlogo",
            _ => "Bild",
        },
        "flaeche" => "Fläche",
        "start" => "Start-Knopf",
        "karten" => "Auswahl-Karten",
        "auswahl" => "Knopf: " + _owner.OptionName(Model.Option),
        "galerie" => "Galerie-Knopf",
        _ => "Fotoaufgabe",
    };

    // --- Was das ausgewaehlte Element kann -----------------------------------------

    public bool IsText => Model.Kind == "text";
    public bool IsFreeText => IsText && Model.Source == "frei";
    public bool IsImage => Model.Kind == "bild";
    public bool IsFileImage => IsImage && Model.ImageSource == "datei";

    /// <summary>Die Knoepfe auf der Seite folgen alle denselben Regeln.</summary>
    public bool IsButton => Model.IsButton;

    /// <summary>Beschriftung gibt es bei jedem freien Text und bei jedem Knopf.</summary>
    public bool HasCaption => IsFreeText || IsButton;

    /// <summary>Sagt, was auf einem Knopf steht, wenn das Feld leer bleibt.</summary>
    public string CaptionLabel =>
        IsFreeText ? "Text" :
        Model.Kind == "auswahl" ? "Beschriftung (leer = Name der Vorlage)" : "Beschriftung (leer = nur Symbol)";

    public bool HasFont => IsText || IsButton || Model.Kind is "karten" or "aufgabe";
    /// <summary>
    /// A button that carries its own image file gets no font size, fill, shape or text colour,
    /// because the image replaces them.
    /// </summary>
    public bool HasFontSize => IsText || (IsButton && Model.File is null);
    /// <summary>
    /// Fill applies to buttons without an image file and to the surface, cards and task kinds, each
    /// labelled by FillLabel.
    /// </summary>
    public bool HasFill => (IsButton && Model.File is null) || Model.Kind is "flaeche" or "karten" or "aufgabe";

    /// <summary>Bezeichnung des Farbfelds, je nach Art des Elements.</summary>
    public string FillLabel => Model.Kind switch
    {
        "karten" => "Farbe der Karten",
        "aufgabe" => "Papierfarbe",
        "flaeche" => "Farbe",
        _ => "Knopffarbe",
    };

    public bool HasShape => (IsButton && Model.File is null) || Model.Kind == "flaeche";

    /// <summary>Bei den Knoepfen ist das die Farbe ihrer Beschriftung.</summary>
    public bool HasTextColor => IsText || (IsButton && Model.File is null) || Model.Kind == "karten";

    /// <summary>Ein eigenes Bild auf dem Knopf ersetzt die Farbe und die Umrandung.</summary>
    public bool HasButtonImage => IsButton && Model.File is not null;

    /// <summary>Nur bei Knoepfen ohne eigenes Bild.</summary>
    public bool HasIcon => IsButton && Model.File is null;
    public string IconLabel => Model.Kind == "auswahl" ? "Vorschaubild zeigen" : "Symbol zeigen";

    /// <summary>Hinweis zum ausgewaehlten Element.</summary>
    public string Info => Model.Kind switch
    {
        "start" when _owner.HasChoice && _owner.HasCards
            => "Erscheint bei nur einer Vorlage. Entfernst du die Auswahl-Karten, steht er immer da und öffnet die Auswahl.",
        "start" when _owner.HasChoice => "Öffnet die Auswahl mit allen Vorlagen.",
        "karten" => "Zeigt alles, was du freigegeben hast. Bei nur einer Vorlage erscheint stattdessen der Start-Knopf.",
        "auswahl" => "Startet direkt mit dieser Vorlage.",
        "galerie" when !_owner.GalleryOn => "Erscheint, wenn die Galerie eingeschaltet ist (Drucker › Galerie).",
        "aufgabe" when !_owner.TasksOn => "Erscheint, wenn die Fotoaufgaben eingeschaltet sind.",
        "text" when !IsFreeText => "Kommt aus den Angaben der Feier und passt sich jeder Feier an.",
        "bild" when Model.ImageSource == "feier" => "Das Logo aus Layouts › Gestaltung dieser Feier.",
        "bild" when Model.ImageSource == "firma" => "Dein Logo aus Benutzerseite › Firmenlogo.",
        _ => "",
    };

    // --- Einstellungen, die direkt am Element haengen ------------------------------

    public string Text
    {
        get => Model.Text;
        // A null from the binding is stored as an empty string, so this setter never writes null
        // into the model.
        set => Set(Model.Text, value ?? "", v => Model.Text = v);
    }

    public double FontSize
    {
        get => Model.FontSize;
        // The value is rounded before the comparison in Set. 17.6 becomes 18, and 18.4 on a
        // current 18 counts as no change. Math.Round rounds halves to even, so 16.5 gives 16.
        set => Set(Model.FontSize, System.Math.Round(value), v => Model.FontSize = v);
    }

    public bool Bold
    {
        get => Model.Bold;
        set => Set(Model.Bold, value, v => Model.Bold = v);
    }

    public bool Italic
    {
        get => Model.Italic;
        set => Set(Model.Italic, value, v => Model.Italic = v);
    }

    public bool Uppercase
    {
        get => Model.Uppercase;
        set => Set(Model.Uppercase, value, v => Model.Uppercase = v);
    }

    public string Color
    {
        get => Model.Color;
        set => Set(Model.Color, value, v => Model.Color = v);
    }

    public string Fill
    {
        get => Model.Fill;
        set => Set(Model.Fill, value, v => Model.Fill = v);
    }

    public string BorderColor
    {
        get => Model.BorderColor;
        set => Set(Model.BorderColor, value, v => Model.BorderColor = v);
    }

    public double BorderWidth
    {
        get => Model.BorderWidth;
        // Rounded to whole units, like the font size.
        set => Set(Model.BorderWidth, System.Math.Round(value), v => Model.BorderWidth = v);
    }

    public double Opacity
    {
        get => Model.Opacity;
        // The value is rounded to an integer and kept at 20 or more when Model.Starts is set,
        // otherwise at 0 or more. For example, 5.3 becomes 20 for a starting element and 5
        // otherwise. No upper bound is applied here.
        set => Set(Model.Opacity, System.Math.Max(Model.Starts ? 20 : 0, (int)System.Math.Round(value)), v => Model.Opacity = v);
    }

    public double Rotation
    {
        get => Model.Rotation;
        // Rotation is stored in whole steps, so sub-unit drags that round to the current value
        // trigger nothing.
        set => Set(Model.Rotation, System.Math.Round(value), v => Model.Rotation = v);
    }

    public bool Shadow
    {
        get => Model.Shadow;
        set => Set(Model.Shadow, value, v => Model.Shadow = v);
    }

    public bool ShowIcon
    {
        get => Model.ShowIcon;
        set => Set(Model.ShowIcon, value, v => Model.ShowIcon = v);
    }

    public IReadOnlyList<Choice<string>> Fonts => _owner.FontChoices;

    public Choice<string> SelectedFont
    {
        // A font missing from the list shows as the first choice without changing the model. The
        // list must hold at least one entry.
        get => Fonts.FirstOrDefault(f => f.Value == Model.Font) ?? Fonts[0];
        // A null selection, which a list control can send while it rebuilds, is ignored.
        set { if (value is not null) Set(Model.Font, value.Value, v => Model.Font = v); }
    }

    public IReadOnlyList<Choice<string>> Shapes => StartScreenEditorViewModel.ShapeChoices;

    public Choice<string> SelectedShape
    {
        // Model.Shape must match one of the ShapeChoices values, because First has no fallback
        // here.
        get => Shapes.First(s => s.Value == Model.Shape);
        set { if (value is not null) Set(Model.Shape, value.Value, v => Model.Shape = v); }
    }

    public IReadOnlyList<Choice<string>> Aligns => StartScreenEditorViewModel.AlignChoices;

    public Choice<string> SelectedAlign
    {
        // The same rule holds for Model.Align and AlignChoices.
        get => Aligns.First(a => a.Value == Model.Align);
        set { if (value is not null) Set(Model.Align, value.Value, v => Model.Align = v); }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, which is then used for the change
    /// notification.
    /// </summary>
    private void Set<T>(T old, T value, System.Action<T> apply,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Unchanged values return early, so they raise no notification and cause no owner update.
        if (!IsSelected || EqualityComparer<T>.Default.Equals(old, value)) return;
        // The model is written before either notification, so both the view and the owner read the
        // new value.
        apply(value);
        OnPropertyChanged(name);
        // The true argument goes to the owner together with the item that changed.
        _owner.Changed(this, true);
    }

    /// <summary>Alle Eigenschaften neu melden.</summary>
    internal void RefreshAll() => OnPropertyChanged(string.Empty);

    /// <summary>Lage und Groesse neu melden.</summary>
    internal void RefreshRect()
    {
        // Call this after the board size or padding changes, since these derived values do not
        // raise changes themselves.
        OnPropertyChanged(nameof(Left));
        OnPropertyChanged(nameof(Top));
        OnPropertyChanged(nameof(PixelWidth));
        OnPropertyChanged(nameof(PixelHeight));
    }
}

/// <summary>Eine der fertigen Stimmungen, als kleine Felder gezeigt.</summary>
public sealed class StartPresetTile
{
    public StartPresetTile(StartScreenPreset preset)
    {
        Preset = preset;
        // A temporary design carrying only the preset's two colours and gradient flag lets the
        // tile reuse the canvas's background brush logic.
        Background = Views.StartScreenCanvas.BackgroundBrush(new StartScreenDesign
        {
            Color1 = preset.Color1, Color2 = preset.Color2, Gradient = preset.Gradient,
        });
        // Accent and Text must be colour strings that Brush.Parse accepts, otherwise building the
        // tile fails.
        Accent = Brush.Parse(preset.Accent);
        Ink = Brush.Parse(preset.Text);
    }

    public StartScreenPreset Preset { get; }
    public string Name => Preset.Name;
    public IBrush Background { get; }
    public IBrush Accent { get; }
    public IBrush Ink { get; }
}
