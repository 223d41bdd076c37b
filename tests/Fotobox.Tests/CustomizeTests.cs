/*
 * Tests image customisation on solid-colour SkiaSharp bitmaps: colour grading compared against the
 * same grading exported as a cube LUT, chroma keying onto a background, and placing props on a
 * canvas. It also tests the start-screen editor by sending mouse input to a headless Avalonia
 * window. The pixel tests build their inputs with Filled and compare colours with Near. The editor
 * test runs inside HeadlessFotobox.Run, so the window, its layout and the simulated input are all
 * processed through the UI dispatcher.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fotobox.App;
using Fotobox.App.Media;
using Fotobox.App.ViewModels;
using Fotobox.App.Views;
using Fotobox.Core.Media;
using SkiaSharp;
using Xunit;

namespace Fotobox.Tests;

/// <summary>Grading, Green Screen, Requisiten und der Editor der Startseite.</summary>
public sealed class CustomizeTests
{
    /// <summary>
    /// Returns a new bitmap with every pixel set to one colour; where a test holds the result, it
    /// disposes it with using.
    /// </summary>
    private static SKBitmap Filled(int width, int height, SKColor color)
    {
        var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        return bitmap;
    }

    /// <summary>
    /// Compares only red, green and blue, so alpha is ignored. Each channel may differ by up to the
    /// tolerance, e.g. an expected red of 150 with tolerance 1 accepts 149 to 151.
    /// </summary>
    private static void Near(SKColor expected, SKColor actual, int tolerance)
    {
        Assert.InRange(actual.Red, expected.Red - tolerance, expected.Red + tolerance);
        Assert.InRange(actual.Green, expected.Green - tolerance, expected.Green + tolerance);
        Assert.InRange(actual.Blue, expected.Blue - tolerance, expected.Blue + tolerance);
    }

    [Fact]
    public void GradingFollowsItsSlidersAndMatchesItsCubeExport()
    {
        using var photo = Filled(64, 48, new SKColor(150, 90, 60));
        // Saturation -100 should leave no colour, and a positive exposure should brighten.
        var grading = new Grading { Exposure = 0.5, Saturation = -100 };

        using var graded = GradingRenderer.Apply(photo, grading);
        var pixel = graded.GetPixel(10, 10);
        // A spread of 0 or 1 between the largest and smallest channel counts as grey, which allows
        // for one step of rounding.
        Assert.InRange(Math.Max(pixel.Red, Math.Max(pixel.Green, pixel.Blue)) - Math.Min(pixel.Red, Math.Min(pixel.Green, pixel.Blue)), 0, 1); // grau
        Assert.True(GradingMath.Luminance(pixel.Red, pixel.Green, pixel.Blue) > GradingMath.Luminance(150, 90, 60)); // heller
        Assert.Equal(new SKColor(150, 90, 60), photo.GetPixel(10, 10)); // das Original bleibt

        // Exports the same grading as cube text, parses it, and applies it to the untouched photo.
        // The two results must agree within one step, so the live renderer and the exported LUT
        // cannot drift apart.
        using var viaCube = LutRenderer.Apply(photo, new PreparedLut(CubeLut.Parse(GradingMath.CubeText(grading, "Test"))), 1);
        Near(viaCube.GetPixel(10, 10), pixel, 1);

        // Vignette dunkelt die Ecken, die Mitte bleibt.
        using var vignetted = GradingRenderer.Apply(photo, new Grading { Vignette = 80 });
        // The corner starts at red 150, so a value below 140 shows the corner was darkened.
        Assert.True(vignetted.GetPixel(0, 0).Red < 140);
        // (32, 24) is the centre of the 64×48 photo and must keep its colour within one step.
        Near(new SKColor(150, 90, 60), vignetted.GetPixel(32, 24), 1);
    }

    [Fact]
    public void ChromaKeyReplacesTheKeyColourWithTheBackground()
    {
        // The photo is filled with the key green, except for a skin-coloured square covering x
        // 30–49 and y 20–39.
        using var photo = Filled(80, 60, new SKColor(0, 177, 64));
        using (var canvas = new SKCanvas(photo))
        using (var skin = new SKPaint { Color = new SKColor(220, 170, 140) })
            canvas.DrawRect(30, 20, 20, 20, skin);
        // The background is 300×100, a different size and shape from the 80×60 photo, yet the
        // result must keep the photo's size.
        using var background = Filled(300, 100, new SKColor(20, 40, 200));

        using var keyed = ChromaKey.Composite(photo, background, EffectsService.KeySettings(new Fotobox.Core.AppSettings()));

        Assert.Equal((80, 60), (keyed.Width, keyed.Height));
        // (5, 5) lies in the key green, so it shows the background; (40, 30) lies inside the
        // square and must keep the skin colour within 2.
        Near(new SKColor(20, 40, 200), keyed.GetPixel(5, 5), 1);
        Near(new SKColor(220, 170, 140), keyed.GetPixel(40, 30), 2);
    }

    [Fact]
    public void PlacedPropsLandOnThePhoto()
    {
        using var surface = SKSurface.Create(new SKImageInfo(400, 300));
        surface.Canvas.Clear(SKColors.White);
        // Positions are fractions of the 400×300 canvas. The resolver returns a bitmap only for
        // "eigen.png", so the sunglasses must be drawn without it.
        Props.Apply(surface.Canvas, 400, 300,
            [new PlacedProp("sonnenbrille", 0.5, 0.5, 0.5), new PlacedProp("eigen.png", 0.15, 0.2, 0.1)],
            id => id == "eigen.png" ? Filled(20, 20, SKColors.Red) : null);
        using var image = surface.Snapshot();
        using var result = SKBitmap.FromImage(image);

        Assert.True(result.GetPixel(150, 150).Red < 80);   // das linke Glas der Brille
        // 0.15 × 400 and 0.2 × 300 both give 60, so (60, 60) is where the custom red image sits.
        Assert.Equal(SKColors.Red, result.GetPixel(60, 60)); // das eigene Bild
        Assert.Equal(SKColors.White, result.GetPixel(390, 290));
        Assert.Contains(Props.All, p => p.Id == "sonnenbrille");
        // 0x89 0x50 are the first two bytes of the PNG signature.
        Assert.Equal([0x89, 0x50], Props.RenderPng("krone", 120)[..2]);
    }

    [Fact]
    public Task StartScreenEditorMovesOnBodyDragAndResizesOnHandleDrag() => HeadlessFotobox.Run(services =>
    {
        // Snapping is off so that a drag moves the item by exactly the pointer offset.
        var editor = new StartScreenEditorViewModel(services, (1920, 1080), () => { }) { SnapEnabled = false };
        var view = new StartScreenEditorView { DataContext = editor };
        var window = new Window { Width = 1600, Height = 1000, Content = view };
        window.Show();
        // Pending dispatcher jobs and layout must run before the board can be found and its
        // coordinates translated.
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();

        var board = view.GetVisualDescendants().OfType<Canvas>().Single(c => c.Name == "Board");
        // Das kleinste Element liegt obenauf; seine Mitte fasst niemand anderes.
        var item = editor.Items.OrderBy(i => i.PixelWidth * i.PixelHeight).First();
        var model = item.Model;
        (double x, double y, double width) = (model.X, model.Y, model.Width);
        // Converts a point on the board into window coordinates, which is what the simulated mouse
        // calls take.
        Point At(double bx, double by) => board.TranslatePoint(new Point(bx, by), window)!.Value;

        // Presses at the item's centre, so the press hits its body and the drag moves it rather
        // than resizing it.
        var from = new Point(item.Left + item.PixelWidth / 2, item.Top + item.PixelHeight / 2);
        window.MouseDown(At(from.X, from.Y), MouseButton.Left);
        window.MouseMove(At(from.X - 60, from.Y + 40));
        window.MouseUp(At(from.X - 60, from.Y + 40), MouseButton.Left);
        Assert.Same(item, editor.Selected);
        // Model positions are fractions of the board, so moving 60 px to the left lowers X by 60 /
        // BoardWidth.
        Assert.Equal(x - 60.0 / editor.BoardWidth, model.X, 3);
        Assert.Equal(y + 40.0 / editor.BoardHeight, model.Y, 3);
        Assert.Equal(width, model.Width, 6);

        // Lays the window out again so the handle is found at the item's moved position.
        window.UpdateLayout();
        // The middle of the right edge is the resize handle.
        var handle = new Point(item.Left + item.PixelWidth, item.Top + item.PixelHeight / 2);
        window.MouseDown(At(handle.X, handle.Y), MouseButton.Left);
        window.MouseMove(At(handle.X + 80, handle.Y));
        window.MouseUp(At(handle.X + 80, handle.Y), MouseButton.Left);
        // The width grows by 80 / BoardWidth while X keeps its value from the first drag, so a
        // resize keeps the left edge in place.
        Assert.Equal(width + 80.0 / editor.BoardWidth, model.Width, 3);
        Assert.Equal(x - 60.0 / editor.BoardWidth, model.X, 3);
        window.Close();
        editor.OnClosed();
        return Task.CompletedTask;
    });
}
