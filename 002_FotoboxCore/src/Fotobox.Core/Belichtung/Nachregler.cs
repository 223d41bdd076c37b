namespace Fotobox.Core;

public sealed record NachregelEntscheidung(
    int Stufen,
    double MittlererFehlerEv,
    bool AnGrenze = false);

/// <summary>
/// The camera is stepped by one only after Fenster measurements in a row all miss by at least
/// Deutlich in the same direction.
/// </summary>
public sealed class Nachregler
{
    public const int Fenster = 3;
    public const double Deutlich = 0.5;
    public const int GroessterVersatz = 6;
    private readonly object _lock = new();
    private readonly List<double> _fehler = [];
    private int _versatz;

    public int Versatz { get { lock (_lock) return _versatz; } }
    public int Gezaehlt { get { lock (_lock) return _fehler.Count; } }

    public void Messung(Media.HelligkeitsBewertung bewertung)
    {
        double? fehler = bewertung.Urteil switch
        {
            Media.HelligkeitsUrteil.Schwarz => null,
            Media.HelligkeitsUrteil.Gut => 0,
            // Ein dunkles Trägerbild ist lokales Motivlicht oder Gegenlicht. Die Kamera wird
            // deshalb nie nur wegen Dunkelheit heller gestellt; ein heller Hintergrund darf sie
            // aber abblenden.
            Media.HelligkeitsUrteil.Gegenlicht => Math.Min(0, bewertung.Messung.FehlerEv),
            _ => bewertung.Messung.FehlerEv,
        };
        // Black frames are ignored and do not fill the window.
        if (fehler is null) return;
        lock (_lock)
        {
            _fehler.Add(fehler.Value);
            // Only the newest Fenster errors are kept.
            if (_fehler.Count > Fenster) _fehler.RemoveAt(0);
        }
    }

    /// <summary>Vor der nächsten Erkennungsrunde: soll die Kamera um eine Stufe nachgeführt werden?</summary>
    public NachregelEntscheidung? VorDerRunde(Func<int, bool> moeglich)
    {
        lock (_lock)
        {
            if (_fehler.Count < Fenster) return null;
            // For example, 0.6, 0.7 and 0.5 give +1, while 0.6, 0.4 and 0.9 give 0.
            int richtung = _fehler.All(f => f >= Deutlich) ? 1 : _fehler.All(f => f <= -Deutlich) ? -1 : 0;
            if (richtung == 0) return null;
            int neuerVersatz = _versatz + richtung;
            double mittel = _fehler.Average();
            // Die Messung gilt für die jetzige Einstellung; sie darf nach einer Stufe nicht zählen.
            _fehler.Clear();
            // The window was already cleared, so even at the limit three fresh measurements are
            // needed before the next attempt.
            if (Math.Abs(neuerVersatz) > GroessterVersatz || !moeglich(neuerVersatz))
            {
                return new NachregelEntscheidung(0, mittel, true);
            }
            _versatz = neuerVersatz;
            return new NachregelEntscheidung(richtung, mittel);
        }
    }

    public void Zuruecksetzen()
    {
        lock (_lock)
        {
            _versatz = 0;
            _fehler.Clear();
        }
    }
}
