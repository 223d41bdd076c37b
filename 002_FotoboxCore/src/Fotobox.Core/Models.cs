using System;
using System.Text.Json.Serialization;

namespace Fotobox.Core {
    /// <summary>
    /// Filter fuer die Fehlerhistorie-Abfrage.
    /// </summary>
    public sealed record FehlerFilter(FehlerBereich? Bereich = null, DateTime? Seit = null,
        string? Feier = null, bool NurFehler = false, int Limit = 500);
}
