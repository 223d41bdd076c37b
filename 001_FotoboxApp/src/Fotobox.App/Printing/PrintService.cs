using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Fotobox.Core;
using Fotobox.Core.Layouts;
using SkiaSharp;

namespace Fotobox.App.Printing;

/// <summary>
/// Sends photos to the printer and writes the fallback copy into the session's print folder.
/// Windows uses the native print API (winspool + System.Drawing) so pixels reach the Canon/DNP
/// driver 1:1; other platforms only keep the saved print image.
/// </summary>
public sealed class PrintService
{
    public const string PrintFolderName = "Drucke";
    public const string GuestPrintLater = "Euer Foto ist sicher gespeichert. Der Druck kommt etwas später.";
    private const string GuestNoPrint = "Euer Foto ist sicher gespeichert.";

    /// <summary>Queue names of photo printers (Canon SELPHY, DNP DS620, Mitsubishi CP-D7, HiTi).</summary>
    private static readonly Regex PhotoPrinterModels = new(
        @"\b(DNP|Dai\s?Nippon|DP-DS\w*|DS-?620A?|DS-?RX1\w*|RX1HS|DS-?820A?|DS-?40|DS-?80|QW-?410|CX-?02W?|CY-?02|^CY(?!-)|CITIZEN\s+(SYSTEMS\s+)?CY|CZ-?01|CW-?01|Mitsubishi|CP-?D70\w*|CP70D\w*|CP-?D80\w*|CP-?D90\w*|CP-?M1\w*|CP9\d{3}\w*|HiTi|P5(10|20|25)L?|P750L|KSF-?10R?|Sinfonia|CHC-S\w+|Kodak(\s+(Photo\s+Printer|Moments))?\s?(6800|6850|6900|6950|605|305|7000|8810)|SELPHY)\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Queue names and drivers of virtual printers (PDF, XPS, OneNote, fax, …) that cannot print a photo.
    /// </summary>
    private static readonly Regex VirtualPrinters =
        new(@"\b(PDF|XPS|OneNote|Fax)\b|Print\s+to|Document\s+Writer|Send\s+To|Snagit|An\s+OneNote|Druck\s+in\s+Datei",
            RegexOptions.IgnoreCase);

    /// <summary>
    /// All print jobs, test pages included, run one at a time through RunQueued.
    /// </summary>
    private readonly SemaphoreSlim _queue = new(1, 1);

    /// <summary>
    /// Tests and automation can replace the actual printer driver to exercise the queue,
    /// automatic retry and error paths without invoking a printer.
    /// </summary>
    public Func<PrintJob, PrintResult>? TestPrinter { get; set; }

    public IReadOnlyList<string> InstalledPrinters() =>
        Queues().Select(q => q.Name).ToList();

    /// <summary>
    /// Every installed printer queue with its driver and offline state.
    /// </summary>
    public IReadOnlyList<PrinterQueue> Queues()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<PrinterQueue>();
        try
        {
            return WindowsPrinting.Queues();
        }
        catch (Exception ex)
        {
            // If winspool is unreachable, no printer is found and the print is not sent
            // — log it, because every failed print starts here.
            App.LogError(ex);
            return Array.Empty<PrinterQueue>();
        }
    }

    /// <summary>
    /// A queue with a known photo printer model in its queue name, driver name, or a known printer model.
    /// Windows names queues "DNP" and "Citizen" — no "printer" in sight.
    /// </summary>
    public static bool IsPhotoPrinter(PrinterQueue queue) =>
        IsPhotoPrinter(queue.Name) || IsPhotoPrinter(queue.Driver) || Model(queue) is not null;

    /// <summary>
    /// Whether a printer name matches a known photo printer model.
    /// </summary>
    public static bool IsPhotoPrinter(string printerName) => PhotoPrinterModels.IsMatch(printerName);

    /// <summary>Whether this queue is a virtual printer rather than something that can print a photo.</summary>
    public static bool IsVirtualPrinter(PrinterQueue queue) =>
        !IsPhotoPrinter(queue) &&
        (VirtualPrinters.IsMatch(queue.Name) || VirtualPrinters.IsMatch(queue.Driver));

    /// <summary>The known printer model behind a queue, found by its name or driver.</summary>
    public static PrinterModel? Model(PrinterQueue? queue) =>
        queue is null ? null : PrinterModels.Find(queue.Name, queue.Driver);

