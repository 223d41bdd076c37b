namespace Fotobox.Core;

public sealed record FehlerberichtInfo(
    string AppVersion,
    string Betriebssystem,
    string Laufzeit,
    string Kamera,
    string Drucker,
    string Lizenz,
    string Fotoordner,
    string Datenbank,
    DateTime Erstellt);
