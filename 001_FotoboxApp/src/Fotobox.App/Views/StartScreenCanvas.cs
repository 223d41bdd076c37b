/*
 * Draws a freely designed start screen from a StartScreenDesign and StartScreenData, placing each
 * visible element at its design-relative size and scaling it into whatever space the panel gets.
 * Show is the entry point: it drops the old data subscription, rebuilds the children (three
 * background layers, then one holder panel per element) and subscribes to PropertyChanged so task
 * changes can be applied. MeasureOverride and ArrangeOverride use the _elements map to tell
 * element holders from background layers and give each holder a scale and rotation matrix from
 * StartScreenLayout.Place. Bitmaps loaded from the assets folder are cached and are disposed by
 * FreeImages when Show receives no design or data. IsEditing and ShowStartInsteadOfCards are only
 * read while building, so they take effect on the next Show or Refresh.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Fotobox.App.Media;
using Fotobox.App.ViewModels;
using Fotobox.Core;
using Fotobox.Core.Events;
using Fotobox.Core.StartScreen;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Path = System.IO.Path;

namespace Fotobox.App.Views;

/// <summary>
/// Zeichnet die frei gestaltete Startseite. Betrieb und Vorschau verwenden diese
/// eine Ebene. `IsEditing` zeigt Platzhalter für leere Felder und nimmt den
/// Schaltflächen Befehl und Treffer.
/// </summary>
public sealed class StartScreenCanvas : Panel
{
    /// <summary>
    /// Bitmap cache keyed by file name, each decoded to at most 1600 pixels wide; the canvas owns
    /// these bitmaps and FreeImages disposes them. The background image is kept outside this cache.
    /// </summary>
    private readonly Dictionary<string, Bitmap> _images = new();
    /// <summary>
    /// Maps each holder panel to its element. The background layers are never in this map, which is
    /// how measure and arrange tell the two kinds of children apart.
    /// </summary>
    private readonly Dictionary<Control, StartElement> _elements = new();
    /// <summary>
    /// Background layers, added in this order so the dim overlay sits above the image and the image
    /// above the colour brush.
    /// </summary>
    private readonly Border _background = new();
    private readonly Image _backgroundImage = new() { Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
    private readonly Border _dim = new();
    private StartScreenDesign? _design;
    private StartScreenData? _data;
    /// <summary>
    /// File name of the background image currently loaded, so UpdateBackground decodes a new file
    /// only when the name changes.
    /// </summary>
    private string? _loadedBackground;
    /// <summary>
    /// Text block of the most recently built task element, kept so a new task text can be set in
    /// place instead of rebuilding.
    /// </summary>
    private TextBlock? _taskText;

    public StartScreenCanvas()
    {
        // Scaled or rotated elements that reach past the edge are cut off at the panel bounds.
        ClipToBounds = true;
        // Buttons with the startDesign class animate their RenderTransform over 90 ms, so the
        // pressed scale below eases in and out.
        Styles.Add(new Style(x => x.OfType<Button>().Class("startDesign"))
        {
            Setters =
            {
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition {
                        Property = RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(90),
                    },
                }),
            },
        });
        // While pressed, such a button shrinks to 96 percent. The holder, not the button, receives
        // the layout matrix, so this transform does not collide with it.
        Styles.Add(new Style(x => x.OfType<Button>().Class("startDesign").Class(":pressed"))
        {
            Setters = { new Setter(RenderTransformProperty, TransformOperations.Parse("scale(0.96)")) },
        });
    }

    /// <summary>
    /// Bearbeitungsmodus: Platzhalter zeigen, Schaltflächen ohne Befehl und ohne Treffer.
    /// </summary>
    public bool IsEditing { get; set; }

    /// <summary>
    /// Zeigt in der Bearbeitung "Start" statt der Auswahlkarten, indem nur die erste
    /// Auswahl berücksichtigt wird.
    /// </summary>
    public bool ShowStartInsteadOfCards { get; set; }

    /// <summary>Die Felder, die gerade in der Box stehen.</summary>
    public IReadOnlyList<StartElement> Shown => _elements.Values.ToList();

    public void Show(StartScreenDesign? design, StartScreenData? data)
    {
        // Unsubscribe from the previous data first; otherwise the old object would keep calling
        // OnDataChanged and rebuild this canvas.
        if (_data is not null)
            _data.PropertyChanged -= OnDataChanged;
        Children.Clear();
        _elements.Clear();
        _taskText = null;
        _design = design;
        _data = data;
        // Without a design or data the canvas stays empty and all cached bitmaps are released.
        // Switching between two non-null designs keeps the cache.
        if (design is null || data is null)
        {
            FreeImages();
            return;
        }
        data.PropertyChanged += OnDataChanged;
        // Background layers ignore hit testing so touches pass through to the elements above them.
        foreach (var hintergrund in new Control[] { _background, _backgroundImage, _dim })
        {
            hintergrund.IsHitTestVisible = false;
            Children.Add(hintergrund);
        }
        UpdateBackground();

        // Elements are added in list order, so later elements are drawn on top of earlier ones.
        foreach (var element in VisibleElements(design, data))
            Add(element);
        InvalidateMeasure();
    }

    private IReadOnlyList<StartElement> VisibleElements(StartScreenDesign design, StartScreenData data)
    {
        // In editing with ShowStartInsteadOfCards the situation is cut to its first option before
        // the layout decides which elements are visible.
        var situation = data.Situation;
        if (IsEditing && ShowStartInsteadOfCards)
            situation = situation with { Options = situation.Options.Take(1).ToList() };
        var visible = StartScreenLayout.Visible(design, situation);
        // In operation the layout's selection is used unchanged. In editing, design elements keep
        // their design order, and visible elements that are not part of design.Elements are
        // appended after them.
        if (!IsEditing)
            return visible;
        // In der Bearbeitung kommen Auswahl-, Galerie- und Aufgabenfelder immer
        // dazu, auch wenn sie im Betrieb gerade verborgen wären.
        return design.Elements
            .Where(e => visible.Contains(e) || e.Kind == "auswahl" || e.Kind is "galerie" or "aufgabe")
            .Concat(visible.Where(v => !design.Elements.Contains(v)))
            .ToList();
    }

    private void Add(StartElement element)
    {
        // The built content goes into a holder panel; arrange gives the holder its matrix, and the
        // top-left origin matches the way that matrix is composed.
        var content = Build(element);
        var holder = new Panel { Children = { content }, RenderTransformOrigin = RelativePoint.TopLeft, Opacity = HolderOpacity(element) };
        // In editing no holder takes input. In operation only buttons, card sets and task fields
        // do, so plain text and images never block a touch.
        if (IsEditing || !IsInteractive(element))
            holder.IsHitTestVisible = false;
        // A rotated element's content gets a local RenderTransform of null; as a local value this
        // outranks the pressed-scale style, so only the holder's matrix moves it.
        if (element.Rotation != 0)
            content.RenderTransform = null;
        _elements[holder] = element;
        Children.Add(holder);
    }

    /// <summary>
    /// Elements that get hit testing in operation: buttons plus the card and task kinds, which
    /// contain their own buttons.
    /// </summary>
    private static bool IsInteractive(StartElement e) => e.IsButton || e.Kind is "karten" or "aufgabe";

    /// <summary>
    /// A button without its own image applies its opacity to the fill brush in ButtonWith, so its
    /// holder stays at 1; everything else fades as a whole, e.g. Opacity 60 gives 0.6.
    /// </summary>
    private static double HolderOpacity(StartElement e) =>
        (!e.IsButton || e.File is not null) ? e.Opacity / 100d : 1;

    /// <summary>
    /// Baut ein Feld neu auf, wenn sich sein Inhalt geändert hat, und ordnet die
    /// Box neu an.
    /// </summary>
    public void Refresh(StartElement element, bool contentChanged)
    {
        // Finds the first holder whose element equals the given one. If none is found, Key is null
        // and the pattern fails, so only the layout is invalidated.
        if (_elements.FirstOrDefault(p => p.Value == element).Key is Panel holder && contentChanged)
        {
            holder.Children.Clear();
            holder.Children.Add(Build(element));
            holder.Opacity = HolderOpacity(element);
        }
        // Position and size changes need only a new measure and arrange, because the holders read
        // the element values again there.
        InvalidateMeasure();
        InvalidateArrange();
    }

    public void UpdateBackground()
    {
        // Does nothing until Show has set both design and data.
        if (_design is not { } design || _data is not { } data) return;
        _background.Background = BackgroundBrush(design);
        // Only the "bild" background uses an image file; every other setting clears it.
        var file = design.Background == "bild" ? design.Image : null;
        // The previous bitmap is disposed before it is replaced, because this bitmap is not part
        // of the _images cache.
        if (file != _loadedBackground)
        {
            (_backgroundImage.Source as Bitmap)?.Dispose();
            _backgroundImage.Source = file is null ? null : LoadFile(data.AssetsFolder, file, 2560);
            _loadedBackground = file;
        }
        // If the file is missing or fails to load, the image is hidden and the colour brush shows
        // through.
        _backgroundImage.IsVisible = _backgroundImage.Source is not null;
        // The sign of Dim picks the overlay colour and its magnitude the percentage: Dim 40 lays
        // black at 0.4 over the image, Dim -30 lays white at 0.3. The overlay shows only over a
        // loaded image.
        _dim.IsVisible = _backgroundImage.IsVisible && design.Dim != 0;
        _dim.Background = new SolidColorBrush(design.Dim >= 0 ? Colors.Black : Colors.White, Math.Abs(design.Dim) / 100d);
    }

    public static IBrush BackgroundBrush(StartScreenDesign design)
    {
        // Both colours are parsed even for a solid fill, so an invalid Color2 makes Color.Parse
        // throw in that case as well.
        var a = Color.Parse(design.Color1);
        var b = Color.Parse(design.Color2);
        if (design.Background == "farbe")
            return new SolidColorBrush(a);
        // Gradients run from Color1 to Color2: "senkrecht" from top to bottom, "diagonal" from top
        // left to bottom right, and any other value radial from a point at half the width and a
        // fifth of the height, with a radius of 90 percent.
        var stops = new GradientStops { new(a, 0), new(b, 1) };
        return design.Gradient switch
        {
            "senkrecht" => new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
                GradientStops = stops,
            },
            "diagonal" => new LinearGradientBrush
            {
                StartPoint = RelativePoint.TopLeft,
                EndPoint = RelativePoint.BottomRight,
                GradientStops = stops,
            },
            _ => new RadialGradientBrush
            {
                Center = new RelativePoint(0.5, 0.2, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.5, 0.2, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.9, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.9, RelativeUnit.Relative),
                GradientStops = stops,
            },
        };
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Under unlimited space the canvas asks for the design size, or zero without a design.
        var size = new Size(double.IsInfinity(availableSize.Width) ? _design?.Width ?? 0 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? _design?.Height ?? 0 : availableSize.Height);
        // Holders are measured at their design pixel size, the element fraction times the design
        // size (0.25 of a 1920 wide design is 480); background layers get the whole size.
        foreach (Control c in Children)
            c.Measure(_design is not null && _elements.TryGetValue(c, out var e)
                ? new Size(e.Width * _design.Width, e.Height * _design.Height)
                : size);
        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (Control c in Children)
        {
            // Background layers, and everything else missing from the map, fill the whole final
            // size.
            if (_design is null || !_elements.TryGetValue(c, out var element))
            {
                c.Arrange(new Rect(finalSize));
                continue;
            }
            // Place maps the element from design coordinates into the final size and returns its
            // top-left corner and a uniform scale.
            var at = StartScreenLayout.Place(element, _design.Width, _design.Height, finalSize.Width, finalSize.Height);
            var w = element.Width * _design.Width;
            var h = element.Height * _design.Height;
            // The holder is laid out at its unscaled design size; the matrix then scales it around
            // its top-left corner to the real size.
            c.Arrange(new Rect(at.X, at.Y, w, h));
            var matrix = Matrix.CreateScale(at.Scale, at.Scale);
            // For rotation the centre is moved to the origin, rotated (degrees to radians, 90
            // becomes π/2), moved back and only then scaled, so the element turns around its own
            // centre.
            if (element.Rotation != 0)
                matrix = Matrix.CreateTranslation(-w / 2, -h / 2)
                    * Matrix.CreateRotation(element.Rotation * Math.PI / 180)
                    * Matrix.CreateTranslation(w / 2, h / 2) * matrix;
            c.RenderTransform = new MatrixTransform(matrix);
        }
        return finalSize;
    }

    /// <summary>
    /// Unknown kinds become an empty panel rather than an error.
    /// </summary>
    private Control Build(StartElement e) => e.Kind switch
    {
        "text" => BuildText(e),
        "bild" => BuildImage(e),
        "flaeche" => BuildSurface(e),
        "start" => BuildStart(e),
        "auswahl" => BuildOption(e),
        "galerie" => BuildGallery(e),
        "karten" => BuildCards(e),
        "aufgabe" => BuildTask(e),
        _ => new Panel(),
    };

    /// <summary>
    /// Element colours fall back to the design's text and accent colours; a label without its own
    /// colour takes whatever StartColor.ReadableOn picks for the fill. These helpers need _design,
    /// so they only run after Show has set it.
    /// </summary>
    private string TextColor(StartElement e) => e.Color ?? _design!.TextColor;
    private string FillColor(StartElement e) => e.Fill ?? _design!.AccentColor;
    private string LabelColor(StartElement e) => e.Color ?? StartColor.ReadableOn(FillColor(e));

    /// <summary>
    /// Color.Parse throws on a string it cannot read, and that exception passes up through every
    /// builder that calls this.
    /// </summary>
    private static IBrush Brush(string color, double opacity = 1) => new SolidColorBrush(Color.Parse(color), opacity);

    /// <summary>
    /// Großbuchstaben unabhängig von der Kultur des Geräts, damit der Text
    /// überall gleich aussieht.
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// The size argument overrides the element's font size. Uppercase text also gets letter spacing
    /// of 18 percent of the size, rounded: 40 gives 7.2, which rounds to 7.
    /// </summary>
    private TextBlock Label(StartElement e, string text, string color, double? size = null) => new()
    {
        Text = e.Uppercase ? text.ToUpper(German) : text,
        FontFamily = StartFonts.Family(e.Font),
        FontSize = size ?? e.FontSize,
        FontWeight = e.Bold ? FontWeight.Bold : FontWeight.Normal,
        FontStyle = e.Italic ? FontStyle.Italic : FontStyle.Normal,
        LetterSpacing = e.Uppercase ? Math.Round((size ?? e.FontSize) * 0.18) : 0,
        Foreground = Brush(color),
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = e.Align switch
        {
            "links" => TextAlignment.Left,
            "rechts" => TextAlignment.Right,
            _ => TextAlignment.Center,
        },
    };

    private Control BuildText(StartElement e)
    {
        // In editing, an empty or whitespace text is replaced with the sample for the element's
        // source and drawn faded.
        var text = _data!.TextOf(e);
        var placeholder = IsEditing && string.IsNullOrWhiteSpace(text);
        if (placeholder)
            text = Sample(e.Source!);
        var label = Label(e, text, TextColor(e));
        // The label is fixed to the element width so it wraps there; the DownOnly Viewbox then
        // only shrinks text that is still too tall and never enlarges short text.
        label.Width = e.Width * _design!.Width;
        // Leere Felder zeigen in der Bearbeitung einen blassen Beispieltext.
        if (placeholder) label.Opacity = 0.45;

        return new Viewbox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            Child = label,
        };
    }

    /// <summary>Beispieltext für ein leeres Textfeld in der Bearbeitung.</summary>
    public static string Sample(string source) => source switch
    {
        "namen" => "Anna & Max",
        "anlass" => "Unsere Hochzeit",
        "datum" => "Samstag, 12. September 2026",
        "titel" => "Überschrift",
        "untertitel" => "Zeile darunter",
        "studio" => "Name deines Studios",
        _ => "Dein Text",
    };

    private Control BuildImage(StartElement e)
    {
        Bitmap? bitmap = null;
        var onPlate = false;
        // The image source picks between the event logo, the company logo and a file from the
        // assets folder.
        switch (e.ImageSource)
        {
            case "feier": bitmap = _data!.EventLogo; break;
            case "firma":
                bitmap = _data!.CompanyLogo?.Image;
                // Auf dunklem Hintergrund bekommt ein Logo, das es verlangt, ein
                // helles Plättchen.
                onPlate = (_data!.CompanyLogo?.OnPlate ?? false) && StartColor.Luminance(_design!.Color1) < 0.25;
                break;
            default: bitmap = ImageFor(e.File); break;
        }
        // A missing picture leaves a labelled grey placeholder in editing and nothing visible in
        // operation.
        if (bitmap is null)
            return IsEditing ? Placeholder(e.ImageSource!) : new Panel();
        var image = new Image { Source = bitmap, Stretch = Stretch.Uniform };
        if (!onPlate) return image;
        return new Border { Background = Brush("#F6F1E7"), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 6), Child = image };
    }

    /// <summary>
    /// The label names the missing logo type, or says that an image is missing for any other
    /// source.
    /// </summary>
    private static Control Placeholder(string source) => new Border
    {
        Background = new SolidColorBrush(Colors.Gray, 0.22),
        CornerRadius = new CornerRadius(8),
        Child = new Viewbox
        {
            StretchDirection = StretchDirection.DownOnly,
            Child = new TextBlock
            {
                Text = source == "feier" ? "Logo der Feier" : source == "firma" ? "Firmenlogo" : "Bild fehlt",
                FontSize = 22, Margin = new Thickness(12),
                Opacity = 0.75, Foreground = Brushes.Gray,
            },
        },
    };

    /// <summary>
    /// A surface is a border with no child: fill, corner shape, optional outline and optional
    /// shadow.
    /// </summary>
    private Control BuildSurface(StartElement e)
    {
        return new Border
        {
            Background = Brush(FillColor(e)),
            CornerRadius = Corner(e),
            BorderBrush = e.BorderWidth > 0 ? Brush(e.BorderColor ?? _design!.TextColor) : null,
            BorderThickness = new Thickness(e.BorderWidth),
            BoxShadow = Shadow(e),
        };
    }

    /// <summary>
    /// "rund" and "pille" use half the shorter side, giving fully round ends; "abgerundet" uses a
    /// quarter capped at 28. For 200×80 that is 40 and 20; other shapes get square corners.
    /// </summary>
    private CornerRadius Corner(StartElement e)
    {
        var w = e.Width * _design!.Width;
        var h = e.Height * _design.Height;
        var min = Math.Min(w, h);
        return new CornerRadius(e.Shape switch
        {
            "rund" or "pille" => min / 2,
            "abgerundet" => Math.Min(28, min / 4),
            _ => 0,
        });
    }

    private static BoxShadows Shadow(StartElement e) => e.Shadow ? BoxShadows.Parse("0 14 40 0 #66000000") : default;

    /// <summary>Eine Schaltfläche mit beliebigem Inhalt.</summary>
    private Control ButtonWith(StartElement e, Control content, ICommand? command, object? parameter = null)
    {
        // Round buttons are centred in their field; all others sit top left and fill it through
        // the holder's measured size.
        var rund = e.Shape == "rund";
        var w = e.Width * _design!.Width;
        var h = e.Height * _design.Height;
        var d = Math.Min(w, h);
        // In editing the command is left off, so the button looks real but does nothing.
        Button button = new()
        {
            Template = PlainTemplate,
            Padding = new Thickness(0),
            Command = IsEditing ? null : command,
            CommandParameter = parameter,
            FocusAdorner = null,
            HorizontalAlignment = rund ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            VerticalAlignment = rund ? VerticalAlignment.Center : VerticalAlignment.Top,
            RenderTransformOrigin = RelativePoint.Center,
        };
        // The class attaches the press animation styles defined in the constructor.
        button.Classes.Add("startDesign");
        // A button with its own image is just that image, placed top left; it returns before the
        // shadow step, so image buttons never get a shadow.
        if (ImageFor(e.File) is { } bild)
        {
            // Ein eigenes Bild ist die ganze Schaltfläche, ohne Füllung, Rahmen und Form.
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.VerticalAlignment = VerticalAlignment.Top;
            button.Background = Brushes.Transparent;
            button.Content = new Image { Source = bild, Stretch = Stretch.Uniform };
            return button;
        }
        // A round button becomes a square with side d, the shorter side of the field.
        if (rund)
        {
            // Runde Schaltflächen sind quadratisch.
            button.Width = button.Height = d;
        }
        // The element opacity goes into the fill brush here, which is why HolderOpacity leaves
        // such holders at 1.
        button.Background = Brush(FillColor(e), e.Opacity / 100d);
        button.CornerRadius = Corner(e);
        button.BorderBrush = e.BorderWidth > 0 ? Brush(e.BorderColor ?? _design!.TextColor) : null;
        button.BorderThickness = new Thickness(e.BorderWidth);
        // Content is inset by 14 percent of d on round buttons, otherwise horizontally by 18
        // percent of d capped at 28 and vertically by 8 percent; for d = 100 that is 18 and 8.
        button.Content = new Viewbox
        {
            StretchDirection = StretchDirection.DownOnly,
            Margin = rund
                ? new Thickness(d * 0.14)
                : new Thickness(Math.Min(28, d * 0.18), d * 0.08),
            Child = content,
        };
        // With a shadow, a separate border with the same corners and alignment is placed behind
        // the button. It is not hit-testable, so presses still reach the button.
        if (!e.Shadow) return button;
        return new Panel
        {
            Children =
            {
                new Border
                {
                    // Only round buttons need a fixed size here; NaN leaves the other shadows to
                    // stretch like the button.
                    Width = rund ? d : double.NaN, Height = rund ? d : double.NaN,
                    CornerRadius = button.CornerRadius,
                    BoxShadow = Shadow(e),
                    HorizontalAlignment = button.HorizontalAlignment,
                    VerticalAlignment = button.VerticalAlignment,
                    IsHitTestVisible = false,
                },
                button,
            },
        };
    }

    private Control IconAndLabel(StartElement e, string icon, string? text)
    {
        // Round buttons stack the icon above the text; all others put the icon beside the text.
        var color = LabelColor(e);
        var rund = e.Shape == "rund";
        var stack = new StackPanel
        {
            Orientation = rund ? Orientation.Vertical : Orientation.Horizontal,
            Spacing = e.FontSize * 0.35,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The icon is a Geometry resource looked up by key; if it is missing or of another type,
        // only the text is shown.
        if (e.ShowIcon && this.TryFindResource(icon, out var res) && res is Geometry geometry)
        {
            // The icon size is 1.9 times the font size on round buttons and 1.1 times elsewhere.
            var size = e.FontSize * (rund ? 1.9 : 1.1);
            stack.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Data = geometry, Fill = Brush(color), Stretch = Stretch.Uniform,
                Width = size, Height = size,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            });
        }
        // An empty or whitespace text leaves an icon-only button. The label does not wrap, so the
        // Viewbox in ButtonWith shrinks long text instead.
        if (!string.IsNullOrWhiteSpace(text))
        {
            var label = Label(e, text, color);
            label.TextAlignment = TextAlignment.Center;
            label.TextWrapping = TextWrapping.NoWrap;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(label);
        }
        return stack;
    }

    private Control BuildStart(StartElement e)
    {
        // With more than one option the start button opens the choice; with one or none it starts
        // directly.
        var more = _data!.Options.Count > 1;
        return ButtonWith(e, IconAndLabel(e, "IconCamera", e.Text), more ? _data.Choose : _data.Start);
    }

    /// <summary>
    /// The gallery button runs the data's OpenGallery command with the icon and text layout shared
    /// with the start button.
    /// </summary>
    private Control BuildGallery(StartElement e) => ButtonWith(e, IconAndLabel(e, "IconGallery", e.Text), _data!.OpenGallery);

    private Control BuildOption(StartElement e)
    {
        // The option is matched by Id. The text is the element's own text, else the option label,
        // else "nicht freigegeben".
        var option = _data!.Options.FirstOrDefault(o => o.Id == e.Option);
        var text = !string.IsNullOrWhiteSpace(e.Text) ? e.Text : option?.Label ?? "nicht freigegeben";
        var stack = new StackPanel { Spacing = e.FontSize * 0.45, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The preview takes 80 percent of the field width and 62 percent of its height, but never
        // less than 80 by 60.
        if (e.ShowIcon && option is not null)
            stack.Children.Add(Preview(option, Math.Max(80, e.Width * _design!.Width * 0.8), Math.Max(60, e.Height * _design.Height * 0.62)));
        var label = Label(e, text, LabelColor(e));
        label.TextAlignment = TextAlignment.Center;
        label.TextWrapping = TextWrapping.NoWrap;
        stack.Children.Add(label);
        // The element's option id goes to Start as the command parameter.
        var button = ButtonWith(e, stack, _data.Start, e.Option);
        // A field whose option is not in the data is drawn faded, but it still carries the Start
        // command.
        if (option is null) button.Opacity = 0.45;
        return button;
    }

    /// <summary>
    /// The image is bound to the option's Preview property instead of reading it once, so a later
    /// value reaches the card when the option reports the change.
    /// </summary>
    private static Control Preview(StartOption option, double width, double height) => new Border
    {
        Width = width, Height = height, CornerRadius = new CornerRadius(10), ClipToBounds = true,
        HorizontalAlignment = HorizontalAlignment.Center,
        Child = new Image
        {
            Stretch = Stretch.Uniform,
            [!Image.SourceProperty] = new Avalonia.Data.Binding("Preview") { Source = option },
        },
    };

    private Control BuildCards(StartElement e)
    {
        // Without its own fill the cards use the theme's surface colour and text colour; with a
        // fill the text colour is chosen to be readable on it.
        var theme = StartScreenTheme.From(_design!);
        var pane = e.Fill ?? theme.Surface;
        var label = e.Color ?? (e.Fill is null ? theme.Text : StartColor.ReadableOn(pane));
        // Math.Max(1, …) keeps a zero-height field from dividing by zero.
        var ratio = e.Width * _design!.Width / Math.Max(1, e.Height * _design.Height);
        var stack = new BalancedRowsPanel { MaxPerRow = CardsPerRow(_data!.Options.Count, ratio) };
        foreach (var option in _data.Options)
        {
            // Each card is built at fixed sizes (a 240×180 preview, a 24 point title); the Viewbox
            // below scales the whole set uniformly into the field.
            var content = new StackPanel { Spacing = 14 };
            content.Children.Add(Preview(option, 240, 180));
            var text = new StackPanel { Spacing = 2 };
            var title = Label(e, option.Label, label, 24);
            title.TextAlignment = TextAlignment.Center;
            text.Children.Add(title);
            if (option.HasHint)
                text.Children.Add(new TextBlock
                {
                    Text = option.Hint, FontSize = 15, Foreground = Brush(label), Opacity = 0.75,
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
            content.Children.Add(text);
            Button button = new()
            {
                Template = PlainTemplate, Margin = new Thickness(12), Padding = new Thickness(18, 18, 18, 16),
                Content = content,
                Background = Brush(pane, e.Opacity / 100d),
                BorderBrush = Brush(e.BorderColor ?? _design.AccentColor, 0.45),
                BorderThickness = new Thickness(Math.Max(1, e.BorderWidth)),
                CornerRadius = new CornerRadius(20),
                Command = IsEditing ? null : _data.Start, CommandParameter = option.Id,
                FocusAdorner = null,
                RenderTransformOrigin = RelativePoint.Center,
            };
            button.Classes.Add("startDesign");
            stack.Children.Add(button);
        }
        // MaxHeight keeps the scaled card set inside the element height.
        return new Viewbox
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
            Child = stack, MaxHeight = e.Height * _design.Height,
        };
    }

    /// <summary>Höchstzahl der Karten je Reihe, bei der die Karten im Feld am größten werden.</summary>
    public static int CardsPerRow(int count, double ratio)
    {
        // For each row limit from 1 to the option count clamped to 1..8, the number of columns
        // comes from BalancedRowsPanel.Columns and the row count is the ceiling of count over
        // columns (5 cards in 3 columns gives (5+2)/3 = 2 rows).
        var best = 1;
        var bestShare = 0.0;
        for (var max = 1; max <= Math.Clamp(count, 1, 8); max++)
        {
            var per = BalancedRowsPanel.Columns(count, max);
            var total = (count + per - 1) / per;
            // The share is the smaller of the field ratio divided by columns times 300 and one
            // over rows times 290, so the tighter of width and height decides.
            var share = Math.Min(ratio / (per * 300), 1d / (total * 290));
            // A limit replaces the best only when it is larger by more than 1e-9, so ties keep the
            // smaller limit.
            if (share > bestShare + 1e-9) (best, bestShare) = (max, share);
        }
        return best;
    }

    private Control BuildTask(StartElement e)
    {
        // Without a task, editing shows a sample sentence and operation an empty label.
        var text = _data!.Task ?? (IsEditing ? "Macht ein Foto, auf dem alle in der Luft sind!" : "");
        var label = Label(e, text, "#2B2520");
        label.TextAlignment = TextAlignment.Left;
        label.FontSize = 27;
        // Only the last task element built is remembered for in-place updates.
        _taskText = label;
        // The button asks the data for another task; in editing it has no command.
        Button next = new()
        {
            Template = PlainTemplate,
            Background = Brushes.Transparent, BorderBrush = Brush("#2B2520", 0.35), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(28), Padding = new Thickness(24, 16),
            Command = IsEditing ? null : _data.NextTask,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(28, 0, 0, 0),
            FocusAdorner = null,
            Content = new TextBlock { Text = "Andere Aufgabe", FontSize = 18, FontWeight = FontWeight.Medium, Foreground = Brush("#2B2520") },
        };
        next.Classes.Add("startDesign");
        Grid.SetColumn(next, 1);
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center, Spacing = 2,
                    Children =
                    {
                        new TextBlock { Text = "Eure Fotoaufgabe", FontFamily = StartFonts.Family("handschrift"), FontSize = 38, Foreground = Brush("#9A7442") },
                        label,
                    },
                },
                next,
            },
        };
        // The task card is built 800 wide and scaled as a whole; ClipToBounds false keeps its
        // shadow from being cut off at the Viewbox edge.
        return new Viewbox
        {
            Stretch = Stretch.Uniform, ClipToBounds = false,
            Child = new Border
            {
                Width = 800,
                Background = Brush(e.Fill ?? "#FBF8F1"), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(36, 22, 28, 22),
                BoxShadow = BoxShadows.Parse("0 14 34 0 #66000000"),
                Child = grid,
            },
        };
    }

    private void OnDataChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only changes to Task matter here, and only while a design and data are shown.
        if (args.PropertyName != nameof(StartScreenData.Task) || _data is not { } data || _design is not { } design)
            return;
        // If there is no task label to update, or the task became null, the whole canvas is
        // rebuilt through Show, which also subscribes again.
        if (_taskText is not null && data.Task is not null)
            _taskText.Text = data.Task; // nicht neu aufbauen, Knopf behält den Fokus
        else
            Show(design, data);
    }

    /// <summary>Lädt ein Bild aus dem Ordner der Veranstaltung, verkleinert und zwischengespeichert.</summary>
    private Bitmap? ImageFor(string? file)
    {
        // Null names, or a call before data exists, give no image. Failed loads are not cached, so
        // the file is tried again on every call.
        if (file is null || _data is null) return null;
        if (_images.TryGetValue(file, out var cached))
            return cached;
        var bitmap = LoadFile(_data.AssetsFolder, file, 1600);
        return bitmap is null ? null : _images[file] = bitmap;
    }

    private static Bitmap? LoadFile(string folder, string file, int maxWidth)
    {
        // Nur gültige Bildnamen, damit kein Name über den Ordner hinausgreift.
        if (!EventSettings.IsImageFileName(file))
            return null;
        // Path.Combine with the event's assets folder; the name check above runs first.
        var path = Path.Combine(folder, file);
        if (!File.Exists(path))
            return null;
        try
        {
            // SKCodec reads the image header, which gives the width without decoding the whole
            // picture.
            using (var codec = SkiaSharp.SKCodec.Create(path))
            {
                // A null codec means the format could not be read, and the caller gets no image.
                if (codec is null) return null;
                // Kleine Bilder unverändert laden, größere verkleinert dekodieren.
                if (codec.Info.Width <= maxWidth)
                    using (var stream = File.OpenRead(path))
                        return new Bitmap(stream);
            }
            // Wider images are decoded straight to maxWidth, so a large photo never sits in memory
            // at full size.
            using var decode = File.OpenRead(path);
            return Bitmap.DecodeToWidth(decode, maxWidth, BitmapInterpolationMode.HighQuality);
        }
        catch (Exception ex)
        {
            // Any read or decode error is logged and treated like a missing file.
            App.LogError(ex);
            return null;
        }
    }

    private void FreeImages()
    {
        // Disposes every cached bitmap; later calls to ImageFor load the files again.
        foreach (var bitmap in _images.Values) bitmap.Dispose();
        _images.Clear();
        (_backgroundImage.Source as Bitmap)?.Dispose();
        _backgroundImage.Source = null;
        _loadedBackground = null;
    }

    /// <summary>
    /// A bare ContentPresenter replaces the theme's button template and only mirrors the button's
    /// background, border, corner radius, content and padding, so the look of every start-screen
    /// button comes from those properties alone.
    /// </summary>
    private static readonly FuncControlTemplate<Button> PlainTemplate = new((button, _) =>
        new Avalonia.Controls.Presenters.ContentPresenter
        {
            [!Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty] = button[!Panel.BackgroundProperty],
            [!Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty] = button[!Button.BorderBrushProperty],
            [!Avalonia.Controls.Presenters.ContentPresenter.BorderThicknessProperty] = button[!Button.BorderThicknessProperty],
            [!Avalonia.Controls.Presenters.ContentPresenter.CornerRadiusProperty] = button[!Button.CornerRadiusProperty],
            [!Avalonia.Controls.Presenters.ContentPresenter.ContentProperty] = button[!Button.ContentProperty],
            [!Avalonia.Controls.Presenters.ContentPresenter.PaddingProperty] = button[!Button.PaddingProperty],
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        });
}
