using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Fotobox.App.Views;

public partial class StartScreenEditorView : UserControl
{
  /// <summary>Items-Panel der Zeichenfläche: Elemente liegen frei positioniert auf einem Canvas.</summary>
  private static readonly FuncTemplate<Panel?> CanvasItemsPanel = new(() => new Canvas());

  /// <summary>Items-Panel der Paletten: Einträge brechen zeilenweise um.</summary>
  private static FuncTemplate<Panel?> CreateWrapItemsPanel() => new(() => new WrapPanel());

  /// <summary>Vorlage für ein Element auf der Zeichenfläche.</summary>
  private FuncDataTemplate<object> CreateCanvasItemTemplate() => new((_, _) => BuildCanvasItem());

  /// <summary>
  /// Ein Element auf der Zeichenfläche: verschiebbare Fläche mit Auswahlrahmen
  /// und acht Griffen zum Ändern der Größe, die nur bei Auswahl sichtbar sind.
  /// </summary>
  private Panel BuildCanvasItem()
  {
    var item = new Panel
    {
      Background = Brushes.Transparent,
      Cursor = new Cursor(StandardCursorType.SizeAll),
    };
    item.Bind(Layoutable.WidthProperty, new Binding("PixelWidth"));
    item.Bind(Layoutable.HeightProperty, new Binding("PixelHeight"));
    item.PointerPressed += OnItemPressed;
    item.PointerMoved += OnItemMoved;
    item.PointerReleased += OnItemReleased;
    item.PointerCaptureLost += OnItemCaptureLost;

    var frame = new Rectangle { IsHitTestVisible = false };
    frame.Classes.Add("frame");
    frame.BindClass("selected", new Binding("IsSelected"), null);
    item.Children.Add(frame);

    var handles = new Panel();
    handles.Bind(IsVisibleProperty, new Binding("IsSelected"));
    handles.Children.Add(CreateHandle("Top", HorizontalAlignment.Center, VerticalAlignment.Top, StandardCursorType.TopSide));
    handles.Children.Add(CreateHandle("Bottom", HorizontalAlignment.Center, VerticalAlignment.Bottom, StandardCursorType.BottomSide));
    handles.Children.Add(CreateHandle("Left", HorizontalAlignment.Left, VerticalAlignment.Center, StandardCursorType.LeftSide));
    handles.Children.Add(CreateHandle("Right", HorizontalAlignment.Right, VerticalAlignment.Center, StandardCursorType.RightSide));
    handles.Children.Add(CreateHandle("TopLeft", HorizontalAlignment.Left, VerticalAlignment.Top, StandardCursorType.TopLeftCorner));
    handles.Children.Add(CreateHandle("TopRight", HorizontalAlignment.Right, VerticalAlignment.Top, StandardCursorType.TopRightCorner));
    handles.Children.Add(CreateHandle("BottomLeft", HorizontalAlignment.Left, VerticalAlignment.Bottom, StandardCursorType.BottomLeftCorner));
    handles.Children.Add(CreateHandle("BottomRight", HorizontalAlignment.Right, VerticalAlignment.Bottom, StandardCursorType.BottomRightCorner));
    item.Children.Add(handles);

    return item;
  }

  /// <summary>Ein Griff zum Ändern der Größe; das Tag nennt die gezogene Kante bzw. Ecke.</summary>
  private Border CreateHandle(string tag, HorizontalAlignment horizontal, VerticalAlignment vertical, StandardCursorType cursor)
  {
    var handle = new Border
    {
      Tag = tag,
      HorizontalAlignment = horizontal,
      VerticalAlignment = vertical,
      Cursor = new Cursor(cursor),
    };
    handle.Classes.Add("handle");
    handle.PointerPressed += OnHandlePressed;
    return handle;
  }

  /// <summary>Vorlage für einen Knopf-Eintrag, der sich selbst an den Befehl des Editors übergibt.</summary>
  private static FuncDataTemplate<object> CreateButtonEntryTemplate() => new((_, _) =>
  {
    var button = new Button();
    button.Classes.Add("ghost");
    button.Classes.Add("small");
    button.Bind(ContentControl.ContentProperty, new Binding("Label") { StringFormat = "Knopf: {0}" });
    button.Bind(Button.CommandParameterProperty, new Binding());
    button.Bind(Button.CommandProperty, new Binding("DataContext.AddOptionCommand")
    {
      RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
    });
    return button;
  });
}
