// Stellvertreter für den Windows-Druckspooler (winspool und System.Drawing.Printing in WindowsPrinting.cs),
// den es außerhalb von Windows nicht gibt. Beim Start hängt er sich an den eigenen Haken PrintService.TestPrinter
// und „druckt“ jeden Auftrag, indem er die Druckdatei je Abzug einmal in einen Ordner im Datenordner kopiert
// (<Datenordner>/Drucker). Unter Windows wird er nicht benutzt.
using Fotobox.App.Printing;

namespace Fotobox.App;

public static class SpoolerStandIn
{
    /// <summary>Der Drucker für <see cref="PrintService.TestPrinter"/>: legt jeden Abzug als Datei in <paramref name="folder"/>.
    /// Fehlt die Druckdatei, gibt es eine Ausnahme; der PrintService macht daraus einen Auftrag, der wartet.</summary>
    public static Func<PrintJob, PrintResult> Print(string folder) => job =>
    {
        Directory.CreateDirectory(folder);
        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff");
        for (var copy = 1; copy <= job.Copies; copy++)
        {
            File.Copy(job.PrintFile, Path.Combine(folder, $"{stamp}_{copy}_{Path.GetFileName(job.PrintFile)}"));
        }
        return new PrintResult(true, job.Copies == 1 ? "Wird gedruckt …" : $"{job.Copies} Abzüge werden gedruckt …", job.PrintFile);
    };
}
