namespace Fotobox.App.Printing;

/// <summary>
/// What to print and how many copies.
/// </summary>
/// <param name="PrintFile">The finished file to print.</param>
/// <param name="Copies">How many copies come out.</param>
/// <param name="Strip">Whether the file is a photo strip.</param>
public sealed record PrintJob(string PrintFile, int Copies = 1, bool Strip = true);
