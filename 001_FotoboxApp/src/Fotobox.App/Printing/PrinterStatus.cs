/*
 * Turns what the Windows print spooler reports into one PrinterStatus for the photobox.
 * WindowsPrinterStatusSource.Read passes the queue name to WindowsSpooler.Query, which opens the
 * printer and reads its status word, its attributes and the status and status text of each job.
 * PrinterStatusMapping.From folds these into a single PrinterState by a fixed priority.
 * PrinterStatus then derives the guest headline, the maintenance advice and the start warning from
 * that state. If the spooler call throws, the queue's own Offline flag decides between Offline and
 * Ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Fotobox.Core;

namespace Fotobox.App.Printing;

/// <summary>Der Zustand eines Druckers, wie Windows ihn meldet.</summary>
/// <param name="Name">Der Name der Druckwarteschlange in Windows.</param>
/// <param name="State">Der erkannte Zustand.</param>
/// <param name="Jobs">Wie viele Druckaufträge Windows noch für diesen Drucker hält.</param>
/// <param name="Detail">Was Windows selbst zu den Aufträgen sagt, solange der Drucker nicht bereit ist.</param>
public sealed record PrinterStatus(string? Name, PrinterState State, int Jobs, string? Detail = null)
{
    /// <summary>Der Drucker meldet, dass er druckt – oder man danach nicht fragt.</summary>
    public bool AcceptsJobs => State is PrinterState.Ready or PrinterState.Demo;

    /// <summary>Der Drucker nimmt gerade keine Aufträge an.</summary>
    public bool IsProblem => !AcceptsJobs;

    /// <summary>Der Satz, den der Gast lesen kann.</summary>
    public string Headline => State switch
    {
        PrinterState.Ready => Jobs <= 0 ? "Bereit" : $"Bereit, druckt gerade ({Jobs} {(Jobs == 1 ? "Auftrag" : "Aufträge")} in Windows)",
        PrinterState.Offline => "Offline",
        PrinterState.PaperOut => "Papier oder Folie leer",
        PrinterState.PaperJam => "Papierstau",
        PrinterState.DoorOpen => "Klappe offen",
        PrinterState.Paused => "In Windows angehalten",
        PrinterState.Error => "Fehler",
        PrinterState.NotFound => "Kein Fotodrucker gefunden",
        _ => "Vorführung: Auf diesem Rechner wird nicht gedruckt",
    };

    /// <summary>Was der Wartungsoberfläche weiterhilft.</summary>
    public string Advice => State switch
    {
        PrinterState.Offline => "Ist der Drucker eingeschaltet und per USB verbunden? Danach druckt die Fotobox wartende Aufträge von selbst.",
        PrinterState.PaperOut => "Papier und Folie (Ribbon) wechseln, Klappe schließen. Wartende Aufträge kommen danach von selbst.",
        PrinterState.PaperJam => "Klappe öffnen, das gestaute Blatt entfernen, Klappe schließen.",
        PrinterState.DoorOpen => "Klappe des Druckers schließen.",
        PrinterState.Paused => "In Windows unter Drucker › Druckaufträge anzeigen › Drucker › „Drucken anhalten“ ausschalten.",
        PrinterState.Error => "Am Drucker nachsehen (Anzeige, Lämpchen). Hilft das nicht: aus- und wieder einschalten.",
        PrinterState.NotFound => "Treiber installiert, Drucker eingeschaltet und per USB verbunden? Dann unter Admin › Drucker „Neu suchen“.",
        _ => "",
    };

    /// <summary>Was im Meldungsfenster beim Start steht, solange er nicht druckt.</summary>
    public string? StartWarning => IsProblem && State != PrinterState.NotFound
        ? $"Drucker{(Name == null ? "" : $" „{Name}“")}: {Headline}. {Advice}"
        : null;

    /// <summary>
    /// Shared instance with no name and no jobs. Demo has no arm of its own in Headline, so it
    /// falls through to the default text. AcceptsJobs is true for Demo, so StartWarning stays null.
    /// </summary>
    public static PrinterStatus Demo { get; } = new(null, PrinterState.Demo, 0);
}

/// <summary>
/// Makes no Windows calls and reports Demo even when no queue was found.
/// </summary>
public sealed class DemoPrinterStatusSource : IPrinterStatusSource
{
    /// <summary>
    /// The `with` expression copies Demo and sets only the name, so a null queue gives a null Name.
    /// </summary>
    public PrinterStatus Read(PrinterQueue? queue) => PrinterStatus.Demo with { Name = queue?.Name };
}

/// <summary>Liest den Zustand des Druckers über den Windows-Druckwarteschlangendienst (Winspool).</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPrinterStatusSource : IPrinterStatusSource
{
    /// <summary>
    /// A missing queue maps to NotFound, whose StartWarning is null, so the start dialog shows no
    /// printer warning in that case.
    /// </summary>
    public PrinterStatus Read(PrinterQueue? queue)
    {
        // Ohne Warteschlange gibt es keinen Drucker, den man fragen könnte.
        if (queue == null) return new PrinterStatus(null, PrinterState.NotFound, 0);

        try
        {
            // Query throws when the printer cannot be opened; the catch below handles that and any
            // other failure.
            var (status, attributes, jobs, jobText) = WindowsSpooler.Query(queue.Name);

            return PrinterStatusMapping.From(queue.Name, status, attributes, jobs, jobText);
        }
        catch (Exception exc)
        {
            // After logging, the fallback reports zero jobs and no Detail, because the spooler
            // data is unavailable.
            App.LogError(exc);
            // Winspool verweigert sich: Dann entscheidet die Ansteckung allein –
            // ist der Drucker offline, lässt sich nichts einreihen.
            return new PrinterStatus(queue.Name, queue.Offline ? PrinterState.Offline : PrinterState.Ready, 0);
        }
    }
}

/// <summary>
/// Printer masks are tested against the status word, AttributeWorkOffline against the attributes,
/// and Job masks against the job status words. Equal values such as Paused and JobPaused therefore
/// never meet in the same test.
/// </summary>
public static class PrinterStatusMapping
{
    public const uint Paused = 0x0001;
    public const uint Error = 0x0002;
    public const uint PaperJam = 0x0008;
    public const uint PaperOut = 0x0010;
    public const uint PaperProblem = 0x0040;
    public const uint Offline = 0x0080;
    public const uint OutputBinFull = 0x0800;
    public const uint NotAvailable = 0x1000;
    public const uint NoToner = 0x40000;
    public const uint UserIntervention = 0x100000;
    public const uint DoorOpen = 0x00400000;
    public const uint ServerUnknown = 0x00800000;
    public const uint AttributeWorkOffline = 0x0400;
    public const uint JobPaused = 0x0001;
    public const uint JobError = 0x0002;
    public const uint JobOffline = 0x0020;
    public const uint JobPaperOut = 0x0040;
    public const uint JobBlocked = 0x0200;
    public const uint JobUserIntervention = 0x0400;

    public static PrinterStatus From(string name, uint status, uint attributes, IReadOnlyList<uint> jobs, IReadOnlyList<string> jobTexts)
    {
        // ORs all job status words together, so one flagged job marks the whole printer. An empty
        // job list gives 0, and no job flag can trigger.
        var every = jobs.Aggregate(0u, (all, j) => all | j);
        // The first non-blank job text, trimmed, or null if every text is blank or the list is
        // empty.
        var jobText = jobTexts.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t))?.Trim();
        // The first matching arm wins. For example, status PaperJam|Offline (0x0088) maps to
        // PaperJam because PaperJam is checked before Offline. A printer with status 0 but one job
        // carrying JobPaperOut maps to PaperOut.
        var state = (status & (PaperOut | NoToner)) != 0 || (every & JobPaperOut) != 0 ? PrinterState.PaperOut
                  : (status & PaperJam) != 0 ? PrinterState.PaperJam
                  : (status & DoorOpen) != 0 ? PrinterState.DoorOpen
                  : (status & (Offline | NotAvailable | ServerUnknown)) != 0 || (attributes & AttributeWorkOffline) != 0 || (every & JobOffline) != 0 ? PrinterState.Offline
                  : (status & Paused) != 0 ? PrinterState.Paused
                  : (status & (Error | PaperProblem | OutputBinFull | UserIntervention)) != 0 || (every & (JobError | JobBlocked | JobUserIntervention)) != 0 ? PrinterState.Error
                  : PrinterState.Ready;
        // Jobs counts the fetched jobs, which is at most the 64 that Query requests. Detail is
        // kept only while the state is not Ready.
        return new(name, state, jobs.Count, state == PrinterState.Ready ? null : jobText);
    }
}

// ── P/Invoke (Winspool): PRINTER_INFO_2, JOB_INFO_1, OpenPrinter/GetPrinter/EnumJobs ──
[SupportedOSPlatform("windows")]
internal static class WindowsSpooler
{
    /// <summary>
    /// The field order must match PRINTER_INFO_2 exactly, or Status and Attributes are read from
    /// the wrong offsets. String fields stay nint so that only the integer fields are used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo2
    {
        public nint pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation,
            pDevMode, pSepFile, pPrintProcessor, pDatatype, pParameters, pSecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SystemTime
    {
        /// <summary>
        /// Needed only so that JobInfo1 has the native size and the loop in Query steps through the
        /// buffer at the right stride.
        /// </summary>
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JobInfo1
    {
        /// <summary>
        /// Mirrors JOB_INFO_1. Only Status and pStatus are read, but every field counts toward the
        /// entry size.
        /// </summary>
        public uint JobId;
        public nint pPrinterName, pMachineName, pUserName, pDocument, pDatatype, pStatus;
        public uint Status, Priority, Position, TotalPages, PagesPrinted;
        public SystemTime Submitted;
    }

    /// <summary>
    /// Passing zero for the defaults opens the printer with default access.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool OpenPrinter(string printerName, out nint handle, nint defaults);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(nint handle);
    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinter(nint handle, int level, nint buffer, int size, out int needed);
    [DllImport("winspool.drv", EntryPoint = "EnumJobsW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumJobs(nint handle, uint firstJob, uint noJobs, uint level,
        nint buffer, int size, out int needed, out int returned);

    /// <summary>Fragt den Spooler nach Status, Attributen und den Aufträgen des Druckers.
    /// Lässt sich der Drucker nicht öffnen, gibt es eine Ausnahme.</summary>
    public static (uint Status, uint Attributes, IReadOnlyList<uint> Jobs, IReadOnlyList<string> JobText) Query(string printer)
    {
        // The Win32 error code is read right after the failed call, while it is still current.
        if (!OpenPrinter(printer, out var h, nint.Zero))
            throw new InvalidOperationException($"Drucker „{printer}“ lässt sich nicht öffnen (Fehler {Marshal.GetLastWin32Error()}).");
        try
        {
            uint status = 0, attributes = 0;
            // The first call uses an empty buffer only to learn the size; its false return is
            // expected and ignored.
            GetPrinter(h, 2, nint.Zero, 0, out var need);   // fragen, wie groß der Block ist
            // If no size comes back, status and attributes stay 0. The state is then Ready unless
            // a job flag says otherwise.
            if (need > 0)
            {
                // The buffer is unmanaged and is freed in the finally block. The struct is copied
                // out before that happens.
                var p = Marshal.AllocHGlobal(need);
                try
                {
                    // If the filling call fails, status and attributes stay 0, exactly as when no
                    // size was reported.
                    if (GetPrinter(h, 2, p, need, out _))
                    {
                        var info = Marshal.PtrToStructure<PrinterInfo2>(p);
                        status = info.Status;
                        attributes = info.Attributes;
                    }
                }
                finally { Marshal.FreeHGlobal(p); }
            }

            var jobs = new List<uint>();
            var jobText = new List<string>();
            // Same two-step pattern for the jobs: level 1, starting at job 0, at most 64 jobs.
            EnumJobs(h, 0, 64, 1, nint.Zero, 0, out var jneed, out _);
            if (jneed > 0)
            {
                var p = Marshal.AllocHGlobal(jneed);
                try
                {
                    if (EnumJobs(h, 0, 64, 1, p, jneed, out _, out var count))
                    {
                        // The entries lie one after another at the start of the buffer, so entry k
                        // begins at k × size.
                        var size = Marshal.SizeOf<JobInfo1>();
                        for (var k = 0; k < count; k++)
                        {
                            var info = Marshal.PtrToStructure<JobInfo1>(p + k * size);
                            jobs.Add(info.Status);
                            // pStatus points into the same buffer, so it must be read before
                            // FreeHGlobal. Empty texts are skipped, so jobText can be shorter than
                            // jobs, and the two lists do not line up by index.
                            var text = Marshal.PtrToStringUni(info.pStatus);
                            if (!string.IsNullOrEmpty(text)) jobText.Add(text);
                        }
                    }
                }
                finally { Marshal.FreeHGlobal(p); }
            }

            // A failed job enumeration still returns the printer status with an empty job list.
            return (status, attributes, jobs, jobText);
        }
        finally { ClosePrinter(h); }
    }
}