    /// <summary>The model claims the cut; queues of unknown models always get the benefit of the doubt.</summary>
    private static bool CanCutStrips(PrinterQueue queue) => Model(queue)?.CutsStrips != false;

    /// <summary>
    /// Uses the live queue list; null when nothing matches.
    /// </summary>
    public string? ResolvePrinter(AppSettings settings) => ResolvePrinter(settings, Queues())?.Name;

    /// <summary>
    /// The queue a print goes to: the configured one, otherwise the first photo printer.
    /// An offline chosen queue is swapped only for an online copy of it ("Name (…)"),
    /// never for an unrelated photo printer.
    /// </summary>
    public static PrinterQueue? ResolvePrinter(AppSettings settings, IReadOnlyList<PrinterQueue> queues)
    {
        var chosen = settings.PrinterName;
        if (chosen is not null)
        {
            // Exact, case-sensitive name match.
            var named = queues.FirstOrDefault(q => q.Name == chosen);
            // A configured name that is not installed gives null, never some other photo printer.
            if (named is null || !named.Offline) return named;
            // Only an online copy of the same queue, such as "DNP DS620" swapped for "DNP DS620
            // (Kopie 1)", and never a strip queue. Otherwise the offline queue itself is kept.
            return queues.FirstOrDefault(q =>
                !q.Offline && !IsStripQueue(q.Name) &&
                q.Name.StartsWith(chosen + " (", StringComparison.OrdinalIgnoreCase)) ?? named;
        }
        // Strip queues never serve as the regular printer.
        var photos = queues.Where(q => IsPhotoPrinter(q) && !IsStripQueue(q.Name)).ToList();
        // The first online photo printer, else the first offline one, so a job can still spool.
        return photos.FirstOrDefault(q => !q.Offline) ?? photos.FirstOrDefault();
    }

