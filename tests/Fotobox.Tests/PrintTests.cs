/*
 * Tests printing and layout rendering through a real AppServices with its own database and folder.
 * Photos are solid-color JPEGs, so a rendered sheet is checked by sampling one pixel per field
 * with a tolerance for JPEG loss. Covers collage and strip presets with strip export, the print
 * queue working with the print quota, a test page, and a PNG design whose transparent holes become
 * photo fields. Printing.TestPrinter replaces the print call; with SpoolerStandIn.Print each
 * printed copy shows up as a file in the given folder.
 */
using Fotobox.App;
using Fotobox.App.Printing;
using Fotobox.App.ViewModels;
using Fotobox.Core;
using Fotobox.Core.Layouts;
using SkiaSharp;
using Xunit;

namespace Fotobox.Tests;

/// <summary>Drucken und Layouts, so wie AppServices die Teile verbindet; gedruckt wird auf dem Stellvertreter aus stubs/.</summary>
public sealed class PrintTests : TestFolder
{
    /// <summary>
    /// Database and photo folder both sit in the test's own folder.
    /// </summary>
    private AppServices Services() => new(Path.Combine(Folder, "fotobox.db"), Folder);

    /// <summary>Ein einfarbiges Foto, wie es aus der Kamera käme.</summary>
    private string Photo(string name, SKColor color)
    {
        var path = Path.Combine(Folder, name);
        // Landscape 3:2 like a camera image; only its color matters.
        using var bitmap = new SKBitmap(1200, 800);
        bitmap.Erase(color);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    private static void AssertColor(SKColor expected, SKColor actual)
    {
        // ±40 per channel absorbs JPEG compression and resampling.
        Assert.InRange(actual.Red, expected.Red - 40, expected.Red + 40);
        Assert.InRange(actual.Green, expected.Green - 40, expected.Green + 40);
        Assert.InRange(actual.Blue, expected.Blue - 40, expected.Blue + 40);
    }

    [Fact]
    public void CollageAndStripSheetAreRenderedFromThePhotos()
    {
        using var services = Services();
        var settings = services.Settings.Load();
        // The sheet size depends on the print format chosen in settings.
        var format = PrintFormats.ById(settings.PrintFormat);
        SKColor[] colors = [SKColors.Red, SKColors.Lime, SKColors.Blue, SKColors.Yellow];
        var photos = colors.Select((c, i) => Photo($"foto{i}.jpg", c)).ToList();

        // One collage and one strip preset, so both single-area and multi-area sheets are
        // rendered.
        foreach (var layout in new[] { LayoutPresets.Three, LayoutPresets.StripThree })
        {
            var sheetPath = Path.Combine(Folder, layout.Id + ".jpg");
            LayoutRenderer.RenderToFile(services.Layouts.Input(layout, photos, settings, DateTime.Today), sheetPath);

            using var sheet = SKBitmap.Decode(sheetPath);
            // The decoded file must have exactly the size CanvasSize computes for layout and
            // format.
            Assert.Equal(LayoutRenderer.CanvasSize(layout, format), (sheet.Width, sheet.Height));
            // In der Mitte jedes Feldes liegt sein Foto, in jedem Streifen.
            foreach (var area in LayoutRenderer.RelativeAreas(layout, format))
            {
                // Areas and fields are fractions; the field center is mapped into the area, then
                // onto the sheet, e.g. area Left 0 and Width 0.5 with a field X 0.1 and Width 0.4
                // gives 0.15 of the sheet width.
                for (var slot = 0; slot < layout.Slots.Count; slot++)
                {
                    var field = layout.Slots[slot];
                    var x = (area.Left + (float)(field.X + field.Width / 2) * area.Width) * sheet.Width;
                    var y = (area.Top + (float)(field.Y + field.Height / 2) * area.Height) * sheet.Height;
                    // PhotoFor maps a slot to a photo index, so the expected color follows that
                    // mapping instead of the slot number.
                    AssertColor(colors[layout.PhotoFor(slot)], sheet.GetPixel((int)x, (int)y));
                }
            }

            if (layout.Strip)
            {
                using var strip = SKBitmap.Decode(StripExport.Save(sheetPath, layout, format));
                // The exported strip is more than twice as tall as wide.
                Assert.True(strip.Height > 2 * strip.Width);
            }
        }
    }

    [Fact]
    public async Task PrintQueueTakesFromTheQuotaPrintsOnTheStandInAndRetriesAFailedJob()
    {
        using var services = Services();
        var printer = Path.Combine(Folder, "Drucker");
        // Printing is on with a quota of three copies.
        services.Settings.Update(s =>
        {
            s.PrintEnabled = true;
            s.PrintQuotaEnabled = true;
            s.PrintQuotaLimit = 3;
        });
        services.Printing.TestPrinter = SpoolerStandIn.Print(printer);
        var sheet = Photo("Collage.jpg", SKColors.Red);
        // Sheet, shown file and print file are the same JPEG here.
        var entry = new ResultEntry(0, sheet, sheet, ResultKind.Photo, Composed: true, Strip: false, DateTime.Now);

        // Two copies produce two files in the printer folder and leave one of three.
        var result = await services.PrintResultAsync(entry, 2, services.Settings.Load());
        Assert.True(result.Printed);
        Assert.Equal(2, Directory.GetFiles(printer).Length);
        Assert.Equal(1, services.RemainingPrints());

        // Der Drucker klemmt: der Auftrag wartet, seine Abzüge bleiben für ihn reserviert.
        services.Printing.TestPrinter = job => new PrintResult(false, "Drucken fehlgeschlagen: Papierstau", job.PrintFile) { Retry = true };
        // The failing printer returns Retry, so the job is queued instead of sent, and its one
        // copy stays reserved: nothing remains.
        result = await services.PrintResultAsync(entry, 1, services.Settings.Load());
        Assert.False(result.Sent);
        Assert.Single(services.PrintQueue.Store.All());
        Assert.Equal(0, services.RemainingPrints());

        // Der nächste Lauf des Workers druckt ihn.
        services.Printing.TestPrinter = SpoolerStandIn.Print(printer);
        // ResendDueAsync reports one job printed; the queue empties and a third file appears.
        Assert.Equal(1, await services.PrintQueue.ResendDueAsync());
        Assert.Empty(services.PrintQueue.Store.All());
        Assert.Equal(3, Directory.GetFiles(printer).Length);
        // The reserved copy is now really used, so the stored quota has none left.
        Assert.Equal(0, PrintQuota.Remaining(services.Settings.Load(), DateTime.Now));

        // Aufgebraucht: nichts geht mehr an den Drucker.
        result = await services.PrintResultAsync(entry, 1, services.Settings.Load());
        // With the quota used up the job is not sent and no new file appears.
        Assert.False(result.Sent);
        Assert.Equal(3, Directory.GetFiles(printer).Length);
    }

    [Fact]
    public async Task TestPageGoesToTheStandIn()
    {
        using var services = Services();
        var printer = Path.Combine(Folder, "Drucker");
        services.Printing.TestPrinter = SpoolerStandIn.Print(printer);

        // The test page goes through the same TestPrinter, and its file name contains _Testdruck_.
        var result = await services.Printing.PrintTestPageAsync(services.Settings.Load(), Folder);
        Assert.True(result.Printed);
        Assert.Contains("_Testdruck_", Path.GetFileName(Assert.Single(Directory.GetFiles(printer))));
    }

    [Fact]
    public void TransparentFieldsOfAPngLayoutAreFoundAndFilledWithPhotos()
    {
        using var services = Services();
        var format = PrintFormats.ById("10x15");
        // The long side as width makes the design landscape.
        var (width, height) = (format.LongPixels, format.ShortPixels);
        // SKRectI takes left, top, right and bottom, so each hole is 750 × 850 pixels.
        SKRectI[] holes = [new(100, 150, 850, 1000), new(990, 150, 1740, 1000)];
        var png = Path.Combine(Folder, "Hochzeit Anna.png");
        using (var design = new SKBitmap(width, height))
        {
            using var canvas = new SKCanvas(design);
            canvas.Clear(SKColors.White);
            // The Clear blend mode leaves fully transparent pixels where the rectangles are drawn.
            using var punch = new SKPaint { BlendMode = SKBlendMode.Clear };
            foreach (var hole in holes) canvas.DrawRect(hole, punch);
            using var data = design.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(png, data.ToArray());
        }

        var import = services.Layouts.ImportCustomLayout(png, "10x15");
        var layout = import.Layout;
        Assert.False(import.Placed);
        Assert.Equal(2, layout.Fields.Count);
        // Fields sorted by X pair with the holes left to right; the allowances cover the border
        // growth the analyzer adds around each field.
        foreach (var (field, hole) in layout.Fields.OrderBy(f => f.X).Zip(holes))
        {
            Assert.InRange(field.X, hole.Left / (double)width - 0.02, hole.Left / (double)width + 0.02);
            Assert.InRange(field.Width, hole.Width / (double)width - 0.03, hole.Width / (double)width + 0.03);
        }

        var photos = new[] { Photo("rot.jpg", SKColors.Red), Photo("blau.jpg", SKColors.Blue) };
        var target = Path.Combine(Folder, "eigen.jpg");
        // The imported layout is turned into a template and rendered like a preset.
        LayoutRenderer.RenderToFile(services.Layouts.Input(layout.ToTemplate(), photos, services.Settings.Load(), DateTime.Today), target);
        using var sheet = SKBitmap.Decode(target);
        // Sample points are hole centers, e.g. ((100+850)/2, (150+1000)/2) = (475, 575), scaled
        // from design pixels to the rendered sheet.
        AssertColor(SKColors.Red, sheet.GetPixel(sheet.Width * 475 / width, sheet.Height * 575 / height));
        AssertColor(SKColors.Blue, sheet.GetPixel(sheet.Width * 1365 / width, sheet.Height * 575 / height));
        // This point lies between the holes and below them, where the white design must stay.
        AssertColor(SKColors.White, sheet.GetPixel(sheet.Width * 920 / width, sheet.Height * 1120 / height));
    }
}
