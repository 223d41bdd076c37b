/*
 * View model for the start-screen editor. It holds one StartScreenDesign and wraps each element
 * currently shown on the board in a StartEditorItem. It turns commands, drags, corner scaling,
 * snapping and arrow-key nudges into changes of each element's fractional position and size. Every
 * edit ends in Changed, which restarts a 400 ms timer, or in a direct Commit. Commit serialises
 * the normalized design, compares it with the last saved JSON and, when they differ, pushes the
 * old snapshot onto the undo list and writes the settings. Undo and redo swap whole JSON
 * snapshots. The Redraw and BackgroundChanged events tell the view what to repaint.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Media;
using Fotobox.Core;
using Fotobox.Core.StartScreen;
using SkiaSharp;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Gestaltet die Startseite: Texte, Bilder, Auswahl und Auftrag bekommen je einen eigenen
/// Rahmen auf dem Blatt, der sich ziehen und an den Kanten ziehen lässt. Die Auswahl und der
/// Auftrag sind dieselben Bausteine, die der Gast draußen sieht.
/// </summary>
public sealed partial class StartScreenEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Pixel margin around the board. It feeds OuterWidth/OuterHeight, the guide-line positions,
    /// the minimum side of an added image and the width limit of new cards.
    /// </summary>
    public const double BoardPadding = 40;
    /// <summary>
    /// Snap range in board pixels. Shift divides it by the board size, so on a 1920-wide board it
    /// becomes 14/1920 ≈ 0.0073 of the width.
    /// </summary>
    private const double SnapDistance = 14;
    /// <summary>
    /// Once the undo list would exceed 60 snapshots, Commit drops the oldest one.
    /// </summary>
    private const int MaxUndo = 60;

    private readonly AppServices _services;
    private readonly Action _close;
    private readonly Action? _preview;
    /// <summary>
    /// Settings snapshot taken when the editor opened; Discard writes it back unchanged.
    /// </summary>
    private readonly string _startJson;
    private readonly DispatcherTimer _saveTimer;
    /// <summary>
    /// JSON of the last state written to settings. Commit compares against it, and undo/redo push
    /// it before switching.
    /// </summary>
    private string _savedJson;
    /// <summary>
    /// Item, grabbed handle and a copy of the model at press time. DragTo always computes from this
    /// copy plus the total offset, so rounding never accumulates across mouse moves.
    /// </summary>
    private (StartEditorItem Item, LayoutHandle Handle, StartElement Start)? _drag;
    /// <summary>
    /// Both lists hold whole design JSON snapshots, with the most recent entry at the end.
    /// </summary>
    private readonly List<string> _undo = new();
    private readonly List<string> _redo = new();

    public ObservableCollection<StartEditorItem> Items { get; } = new();
    public bool CanPreview => _preview != null;
    public IReadOnlyList<Choice<(int Width, int Height)>> Formats { get; }
    public IReadOnlyList<StartPresetTile> Presets { get; } =
        StartScreenPresets.All.Select(p => new StartPresetTile(p)).ToList();

    public IReadOnlyList<Choice<string>> Gradients { get; } =
    [
        new("licht", "Licht von oben"),
        new("senkrecht", "Von oben nach unten"),
        new("diagonal", "Schräg"),
    ];

    public static readonly IReadOnlyList<Choice<string>> ShapeChoices =
    [
        new("rund", "Rund"),
        new("pille", "Pille"),
        new("abgerundet", "Abgerundet"),
        new("eckig", "Eckig"),
    ];

    public static readonly IReadOnlyList<Choice<string>> AlignChoices =
    [
        new("links", "Links"),
        new("mitte", "Mitte"),
        new("rechts", "Rechts"),
    ];

    public StartScreenEditorViewModel(AppServices services, (int Width, int Height)? screen,
        Action close, Action? preview = null)
    {
        // _services must be assigned before BuildFormats, because that method loads the saved
        // settings through it.
        _services = services;
        _close = close;
        _preview = preview;
        var saved = services.Settings.Load();
        _startJson = saved.StartScreen.ToJson();
        Formats = BuildFormats(screen);
        // Without a known screen the design size comes from 1920×1080.
        var size = DesignSize(screen ?? (1920, 1080));
        // Ohne gespeicherte Seite beginnt man nicht mit einer weißen Fläche.
        Design = saved.StartScreen.Elements.Count == 0
            ? StartScreenPresets.Starter(size.Width, size.Height, saved.Design.Font)
            : saved.StartScreen.Normalized();
        // Die Startseite erscheint aktiv, auch wenn das im Eingabemenü noch aus ist.
        Design.Enabled = true;
        // Fonts are listed built-in first, then installed ones. Fonts used by elements but found
        // in neither list are appended afterwards, with a marker, so the combo box can still show
        // them.
        var fonts = new List<Choice<string>>();
        fonts.AddRange(StartFonts.BuiltIn.Select(f => new Choice<string>(f.Id, f.Label)));
        fonts.AddRange(StartFonts.Installed().Select(f => new Choice<string>(f, f)));
        FontChoices = fonts;
        // Eine Seite von einem anderen Gerät kann eine Schrift nutzen, die hier fehlt; sie
        // wird nicht still verändert, man hört erst auf, wenn man bewusst eine installierte wählt.
        var all = new List<Choice<string>>(FontChoices);
        all.AddRange(Design.Elements
            .Select(e => e.Font).Distinct()
            .Where(f => FontChoices.All(c => c.Value != f))
            .Select(f => new Choice<string>(f, f + " (nicht installiert)")));
        FontChoices = all;
        // The preview model supplies Data (options, gallery, task, situation), which several
        // properties below depend on; OnClosed disposes it.
        _sample = StartScreenPreviewModel.From(services, saved);
        _savedJson = _startJson;
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _saveTimer.Tick += (_, _) => Commit();

        // The board starts on the cards side when both cards and a start element exist.
        _previewStart = false;
        RebuildItems();
        // This first Commit saves the starter page, or any change made by Normalized and Enabled =
        // true. Clearing _undo afterwards keeps the pre-open state out of undo; Discard still
        // restores it from _startJson.
        Commit();
        _undo.Clear();
        UpdateUndo();
    }

    public StartScreenDesign Design { get; private set; }
    private readonly StartScreenPreviewModel _sample;
    public StartScreenData Data => _sample.Data;
    /// <summary>
    /// The argument pair is the element and whether its content changed. A null element with true
    /// asks the view to repaint the whole board.
    /// </summary>
    public event Action<StartElement, bool>? Redraw;
    public event Action? BackgroundChanged;

    public double Padding => BoardPadding;
    public double BoardWidth => Design.Width;
    public double BoardHeight => Design.Height;
    public double OuterWidth => BoardWidth + BoardPadding * 2;
    public double OuterHeight => BoardHeight + BoardPadding * 2;

    /// <summary>
    /// Set during Restore and AfterBigChange. Setters that bindings call while items and
    /// notifications are being rebuilt then return early instead of registering an edit.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// After Discard or OnClosed, Commit returns at once, so a late timer tick cannot overwrite
    /// settings that were restored or left behind.
    /// </summary>
    private bool _closed;

    #region Auswahl und Auftrag

    /// <summary>Nur wo es wirklich Haken gibt, haben Kacheln einen Sinn.</summary>
    public bool HasChoice => Data.Options.Count > 1;
    public bool HasCards => Design.Elements.Any(e => e.Kind == "karten");
    public bool GalleryOn => Data.Gallery;
    public bool TasksOn => Data.Task is not null;

    public IReadOnlyList<StartScreenArrangement> Arrangements => StartScreenPresets.Arrangements;

    /// <summary>Welches Element im Arbeitskasten liegt, tauschen die Knöpfe am Blatt.</summary>
    public bool CanSwitchStart => HasChoice && HasCards
        && Design.Elements.Any(e => e.Kind == "start");

    /// <summary>Der Arbeitskasten zeigt immer nur eine Seite, damit nichts übereinanderliegt.</summary>
    private bool _previewStart;
    public bool PreviewStart
    {
        get => _previewStart;
        set
        {
            if (!SetProperty(ref _previewStart, value)) return;
            // RebuildItems filters through IsOnBoard. When there is a choice and both cards and a
            // start element exist, true shows only the start element and false only the cards;
            // otherwise both stay on the board, with cards requiring more than one option.
            RebuildItems();
            Redraw?.Invoke(null!, true);
        }
    }

    /// <summary>Die Elemente, die im Arbeitskasten gebraucht werden.</summary>
    private bool IsOnBoard(StartElement e) => e.Kind switch
    {
        "karten" => HasChoice && (!PreviewStart || !CanSwitchStart),
        "start" => !CanSwitchStart || PreviewStart,
        _ => true,
    };

    #endregion

    /// <summary>
    /// Rebuilds every wrapper from Design.Elements in list order. It then reselects by id if that
    /// element is still visible and raises all design notifications.
    /// </summary>
    private void RebuildItems(string? selectId = null)
    {
        // Clearing the selection first lets OnSelectedChanged reset IsSelected on the outgoing
        // item.
        Selected = null;
        Items.Clear();
        foreach (var e in Design.Elements.Where(IsOnBoard))
            Items.Add(new StartEditorItem(this, e));
        Reorder();
        if (selectId != null)
            Selected = Items.FirstOrDefault(i => i.Model.Id == selectId);
        NotifyDesign();
    }

    /// <summary>Welches Element oben liegt, richtet sich nach dem Trefferbereich, nicht nach der Bildfläche.</summary>
    private void Reorder()
    {
        // The largest area gets HitOrder 1, and numbers rise as area shrinks. An element of
        // 0.5×0.5 (0.25) gets 1 before one of 0.1×0.2 (0.02), which gets 2. Equal areas keep their
        // Items order, because OrderByDescending is stable.
        var order = 0;
        foreach (var item in Items.OrderByDescending(i => i.Model.Width * i.Model.Height))
            item.HitOrder = ++order;
    }

    private void NotifyDesign()
    {
        // Names are raised as strings, so any new property derived from Design has to be added
        // here. Afterwards every item recomputes its rectangle.
        foreach (var name in new[] { "BoardWidth", "BoardHeight", "OuterWidth", "OuterHeight",
            "SelectedFormat", "HasCards", "CanSwitchStart",
            "IsColor", "IsGradient", "IsImageBackground", "Color1", "Color2", "AccentColor",
            "TextColor", "Dim", "DimLabel", "SelectedGradient", "ColorsOnAllPages", "Problems",
            "CanAdd", "HasGallery", "HasTask", "HasStart", "HasBackgroundImage", "AddableOptions" })
            OnPropertyChanged(name);
        foreach (var item in Items)
            item.RefreshRect();
    }

    /// <summary>
    /// With an item, only that element is repainted and Problems is refreshed. In every case the
    /// timer is restarted, so a drag producing many calls commits once, 400 ms after the last call.
    /// </summary>
    internal void Changed(StartEditorItem? item, bool contentChanged)
    {
        if (item != null)
        {
            Redraw?.Invoke(item.Model, contentChanged);
            OnPropertyChanged(nameof(Problems));
        }
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    public void Commit()
    {
        _saveTimer.Stop();
        if (_closed) return;
        // The normalized form is serialised so that the string comparison and the saved state use
        // the same representation.
        var json = Design.Normalized().ToJson();
        if (json == _savedJson) return;
        // The previous state becomes an undo step. Redo is cleared because a fresh edit starts a
        // new branch.
        _undo.Add(_savedJson);
        if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
        _redo.Clear();
        Save(json);
    }

    private void Save(string json)
    {
        _savedJson = json;
        // Settings receive an object parsed anew from the JSON, not the instance being edited.
        _services.Settings.Update(settings => settings.StartScreen = StartScreenDesign.FromJson(json));
        UpdateUndo();
    }

    private void UpdateUndo()
    {
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    private bool CanUndo => _undo.Count > 0;
    private bool CanRedo => _redo.Count > 0;

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo() => Step(_undo, _redo);

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo() => Step(_redo, _undo);

    private void Step(List<string> from, List<string> to)
    {
        // Pending edits are committed first. With undo [A], saved B and unsaved C, Commit gives
        // undo [A,B] and saved C. Undo then restores B, leaves undo [A] and puts C on the redo
        // list.
        Commit();
        if (from.Count == 0) return;
        var target = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(_savedJson);
        Restore(target);
        Save(target);
    }

    private void Restore(string json)
    {
        // The selection is remembered by id and looked up again in the rebuilt items.
        var selected = Selected?.Model.Id;
        Design = StartScreenDesign.FromJson(json).Normalized();
        _loading = true;
        RebuildItems(selected);
        _loading = false;
        Redraw?.Invoke(null!, true);
    }

    [RelayCommand]
    private void Done()
    {
        Commit();
        _close();
    }

    [RelayCommand]
    private void Discard()
    {
        // Stopping the timer and setting _closed keeps any queued Commit from writing over the
        // restored start state.
        _saveTimer.Stop();
        _services.Settings.Update(settings => settings.StartScreen = StartScreenDesign.FromJson(_startJson));
        _closed = true;
        _close();
    }

    /// <summary>Zeigt die Seite am großen Arbeitsplatz, so wie der Gast sie draußen sieht.</summary>
    [RelayCommand]
    private void ShowPreview()
    {
        // Committing first puts the current design in the settings before the preview runs.
        Commit();
        _preview?.Invoke();
    }

    #region Format und Fläche

    /// <summary>
    /// The shorter side is fixed at 1080 and the other follows the aspect ratio. 2560×1600 gives
    /// round(1080·2560/1600) = 1728, so 1728×1080, the 16:10 entry. A square screen counts as
    /// landscape, and either side below 100 falls back to 1920×1080.
    /// </summary>
    private static (int Width, int Height) DesignSize((int W, int H) screen)
    {
        if (screen.W < 100 || screen.H < 100) return (1920, 1080);
        return screen.W >= screen.H
            ? ((int)Math.Round(1080.0 * screen.W / screen.H), 1080)
            : (1080, (int)Math.Round(1080.0 * screen.H / screen.W));
    }

    private List<Choice<(int Width, int Height)>> BuildFormats((int W, int H)? screen)
    {
        var formats = new List<Choice<(int, int)>>
        {
            new((1920, 1080), "16 : 9 quer"),
            new((1728, 1080), "16 : 10 quer"),
            new((1620, 1080), "3 : 2 quer (Surface)"),
            new((1440, 1080), "4 : 3 quer"),
            new((1080, 1920), "9 : 16 hoch"),
            new((1080, 1620), "2 : 3 hoch (Surface)"),
            new((1080, 1440), "3 : 4 hoch"),
        };
        // Das Seitenverhältnis des Bildschirms ist die sinnvollste Auswahl, wenn es noch nicht
        // vorkommt, sonst würde jede Seite vom selben Schirm genauso heißen.
        if (screen is { } s)
        {
            // The screen size is inserted at the front first. The saved size, if missing from the
            // list, is inserted ahead of it, so it ends up first.
            var size = DesignSize(s);
            AddFormat(size, "Dieser Bildschirm");
        }
        var saved = _services.Settings.Load().StartScreen;
        if (saved.Elements.Count > 0)
        {
            var design = saved.Normalized();
            AddFormat((design.Width, design.Height), "Wie gespeichert");
        }
        return formats;

        void AddFormat((int W, int H) size, string label)
        {
            // A new size goes to the front. A screen size already in the list only gets its label
            // extended; an already listed saved size changes nothing.
            var index = formats.FindIndex(f => f.Value.Item1 == size.W && f.Value.Item2 == size.H);
            if (index < 0) formats.Insert(0, new Choice<(int W, int H)>(size, label));
            else if (label.StartsWith("Dieser", StringComparison.Ordinal))
                formats[index] = new Choice<(int W, int H)>(size, formats[index].Label + ", dieser Bildschirm");
        }
    }

    public IReadOnlyList<Choice<string>> FontChoices { get; }

    public Choice<(int Width, int Height)> SelectedFormat
    {
        // A design size matching no entry shows the first format.
        get => Formats.FirstOrDefault(f => f.Value == (Design.Width, Design.Height)) ?? Formats[0];
        set
        {
            // Null values, rebuilds and re-selecting the current size are ignored.
            if (value == null || _loading || value.Value == (Design.Width, Design.Height)) return;
            ChangeFormat(value.Value.Width, value.Value.Height);
        }
    }

    /// <summary>
    /// StartScreenLayout.Place returns pixel position and scale in the new board, and sizes are
    /// converted back to fractions. Example: width 0.5 on 1920 (960 px) with scale 0.75 on a new
    /// 1080 width gives 720/1080 ≈ 0.667. Font size scales too, never below 8. The format change
    /// commits at once instead of through the timer.
    /// </summary>
    private void ChangeFormat(int width, int height)
    {
        foreach (var e in Design.Elements)
        {
            var fit = StartScreenLayout.Place(e, Design.Width, Design.Height, width, height);
            var w = e.Width * Design.Width * fit.Scale / width;
            var h = e.Height * Design.Height * fit.Scale / height;
            e.X = fit.X / width;
            e.Y = fit.Y / height;
            e.Width = w;
            e.Height = h;
            e.FontSize = Math.Max(8, e.FontSize * fit.Scale);
            StartScreenLayout.Clamp(e, width, height);
        }
        Design.Width = width;
        Design.Height = height;
        RebuildItems();
        Redraw?.Invoke(null!, true);
        Commit();
    }

    #endregion

    #region Fläche und Farben

    public bool IsColor => Design.Background == "farbe";
    public bool IsGradient => Design.Background == "verlauf";
    public bool IsImageBackground => Design.Background == "bild";
    public bool HasBackgroundImage => Design.Image != null;

    [RelayCommand]
    private void UseBackground(string kind)
    {
        // An image background is refused while no image has been imported.
        if (kind == "bild" && Design.Image == null) return;
        Design.Background = kind;
        BackgroundEdited();
    }

    public string Color1 { get => Design.Color1; set => SetColor(value, c => Design.Color1 = c, Design.Color1); }
    public string Color2 { get => Design.Color2; set => SetColor(value, c => Design.Color2 = c, Design.Color2); }
    public string AccentColor { get => Design.AccentColor; set => SetColor(value, c => Design.AccentColor = c, Design.AccentColor); }
    public string TextColor { get => Design.TextColor; set => SetColor(value, c => Design.TextColor = c, Design.TextColor); }

    private void SetColor(string value, Action<string> apply, string old)
    {
        // Only values that StartColor.Valid accepts, and that differ from the current colour, are
        // applied. Each change repaints the background and every element.
        var color = StartColor.Valid(value);
        if (color == null || color == old || _loading) return;
        apply(color);
        BackgroundEdited();
        Redraw?.Invoke(null!, true);
    }

    public Choice<string> SelectedGradient
    {
        get => Gradients.First(g => g.Value == Design.Gradient);
        set
        {
            if (value == null || value.Value == Design.Gradient || _loading) return;
            Design.Gradient = value.Value;
            BackgroundEdited();
        }
    }

    public double Dim
    {
        get => Design.Dim;
        // Slider values are rounded to whole percent. DimLabel reads 30 as darkened by 30 % and
        // -20 as lightened by 20 %.
        set { var v = (int)Math.Round(value); if (v == Design.Dim || _loading) return; Design.Dim = v; BackgroundEdited(); }
    }

    public string DimLabel => Design.Dim switch
    {
        > 0 => $"Abgedunkelt: {Design.Dim} %",
        0 => "Bild unverändert",
        _ => $"Aufgehellt: {-Design.Dim} %",
    };

    public bool ColorsOnAllPages
    {
        get => Design.ColorsOnAllPages;
        // This only affects saving, so no background repaint is raised.
        set { if (value == Design.ColorsOnAllPages || _loading) return; Design.ColorsOnAllPages = value; OnPropertyChanged(); Changed(null, false); }
    }

    /// <summary>
    /// Notifies all design properties, lets the view repaint the background, then schedules a save.
    /// </summary>
    private void BackgroundEdited()
    {
        NotifyDesign();
        BackgroundChanged?.Invoke();
        Changed(null, false);
    }

    /// <summary>
    /// A successful import also switches the background to image mode.
    /// </summary>
    public void SetBackgroundImage(string path) =>
        Import(path, file => { Design.Image = file; Design.Background = "bild"; BackgroundEdited(); });

    #endregion

    #region Hinzufügen

    [RelayCommand]
    private void ApplyPreset(StartPresetTile tile)
    {
        tile.Preset.ApplyTo(Design);
        AfterBigChange();
    }

    [RelayCommand]
    private void ApplyArrangement(StartScreenArrangement arrangement)
    {
        arrangement.ApplyTo(Design);
        AfterBigChange();
    }

    /// <summary>Nach einem großen Schritt gehört nichts mehr markiert, was es nicht mehr gibt.</summary>
    private void AfterBigChange()
    {
        _loading = true;
        RebuildItems(Selected?.Model.Id);
        _loading = false;
        Redraw?.Invoke(null!, true);
        Commit();
    }

    /// <summary>
    /// Matches the limit reported by Add.
    /// </summary>
    public bool CanAdd => Design.Elements.Count < 40;

    /// <summary>Genau diese Auswahl ist die erste Entscheidung und bleibt einmalig.</summary>
    public bool HasStart => Design.Elements.Any(e => e.Kind == "start");
    public bool HasGallery => Design.Elements.Any(e => e.Kind == "galerie");
    public bool HasTask => Design.Elements.Any(e => e.Kind == "aufgabe");
    /// <summary>Was noch nicht auf der Seite steht.</summary>
    public IReadOnlyList<StartOption> AddableOptions =>
        Data.Options.Where(o => !Design.Elements.Any(e => e.Kind == "auswahl" && e.Option == o.Id)).ToList();

    [RelayCommand]
    private void AddText(string source)
    {
        // Sizes here are board pixels; Add converts them to fractions of the board.
        if (source == "frei")
            Add(new StartElement { Text = "Dein Text", FontSize = 48 }, 620, 90);
        else
            Add(new StartElement
            {
                Source = source, FontSize = source == "namen" ? 100 : 30,
                Uppercase = source == "anlass",
            }, 900, source == "namen" ? 140 : 60);
    }

    [RelayCommand]
    private void AddSurface() =>
        Add(new StartElement { Kind = "flaeche", Shape = "abgerundet", Opacity = 60 }, 620, 260);

    [RelayCommand]
    private void AddLogo(string source) => Add(new StartElement { Kind = "bild", ImageSource = source }, 360, 160);

    [RelayCommand]
    private void AddStart() =>
        Add(new StartElement { Kind = "start", Text = "Start", Shape = "rund", FontSize = 34, Bold = true }, 260, 260);

    [RelayCommand]
    private void AddCards() =>
        Add(new StartElement { Kind = "karten", FontSize = 24 }, Math.Min(1300, Design.Width - BoardPadding * 3), 380);

    [RelayCommand]
    private void AddGallery() =>
        Add(new StartElement { Kind = "galerie", Text = "Galerie", FontSize = 22, Shape = "pille" }, 220, 76);

    [RelayCommand]
    private void AddTask() =>
        Add(new StartElement { Kind = "aufgabe" }, 820, 150);

    [RelayCommand]
    private void AddOption(StartOption option) =>
        Add(new StartElement { Kind = "auswahl", Option = option.Id, FontSize = 28, Bold = true, Shape = "abgerundet" },
            320, 300);

    public void AddImage(string path) => Import(path, file =>
    {
        var size = ImageSize(file);
        // The image is fitted into a 420×320 px box keeping its aspect, and may be enlarged.
        // 2000×1000 gives scale 0.21, so 420×210; 100×100 gives 3.2, so 320×320. Neither side goes
        // below 40.
        var scale = Math.Min(420.0 / size.Width, 320.0 / size.Height);
        Add(new StartElement
        {
            Kind = "bild",
            File = file,
        }, Math.Max(BoardPadding, size.Width * scale), Math.Max(BoardPadding, size.Height * scale));
    });

    private void Add(StartElement element, double width, double height)
    {
        if (!CanAdd)
        {
            Error = "Höchstens 40 Elemente.";
            return;
        }
        Error = null;
        // Converts pixels to fractions and centres the element. A cascade offset of 0, 0.02 … 0.08
        // keeps consecutive additions from stacking exactly: with 7 elements it is 7 % 5 · 0.02 =
        // 0.04.
        element.Width = width / Design.Width;
        element.Height = height / Design.Height;
        var offset = Design.Elements.Count % 5 * 0.02;
        element.X = 0.5 - element.Width / 2 + offset;
        element.Y = 0.5 - element.Height / 2 + offset;
        StartScreenLayout.Clamp(element, Design.Width, Design.Height);
        Design.Elements.Add(element);
        // Ein neues Element erscheint, wo man gerade arbeitet, sonst sähe man es nicht.
        if (element.Kind == "start") _previewStart = true;
        else if (element.Kind == "karten") _previewStart = false;
        // _previewStart was set directly, so the notification is raised by hand. RebuildItems
        // below then builds the board once, already on the side showing the new element.
        OnPropertyChanged(nameof(PreviewStart));
        RebuildItems(element.Id);
        Redraw?.Invoke(null!, true);
        Commit();
    }

    /// <summary>Ein unlesbares Bild bekommt eine Ausgangsgröße.</summary>
    private (int Width, int Height) ImageSize(string file)
    {
        // The file name returned by the import is resolved against the assets folder.
        // SKCodec.Create gives null for a file it cannot read, which yields 400×300.
        using var codec = SKCodec.Create(Path.Combine(_services.Layouts.AssetsFolder, file));
        return codec == null ? (400, 300) : (codec.Info.Width, codec.Info.Height);
    }

    public void SetSelectedImage(string path)
    {
        // The item is captured before the import, and the image goes to that item.
        var item = Selected;
        if (item == null) return;
        Import(path, file =>
        {
            item.Model.File = file;
            item.RefreshAll();
            Changed(item, true);
            RemoveButtonImageCommand.NotifyCanExecuteChanged();
        });
    }

    /// <summary>Nur dort bekommt ein Element überhaupt ein Bild, also auch nur dort ein Entfernen dafür.</summary>
    private bool HasButtonImage => Selected?.HasButtonImage == true;

    [RelayCommand(CanExecute = nameof(HasButtonImage))]
    private void RemoveButtonImage()
    {
        var item = Selected;
        if (item == null) return;
        // Clearing the file also re-evaluates whether this command stays enabled.
        item.Model.File = null;
        item.RefreshAll();
        Changed(item, true);
        RemoveButtonImageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The file is copied through Layouts.Import under "startbild", and the returned name is handed
    /// to the continuation. Only IO, access and invalid-data exceptions turn into Error; others
    /// propagate.
    /// </summary>
    private void Import(string path, Action<string> then)
    {
        try
        {
            Error = null;
            then(_services.Layouts.Import(path, "startbild"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Error = e.Message;
        }
    }

    #endregion

    #region Entfernen, duplizieren, Reihenfolge, zentrieren

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Remove()
    {
        var item = Selected;
        if (item == null) return;
        Design.Elements.Remove(item.Model);
        RebuildItems();
        Redraw?.Invoke(null!, true);
        Commit();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Duplicate()
    {
        var item = Selected;
        // Start, cards, gallery, task and option elements are single-use kinds and are not
        // duplicated. A copy sits right after the original in the element list, with a new id and
        // shifted by 0.03.
        if (item == null || !CanAdd || item.Model.Kind is "start" or "karten"
            or "galerie" or "aufgabe" or "auswahl") return;
        var original = item.Model;
        var copy = original.Copy();
        copy.Id = StartElement.NewId();
        copy.X += 0.03;
        copy.Y += 0.03;
        StartScreenLayout.Clamp(copy, Design.Width, Design.Height);
        Design.Elements.Insert(Design.Elements.IndexOf(original) + 1, copy);
        RebuildItems(copy.Id);
        Redraw?.Invoke(null!, true);
        Commit();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))] private void Forward() => MoveLayer(1);
    [RelayCommand(CanExecute = nameof(HasSelection))] private void Backward() => MoveLayer(-1);

    /// <summary>
    /// Items keeps Design.Elements order, filtered by IsOnBoard, so the step goes to the visible
    /// neighbour. Forward with [A, B hidden, C] and A selected takes C's index 2; after removing A,
    /// inserting at 2 gives [B, C, A]. Backward with C selected inserts at A's index 0, giving [C,
    /// A, B].
    /// </summary>
    private void MoveLayer(int direction)
    {
        if (Selected is null) return;
        var model = Selected.Model;
        var sorted = Items.Select(i => i.Model).ToList();
        var position = sorted.IndexOf(model) + direction;
        if (position < 0 || position >= sorted.Count) return;
        var index = Design.Elements.IndexOf(sorted[position]);
        Design.Elements.Remove(model);
        Design.Elements.Insert(index, model);
        RebuildItems(model.Id);
        Redraw?.Invoke(null!, true);
        Commit();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Center(string axis)
    {
        var item = Selected;
        if (item == null) return;
        var m = item.Model;
        // Any axis value other than "x" centres vertically.
        if (axis == "x") m.X = 0.5 - m.Width / 2;
        else m.Y = 0.5 - m.Height / 2;
        item.RefreshRect();
        Changed(item, false);
    }

    #endregion

    #region Ziehen und Größe ändern

    /// <summary>Am Blatt zu ziehen heißt: Größe und Lage auf einmal ändern, je nachdem wo man greift.</summary>
    public void BeginDrag(StartEditorItem item, LayoutHandle handle)
    {
        // Grabbing an element also selects it.
        Selected = item;
        _drag = (item, handle, item.Model.Copy());
    }

    /// <summary>
    /// dx and dy are the total pixel offset since BeginDrag. Moving only changes the rectangle and
    /// may snap; resizing also refreshes content, since font size can change.
    /// </summary>
    public void DragTo(double dx, double dy)
    {
        if (_drag is not { } d) return;
        var (item, handle, start) = d;
        var m = item.Model;
        // Guides are cleared on every step and only set again by Snap.
        GuideY = GuideX = null;
        if (handle == LayoutHandle.Move)
        {
            m.X = start.X + dx / BoardWidth;
            m.Y = start.Y + dy / BoardHeight;
            if (SnapEnabled) Snap(m);
            StartScreenLayout.Clamp(m, Design.Width, Design.Height);
            item.RefreshRect();
            Changed(item, false);
            return;
        }
        if (handle is LayoutHandle.Top or LayoutHandle.Right or LayoutHandle.Bottom or LayoutHandle.Left)
            ResizeSide(m, handle, start, dx / BoardWidth, dy / BoardHeight);
        else
            ResizeCorner(m, handle, start, dx, dy);
        item.RefreshRect();
        item.RefreshAll();
        Changed(item, true);
    }

    /// <summary>Links und rechts ändern die Breite, oben und unten die Höhe, der Rest bleibt stehen.</summary>
    private void ResizeSide(StartElement m, LayoutHandle handle, StartElement start, double rx, double ry)
    {
        // Elements where Starts is true, and gallery elements, must stay within 0..1. All others
        // may reach from -1 to 2, past the board. An edge stops at the opposite edge minus the
        // minimum size. With left 0.2, right 0.6 and minimum 0.05, dragging right by -0.5 gives
        // 0.25.
        var (minWidth, minHeight) = StartScreenLayout.MinSize(m.Kind, Design.Width, Design.Height);
        var bounded = m.Starts || m.Kind == "galerie";
        double low = bounded ? 0 : -1, high = bounded ? 1 : 2;
        double left = start.X, top = start.Y, right = start.X + start.Width, bottom = start.Y + start.Height;
        switch (handle)
        {
            case LayoutHandle.Right: right = Math.Max(Math.Min(right + rx, high), left + minWidth); break;
            case LayoutHandle.Top: top = Math.Min(Math.Max(top + ry, low), bottom - minHeight); break;
            case LayoutHandle.Left: left = Math.Min(Math.Max(left + rx, low), right - minWidth); break;
            default: bottom = Math.Max(Math.Min(bottom + ry, high), top + minHeight); break;
        }
        m.X = left;
        m.Y = top;
        m.Width = right - left;
        m.Height = bottom - top;
        StartScreenLayout.Clamp(m, Design.Width, Design.Height);
    }

    /// <summary>Von der Ecke gezogen: das Element wird im Verhältnis größer oder kleiner.</summary>
    private void ResizeCorner(StartElement m, LayoutHandle handle, StartElement start, double dx, double dy)
    {
        var signX = handle is LayoutHandle.TopLeft or LayoutHandle.BottomLeft ? -1 : 1;
        var signY = handle is LayoutHandle.TopLeft or LayoutHandle.TopRight ? -1 : 1;
        // Gezählt wird in Bildpunkten, nicht auf der Fläche, sonst hinge die Empfindlichkeit vom
        // Seitenverhältnis ab und jede Richtung ginge anders schnell.
        var width = start.Width * BoardWidth;
        var height = start.Height * BoardHeight;
        // The drag is projected onto the box diagonal. A 400×300 box dragged 40, 30 px at the
        // bottom-right gives 1 + (16000+9000)/250000 = 1.1, so a 500 px diagonal grows to 550; a
        // pure 50 px horizontal drag gives 1.08.
        var factor = 1 + (signX * dx * width + signY * dy * height) / (width * width + height * height);
        // The opposite corner stays fixed: right handles anchor the left edge, left handles the
        // right edge.
        ScaleFrom(m, start, factor, signX == 1 ? 0 : 1, signY == 1 ? 0 : 1);
    }

    /// <summary>
    /// The factor is bounded below so both sides keep their minimum size, and above so neither side
    /// exceeds 1 (bounded kinds) or 2. The point at fraction ax, ay of the box stays where it was,
    /// and the font scales with the box within 8..400.
    /// </summary>
    private void ScaleFrom(StartElement m, StartElement start, double factor, double ax, double ay)
    {
        var (minWidth, minHeight) = StartScreenLayout.MinSize(m.Kind, Design.Width, Design.Height);
        var limit = m.Starts || m.Kind == "galerie" ? 1 : 2;
        var minimum = Math.Max(minWidth / start.Width, minHeight / start.Height);
        factor = Math.Clamp(factor, minimum, Math.Min(limit / start.Width, limit / start.Height));
        // A non-finite or non-positive factor leaves the element unchanged.
        if (!double.IsFinite(factor) || factor <= 0) return;
        m.Width = start.Width * factor;
        m.Height = start.Height * factor;
        m.X = start.X + start.Width * ax - m.Width * ax;
        m.Y = start.Y + start.Height * ay - m.Height * ay;
        m.FontSize = Math.Clamp(start.FontSize * factor, 8, 400);
        StartScreenLayout.Clamp(m, Design.Width, Design.Height);
    }

    public void EndDrag()
    {
        // Reordering only after release keeps the hit order stable while the pointer is down; the
        // drag then commits without waiting for the timer.
        _drag = null;
        GuideY = GuideX = null;
        // Erst nach dem Loslassen gehört ein gezogenes Element weiter oben.
        Reorder();
        Commit();
    }

    public void Scale(double factor)
    {
        var item = Selected;
        if (item == null) return;
        // The factor is relative to the current size and anchored at the centre.
        ScaleFrom(item.Model, item.Model.Copy(), factor, 0.5, 0.5);
        item.RefreshAll();
        Changed(item, true);
    }

    /// <summary>Pfeiltasten schieben das markierte Element.</summary>
    public void Nudge(double dx, double dy)
    {
        // Arrow keys move by board pixels without snapping but stay clamped.
        if (Selected is not { } item) return;
        var m = item.Model;
        m.X += dx / BoardWidth;
        m.Y += dy / BoardHeight;
        StartScreenLayout.Clamp(m, Design.Width, Design.Height);
        item.RefreshRect();
        Changed(item, false);
    }

    /// <summary>
    /// Einrasten an Blattmitte und Blatträndern und an den übrigen Elementen.
    /// </summary>
    private void Snap(StartElement m)
    {
        double? gx = null;
        double? gy = null;
        // Left edge, centre and right edge of the element are each tested, and the best single
        // shift is applied on each axis.
        m.X += Shift(m, [m.X, m.X + m.Width / 2, m.X + m.Width], true, ref gx);
        m.Y += Shift(m, [m.Y, m.Y + m.Height / 2, m.Y + m.Height], false, ref gy);
        GuideX = gx;
        GuideY = gy;
    }

    private double Shift(StartElement m, double[] edges, bool horizontal, ref double? guide)
    {
        // Candidate lines are the board edges and centre plus the edges and centres of every other
        // visible item.
        var board = horizontal ? BoardWidth : BoardHeight;
        var margin = SnapDistance / board;
        double shift = 0;
        IEnumerable<double> lines = new[] { 0.0, 0.5, 1.0 };
        foreach (var o in Items.Select(i => i.Model).Where(o => !ReferenceEquals(o, m)))
            lines = lines.Concat(horizontal
                ? new[] { o.X, o.X + o.Width / 2, o.X + o.Width }
                : new[] { o.Y, o.Y + o.Height / 2, o.Y + o.Height });
        // An der näheren Linie passt es am besten.
        foreach (var line in lines)
            foreach (var v in edges)
                if (Math.Abs(line - v) < margin)
                {
                    margin = Math.Abs(line - v);
                    shift = line - v;
                    guide = BoardPadding + line * board;
                }
        return shift;
    }

    #endregion

    #region Felder und Zustand

    /// <summary>
    /// Changing the selection re-evaluates every command that needs one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyCanExecuteChangedFor(nameof(RemoveCommand), nameof(DuplicateCommand), nameof(ForwardCommand),
        nameof(BackwardCommand), nameof(CenterCommand), nameof(RemoveButtonImageCommand))]
    public partial StartEditorItem? Selected { get; set; }

    public bool HasSelection => Selected != null;

    /// <summary>
    /// Position of the vertical guide line in outer-canvas pixels, or null to hide it; GuideY is
    /// the same for the horizontal line.
    /// </summary>
    [ObservableProperty]
    public partial double? GuideX { get; private set; }

    [ObservableProperty]
    public partial double? GuideY { get; private set; }

    [ObservableProperty]
    public partial bool SnapEnabled { get; set; } = true;

    /// <summary>
    /// Message for a failed import or a full page; null hides it.
    /// </summary>
    [ObservableProperty]
    public partial string? Error { get; set; }

    /// <summary>
    /// One problem per line. Option ids are mapped to their labels for the message texts.
    /// </summary>
    public string Problems => string.Join("\n",
        StartScreenLayout.Problems(Design, Data.Situation, Data.Options.ToDictionary(o => o.Id, o => o.Label)));

    /// <summary>
    /// Ids not among the current options get a fixed "not released" label.
    /// </summary>
    public string OptionName(string id) =>
        Data.Options.FirstOrDefault(o => o.Id == id)?.Label ?? "nicht freigegeben";

    /// <summary>
    /// Keeps IsSelected on the items in step with the selection and refreshes the new selection's
    /// display.
    /// </summary>
    partial void OnSelectedChanged(StartEditorItem? oldValue, StartEditorItem? newValue)
    {
        if (oldValue != null) oldValue.IsSelected = false;
        if (newValue != null) newValue.IsSelected = true;
        newValue?.RefreshAll();
    }

    public override void OnEscape() => Selected = null;

    /// <summary>
    /// Marks the editor closed before stopping the timer, so no later Commit writes, and releases
    /// the preview model.
    /// </summary>
    public override void OnClosed()
    {
        _closed = true;
        _saveTimer.Stop();
        _sample.Dispose();
    }

    #endregion
}
