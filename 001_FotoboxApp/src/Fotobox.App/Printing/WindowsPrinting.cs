using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Fotobox.Core;

namespace Fotobox.App.Printing;

/// <summary>
/// Talks to Windows printers natively: queue discovery via winspool.drv,
/// photo output via System.Drawing — no Avalonia rasterizing the image on its way to the spooler.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsPrinting
{
    /// <summary>Windows' PRINTER_ATTRIBUTE_WORK_OFFLINE bit — set while the printer is switched off.</summary>
    private const uint PrinterAttributeWorkOffline = 0x00000400;
    private const uint PrinterStatusOffline = 0x00000080;

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetPrinter(IntPtr handle, int level, IntPtr buffer, int size, out int needed);

    /// <summary>
    /// Every installed printer queue with its driver and offline state,
    /// read from the level-2 printer information.
    /// </summary>
    public static IReadOnlyList<PrinterQueue> Queues() =>
        PrinterSettings.InstalledPrinters.Cast<string>()
            .Select(name =>
            {
                var (driver, offline) = QueueInfo(name);
                return new PrinterQueue(name, driver, offline);
            })
            .ToList();

    /// <summary>Driver and offline state of a queue — read without a connection query.</summary>
    private static (string Driver, bool Offline) QueueInfo(string name)
    {
        // A queue that cannot be opened is listed with no driver and as online rather than
        // dropped.
        if (!OpenPrinter(name, out var handle, IntPtr.Zero)) return ("", false);
        var buffer = IntPtr.Zero;
        try
        {
            // The first call only asks for the buffer size. Its false result is expected here and
            // is deliberately ignored.
            GetPrinter(handle, 2, IntPtr.Zero, 0, out var needed);
            // Zero means the spooler gave no size, so the queue is treated like one that could not
            // be opened.
            if (needed <= 0) return ("", false);
            buffer = Marshal.AllocHGlobal(needed);
            if (!GetPrinter(handle, 2, buffer, needed, out _)) return ("", false);
            var info = Marshal.PtrToStructure<PrinterInfo2>(buffer);
            var offline = (info.Attributes & PrinterAttributeWorkOffline) != 0 ||
                          (info.Status & PrinterStatusOffline) != 0;
            return (Marshal.PtrToStringUni(info.pDriverName) ?? "", offline);
        }
        finally
        {
            // Runs on every path after a successful OpenPrinter, so the handle is always closed
            // and the buffer freed if allocated.
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// Fields must keep exactly this order and these types. PtrToStructure reads them sequentially,
    /// so any change shifts Attributes and Status onto the wrong values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo2
    {
        public IntPtr pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment,
            pLocation, pDevMode, pSepFile, pPrintProcessor, pDatatype, pParameters,
            pSecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs,
            AveragePPM;
    }

    /// <summary>Available paper sizes as the printer's driver reports them.</summary>
    public static IReadOnlyList<DriverPaper> Papers(string printer)
    {
        var settings = new PrinterSettings { PrinterName = printer };
        if (!settings.IsValid) return new List<DriverPaper>();
        return settings.PaperSizes.Cast<PaperSize>()
            .Select(p => new DriverPaper(p.PaperName, p.Width, p.Height))
            .ToList();
    }

    /// <param name="model">The printer model behind this queue, if known.</param>
    /// <returns><c>true</c> if the driver's strip paper was used; <c>false</c> if the print ran without it.</returns>
    public static bool Print(string imagePath, string printer, PrintFormat format, int copies,
        PrinterModel? model = null, bool stripPaper = false)
    {
        // The image is decoded from an in-memory copy, so the file stays unlocked.
        // Image.FromStream needs its stream for the image's lifetime, and data is disposed after
        // photo.
        using var data = new MemoryStream(File.ReadAllBytes(imagePath));
        using var photo = Image.FromStream(data);
        using var doc = new PrintDocument();
        doc.DocumentName = "Fotobox";
        doc.PrinterSettings.PrinterName = printer;
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException("Drucker „" + printer + "“ ist nicht erreichbar.");

        var papers = doc.PrinterSettings.PaperSizes.Cast<PaperSize>().ToList();
        var driverPapers = papers.Select(p => new DriverPaper(p.PaperName, p.Width, p.Height)).ToList();

        // The driver's own strip paper: the printer cuts the sheet itself,
        // so one page comes out of the drawer as two ready strips.
        var strips = stripPaper ? PrintFormats.MatchStripPaper(driverPapers) : null;
        // Strip paper wins when requested and found. Otherwise the paper for the format is used,
        // and without either the print stops with an explanatory message.
        var match = strips ??
                    PrintFormats.MatchPaper(format, driverPapers) ??
                    throw new InvalidOperationException(PrinterModels.MissingPaper(printer, model, format, driverPapers));
        // match was built from this same list, so First always finds its PaperSize.
        var paper = papers.First(p => p.PaperName == match.Name && p.Width == match.Width && p.Height == match.Height);

        doc.DefaultPageSettings.PaperSize = paper;
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

        // Orientation: match portrait/landscape of the paper.
        var landscape = photo.Width > photo.Height;
        // Landscape only when photo and paper orientation differ. For example, a wide photo on
        // tall paper turns the page.
        doc.DefaultPageSettings.Landscape = landscape == (paper.Width > paper.Height) ? false : true;
        doc.OriginAtMargins = false;

        // Copies is a short. Clamping avoids wraparound on the cast and turns 0 or negative counts
        // into one copy.
        doc.PrinterSettings.Copies = (short)Math.Clamp(copies, 1, short.MaxValue);
        // Prints without the progress dialog of the default controller.
        doc.PrintController = new StandardPrintController();
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            using var attrs = new ImageAttributes();
            // Mirror at the image border, so resampling does not blend a light seam into the edge.
            attrs.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
            // Pixels, so the GetDeviceCaps values below can be used unchanged.
            g.PageUnit = GraphicsUnit.Pixel;

            // The whole physical page, shifted by the unprintable margin so the photo reaches the paper edge.
            var (physWidth, physHeight, offX, offY) = PhysicalPage(g);
            // With OriginAtMargins false, the origin sits at the printable area's corner. Drawing
            // from the negative offset covers the whole sheet, and the parts beyond the paper are
            // clipped.
            var dest = new Rectangle(-offX, -offY, physWidth, physHeight);
            // Cover-fit: keep aspect ratio, crop overflow (avoids stretching).
            var (sx, sy, sw, sh) = PrintFormats.CoverCrop(photo.Width, photo.Height, physWidth, physHeight);
            g.DrawImage(photo, dest, sx, sy, sw, sh, GraphicsUnit.Pixel, attrs);
            // One page only; repeated output comes from Copies in the driver.
            e.HasMorePages = false;
        };
        doc.Print();
        // False also when strip paper was requested but the driver had none.
        return strips is not null;
    }

    /// <summary>
    /// Physical page size and the offset of the printable area, in device pixels.
    /// </summary>
    private static (int Width, int Height, int OffsetX, int OffsetY) PhysicalPage(Graphics graphics)
    {
        var hdc = graphics.GetHdc();
        try
        {
            return (GetDeviceCaps(hdc, PhysicalWidth), GetDeviceCaps(hdc, PhysicalHeight),
                GetDeviceCaps(hdc, PhysicalOffsetX), GetDeviceCaps(hdc, PhysicalOffsetY));
        }
        finally
        {
            // The Graphics cannot draw while its HDC is held, so it must be released before
            // DrawImage.
            graphics.ReleaseHdc(hdc);
        }
    }

    // PHYSICALWIDTH/PHYSICALHEIGHT and PHYSICALOFFSETX/PHYSICALOFFSETY.
    private const int PhysicalWidth = 0x6E;
    private const int PhysicalHeight = 0x6F;
    private const int PhysicalOffsetX = 0x70;
    private const int PhysicalOffsetY = 0x71;

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr hdc, int index);
}
