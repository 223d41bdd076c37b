using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace Fotobox.Core.Sharing;

/// <summary>
/// Share tokens for the local guest gallery. A token names exactly one file,
/// so serving it never needs a path from the request. Tokens are random and
/// the same file keeps its token across requests.
/// </summary>
public sealed class ShareStore(FotoboxDatabase database)
{
    // One word, for reading out loud and for typing on a guest's phone: lowercase
    // only, and without the look-alikes 0/o, 1/i/l that make people stop to ask
    // "is that an I or an l?". 31^12 tokens — far more than a gallery ever sees.
    const string Alphabet = "abcdefghjkmnpqrstuvwxyz23456789";

    public string Create(string path)
    {
        var fullPath = Path.GetFullPath(path);
        using var connection = database.Open();
        using (var existing = FotoboxDatabase.Command(
            connection, "SELECT token FROM freigaben WHERE datei = $datei", ("$datei", fullPath)))
        {
            // An existing row is returned as it is, so a file keeps its first token. The lookup
            // uses the full path, so relative spellings of the same file share one row.
            if (existing.ExecuteScalar() is string token)
                return token;
        }

        var createdToken = NewToken();
        FotoboxDatabase.Execute(connection, """
            INSERT INTO freigaben (token, datei, erstellt)
            VALUES ($token, $datei, $erstellt)
            """,
            ("$token", createdToken), ("$datei", fullPath), ("$erstellt", DateTime.Now.ToString("O")));
        return createdToken;
    }

    /// <summary>The shared file for a token, or null for unknown, malformed or foreign tokens.</summary>
    public string? Find(string token)
    {
        // Tokens of an implausible length or with characters outside the alphabet
        // come from the network and never reach the database.
        if (token.Length is < 8 or > 32 || token.Any(c => !Alphabet.Contains(c)))
            return null;

        using var connection = database.Open();
        using var query = FotoboxDatabase.Command(
            connection, "SELECT datei FROM freigaben WHERE token = $token", ("$token", token));
        return query.ExecuteScalar() as string;
    }

    static string NewToken()
        => new(Enumerable.Range(0, 12)
            .Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)])
            .ToArray());
}