    /// <summary>Whether a queue name claims to cut fotostrips. The name alone never proves there
    /// is a cutter behind it — see <see cref="CanCutStrips"/>.</summary>
    public static bool IsStripQueue(string printerName) =>
        PrintFormats.IsCuttingName(printerName) || printerName.Contains("Streifen", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The queue that cuts Fotostreifen, and only a queue whose model can cut.
    /// </summary>
    public static PrinterQueue? ResolveStripPrinter(AppSettings settings, IReadOnlyList<PrinterQueue> queues)
    {
        // Candidates: strip queues of photo printers whose model can cut.
        var photoStrip = queues.Where(q => IsStripQueue(q.Name) && IsPhotoPrinter(q) && CanCutStrips(q)).ToList();
        var saved = settings.StripPrinterName;
        if (saved is not null)
        {
            // A saved strip queue only needs a model that may cut. It does not have to match the
            // strip or photo-printer patterns.
            var named = queues.FirstOrDefault(q => q.Name == saved);
            if (named is not null && CanCutStrips(named))
            {
                if (!named.Offline) return named;
                // Saved printer offline: prefer an online strip queue with the same driver,
                // then any online strip queue, otherwise the saved printer itself.
                return photoStrip.FirstOrDefault(q => !q.Offline && q.Driver == named.Driver)
                    ?? photoStrip.FirstOrDefault(q => !q.Offline)
                    ?? named;
            }
        }

        // Without a named queue: prefer strip queues with the driver of the regular printer,
        // online ones first.
        var regular = ResolvePrinter(settings, queues);
        // With no regular printer every strip queue passes the driver filter. OrderBy puts false
        // first and is stable, so online queues come first in installed order.
        return photoStrip.Where(q => regular is null || q.Driver == regular.Driver)
                   .OrderBy(q => q.Offline)
                   .FirstOrDefault()
               ?? photoStrip.OrderBy(q => q.Offline).FirstOrDefault();
    }

    /// <summary>
    /// What to tell the operator about strips: which queue the strips actually go to,
    /// and how its cut is set up.
    /// </summary>
    public static string StripAdvice(AppSettings settings, IReadOnlyList<PrinterQueue> queues)
    {
        var regular = ResolvePrinter(settings, queues);
        // A regular model that cannot cut makes any strip queue beside the point.
        if (Model(regular) is { CutsStrips: false } regularModel) return $"{regularModel.StripNote}.";
        var strip = ResolveStripPrinter(settings, queues);
        if (strip is not null)
        {
            var stripModel = Model(strip);
            var how = stripModel is not null
                ? stripModel.StripsViaPaper
                    ? "die Fotobox nimmt dort das Streifenpapier des Treibers"
                    : "dort Druckeinstellungen › Layout › Erweitert › „2inch cut“ = Enable"
                : "dort den Schnitt in den Druckeinstellungen des Treibers einschalten; ohne Schnitt kommen beide Streifen auf einem Bogen";
            // Model equality comes from the record, so the warning appears only when the models
            // differ.
            var mix = stripModel is not null && stripModel != Model(regular)
                ? " Achtung: Das ist ein " + stripModel.Name + ", nicht derselbe Drucker wie für Einzelfotos."
                : "";
            return $"Fotostreifen gehen an „{strip.Name}“ ({how}).{mix}";
        }
        if (Model(regular)?.StripsViaPaper == true)
            return $"Fotostreifen gehen an „{regular!.Name}“. {Model(regular)!.StripNote}.";
        var cut = Model(regular) is { } model
            ? model.Name + ": " + model.StripNote + "."
            : "Bei DNP und Citizen: Druckeinstellungen › Layout › Erweitert › „2inch cut“ = Enable. Bei anderen Druckern den Schnitt im Treiber einschalten und diese Warteschlange oben ausdrücklich wählen. Hat der Treiber eine eigene Papiergröße für 2×6-Streifen in 10 × 15, nimmt die Fotobox die von selbst.";
        return $"Noch keine Streifen-Warteschlange gefunden, Streifen kommen ungeschnitten. Den Drucker in Windows ein zweites Mal " +
               $"hinzufügen (gleicher Treiber, gleicher Anschluss, „2x6“ im Namen). {cut}";
    }

    /// <summary>Prints a composed sheet (strip page in print format or image-only 10 × 15 page).</summary>
    /// <param name="composedPath">Final sheet path; left unchanged.</param>
    public Task<PrintResult> PrintComposedAsync(string composedPath, bool strip, AppSettings settings, int? copies = null) =>
        RunQueued(() =>
        {
            var format = PrintFormats.ById(settings.PrintFormat);
            var copyCount = Copies(settings, copies);
            // The test hook runs before the platform check, so tests exercise the queue on any OS.
            if (TestPrinter is { } testPrinter) return testPrinter(new PrintJob(composedPath, copyCount, strip));
            if (!OperatingSystem.IsWindows())
                return new PrintResult(false,
                    "Auf diesem Rechner wird nicht gedruckt. Das Druckbild ist gespeichert.", composedPath) { GuestMessage = GuestNoPrint };

            // Strips go to the cutting queue. If it is offline while the regular printer is
            // online, or there is none, the regular printer prints the sheet uncut and says why.
            var queues = Queues();
            if (strip)
            {
                var stripPrinter = ResolveStripPrinter(settings, queues);
                var chosen = ResolvePrinter(settings, queues);
                // The strip queue is used when it is online, or when the regular printer is
                // missing or also offline. If both are offline, the strip queue still gets the
                // job.
                if (stripPrinter is not null && (!stripPrinter.Offline || chosen is null || chosen.Offline))
                    return Send(composedPath, stripPrinter, format, copyCount, stripPaper: true);
                if (chosen is not null)
                {
                    var why = Model(chosen) is { CutsStrips: false } chosenModel
                        ? "Der " + chosenModel.Name + " schneidet keine Fotostreifen:"
                        : stripPrinter is null ? "Ohne Streifen-Drucker" : "Weil „" + stripPrinter.Name + "“ offline ist,";
                    return Send(composedPath, chosen, format, copyCount,
                        why + " wird das Blatt nicht geschnitten.");
                }
            }
            // A strip with neither a strip queue nor a regular printer ends here and returns
            // NoPrinter.
            var printer = ResolvePrinter(settings, queues);
            if (printer is null) return NoPrinter(settings, composedPath);
            return Send(composedPath, printer, format, copyCount);
        });

    /// <summary>Prints a single photo: prepares the fallback copy, then prints it.</summary>
    public Task<PrintResult> PrintPhotoAsync(string photoPath, AppSettings settings, string sessionFolder,
        int? copies = null) =>
        RunQueued(() =>
        {
            var format = PrintFormats.ById(settings.PrintFormat);
            // For example, photo IMG_0001.jpg becomes Drucke/IMG_0001_<format id>.jpg under the
            // session folder.
            var printFile = Path.Combine(sessionFolder, PrintFolderName,
                Path.GetFileNameWithoutExtension(photoPath) + "_" + format.Id + ".jpg");
            // The copy is composed before the test hook, so tests also get a real print file; the
            // composed copy is printed, not the original.
            ImageTools.ComposePrint(photoPath, format, printFile, settings.Sharpening);
            var copyCount = Copies(settings, copies);
            if (TestPrinter is { } testPrinter) return testPrinter(new PrintJob(printFile, copyCount, false));
            return Send(printFile, settings, format, copyCount);
        });

    /// <summary>The requested number of copies, otherwise the operator's default; always 1 to 10.</summary>
    private static int Copies(AppSettings settings, int? copies) =>
        Math.Clamp(copies ?? settings.PrintCopies, 1, PrintRun.MaxCopies);

    /// <summary>
    /// Operator test print: a labeled calibration page, so a missing photo printer can
    /// be recognised before the event.
    /// </summary>
    public Task<PrintResult> PrintTestPageAsync(AppSettings settings, string sessionFolder) =>
        RunQueued(() =>
        {
            var format = PrintFormats.ById(settings.PrintFormat);
            var printFile = Path.Combine(sessionFolder, PrintFolderName,
                $"Testdruck_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.jpg");
            ImageTools.ComposeTestPage(format, ResolvePrinter(settings) ?? "kein Fotodrucker gefunden", printFile);
            if (TestPrinter is { } testPrinter) return testPrinter(new PrintJob(printFile, 1, false));
            return Send(printFile, settings, format, 1);
        });

    private async Task<PrintResult> RunQueued(Func<PrintResult> job)
    {
        await _queue.WaitAsync().ConfigureAwait(false);
        try
        {
            // Task.Run keeps the blocking print calls off the caller's thread.
            return await Task.Run(job).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception is answered with Retry, so PrintQueueService queues the job.
            App.LogToFile(ex);
            return new PrintResult(false, "Drucken hat nicht geklappt: " + ex.Message, null)
            { GuestMessage = GuestPrintLater, Retry = true };
        }
        finally
        {
            _queue.Release();
        }
    }

    private PrintResult Send(string printFile, AppSettings settings, PrintFormat format, int copies)
    {
        if (!OperatingSystem.IsWindows())
            return new PrintResult(false,
                "Auf diesem Rechner wird nicht gedruckt. Das Druckbild liegt im Ordner „Drucke“.", printFile) { GuestMessage = GuestNoPrint };

        var queue = ResolvePrinter(settings, Queues());
        return queue is not null ? Send(printFile, queue, format, copies) : NoPrinter(settings, printFile);
    }

    private static PrintResult NoPrinter(AppSettings settings, string printFile)
    {
        var reason = settings.PrinterName is null
            ? "Kein Fotodrucker gefunden"
            : "Drucker „" + settings.PrinterName + "“ nicht gefunden";
        return new PrintResult(false, reason + ". Das Druckbild ist gespeichert.", printFile)
        { GuestMessage = GuestNoPrint, NoPrinter = true };
    }

    private PrintResult Send(string printFile, PrinterQueue queue, PrintFormat format, int copies,
        string? uncutReason = null, bool stripPaper = false)
    {
        if (!OperatingSystem.IsWindows())
            return new PrintResult(false, "Auf diesem Rechner wird nicht gedruckt.", printFile)
            { GuestMessage = GuestNoPrint };
        try
        {
            // The last argument is true for every strip sheet, cut or uncut.
            var claimed = WindowsPrinting.Print(printFile, queue.Name, format, copies, Model(queue), stripPaper || uncutReason is not null);
            // When Print returns true, the uncut note is not added.
            var notCut = uncutReason is not null && !claimed ? " " + uncutReason : "";
            // The job has already gone to Windows. Spooled makes it Sent, so it is never queued
            // again.
            if (queue.Offline)
                return new PrintResult(false,
                    "Drucker „" + queue.Name + "“ ist offline. Der Druck wartet, bis er eingeschaltet und per USB verbunden ist." + notCut,
                    printFile)
                { GuestMessage = GuestPrintLater, Spooled = true };
            var message = copies == 1 ? "Wird gedruckt …" : $"{copies} Abzüge werden gedruckt …";
            return new PrintResult(true, message + notCut, printFile)
            { GuestMessage = notCut.Length > 0 ? message : null };
        }
        catch (Exception ex)
        {
            App.LogToFile(ex);
            return new PrintResult(false,
                "Drucken fehlgeschlagen: " + ex.Message + " Das Druckbild liegt im Ordner „Drucke“.", printFile)
            { GuestMessage = GuestPrintLater, Retry = true };
        }
    }
}
