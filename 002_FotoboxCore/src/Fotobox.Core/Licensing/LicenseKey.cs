using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Fotobox.Core.Licensing;

/// <summary>
/// Base32 with the Crockford alphabet: uppercase letters and digits, but neither
/// "O" nor "I"/"L" – so a key can be typed on the keyboard without stopping to
/// wonder whether that "O" is an O or a zero.
/// </summary>
internal static class Base32
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Packs the bits most significant first. The output has no padding characters and no length
    /// marker.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> data)
    {
        // Capacity is the bit count divided by 5, rounded up. For example, a 77-byte key is 616
        // bits, which gives 124 characters.
        var builder = new StringBuilder((data.Length * 8 + 4) / 5);
        // bits is never masked. Older bits shift out of the int, which is harmless because only
        // the lowest bitsHeld bits (at most 12) are read again.
        int bitsHeld = 0, bits = 0;
        foreach (var b in data)
        {
            bits = (bits << 8) | b;
            bitsHeld += 8;
            while (bitsHeld >= 5)
                builder.Append(Alphabet[(bits >> (bitsHeld -= 5)) & 31]);
        }
        // Leftover bits are left-aligned and zero-filled to make a final symbol. This is why
        // Decode sees up to 4 extra bits.
        if (bitsHeld > 0) builder.Append(Alphabet[(bits << (5 - bitsHeld)) & 31]);
        return builder.ToString();
    }

    /// <summary>Decodes a Base32 string; null if a character is not in the alphabet.</summary>
    public static byte[]? Decode(string text)
    {
        // Bits that don't fill a whole byte at the end are dropped. So 124 characters (620 bits)
        // decode back to exactly 77 bytes.
        var bytes = new List<byte>(text.Length * 5 / 8);
        int bitsHeld = 0, bits = 0;
        foreach (var raw in text)
        {
            // Hyphens and whitespace are skipped anywhere, so the grouping produced by Format
            // doesn't matter when reading.
            if (raw is '-' || char.IsWhiteSpace(raw)) continue;
            // Lowercase input is accepted.
            int value = Value(char.ToUpperInvariant(raw));
            if (value < 0) return null;
            bits = (bits << 5) | value;
            bitsHeld += 5;
            if (bitsHeld >= 8)
            {
                // The cast keeps the low 8 bits, so the unmasked higher bits never reach the
                // output.
                bytes.Add((byte)(bits >> (bitsHeld - 8)));
                bitsHeld -= 8;
            }
        }
        return [.. bytes];
    }

    /// <summary>
    /// Returns -1 for anything outside the alphabet, and Decode then rejects the whole text.
    /// </summary>
    private static int Value(char c) => c switch
    {
        // People will mix up an O and a zero, an I or an L and a one.
        'O' => 0,
        'I' or 'L' => 1,
        _ => Alphabet.IndexOf(c),
    };
}

/// <summary>
/// The standing key of this deployment ("Hauslizenz").
/// </summary>
/// <remarks>
/// Verified like any other key: a fake house key is not a valid license.
/// Without one, <see cref="Key"/> is null.
/// </remarks>
public static class Hauslizenz
{
    /// <summary>The standing key, if this deployment has one.</summary>
    public static string? Key => KeyText.Length == 0 ? null : KeyText;

    /// <summary>The key itself; empty otherwise.</summary>
    private const string KeyText = "";
}

/// <summary>
/// What a valid key says about who bought the printer.
///
/// Version 1 key format (binary, then Base32 with the prefix):
/// <code>
/// byte  0      format version (1)
/// byte  1      key id – which published public key this was signed with
/// byte  2–5    license number (4 bytes, big-endian, positive)
/// byte  6–7    issuing day as days since 2026-01-01, big-endian (covers 179 years)
/// byte  8      licensee length in bytes (1–80)
/// byte  9…     licensee, UTF-8
/// 64 bytes     ECDSA P-256 signature of all bytes above; r‖s, 32+32, no padding
/// </code>
/// Keys are verified locally against public keys embedded in the build, so an
/// old printer never needs to phone home.
/// </summary>
/// <param name="Number">Number of the license.</param>
/// <param name="Licensee">Name the key is bound to – "Shop" for the company license.</param>
/// <param name="Issued">Day the license was issued.</param>
public sealed record License(int Number, string Licensee, DateOnly Issued);

public static class LicenseKey
{
    /// <summary>
    /// The prefix itself contains O, which Decode would read as zero. Clean must strip it before
    /// decoding.
    /// </summary>
    public const string Prefix = "FOTOBOX";
    public const int MaxLicenseeBytes = 80;

    /// <summary>
    /// The licensee of the company license; shown as the full version instead
    /// of a person's name.
    /// </summary>
    public const string ShopLicensee = "Shop";

    private const byte FormatVersion = 1;
    /// <summary>
    /// Version, key id, number, day and licensee length: 9 bytes. The licensee follows at offset 9.
    /// </summary>
    private const int HeaderLength = 1 + 1 + 4 + 2 + 1;
    private const int SignatureLength = 64;

    /// <summary>
    /// A ushort of days from here covers 65,535 days. Create rejects issue dates outside that
    /// range.
    /// </summary>
    private static readonly DateOnly Epoch = new(2026, 1, 1);

    /// <summary>Who and which license, in German, for the printer's about screen.</summary>
    public static string Describe(License license) =>
        license.Licensee == ShopLicensee
            ? $"Vollversion, Lizenz Nr. {license.Number}"
            : $"{license.Licensee}, Lizenz Nr. {license.Number}";

    /// <summary>Creates a signed license key.</summary>
    /// <param name="keyId">Which entry in the printer build's embedded public key list is the matching one.</param>
    public static string Create(License license, byte keyId, ECDsa privateKey)
    {
        // Trimmed first, then limited in UTF-8 bytes, not characters. A name with umlauts reaches
        // the 80-byte limit sooner.
        var licensee = Encoding.UTF8.GetBytes(license.Licensee.Trim());
        if (licensee.Length is < 1 or > MaxLicenseeBytes)
            throw new ArgumentException($"Der Name muss 1 bis {MaxLicenseeBytes} Byte lang sein.", nameof(license));
        // Dates before the epoch are rejected, as are dates more than 65,535 days after it.
        int days = license.Issued.DayNumber - Epoch.DayNumber;
        if (days is < 0 or > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(license), "Ausstellungsdatum außerhalb des gültigen Bereichs.");
        if (license.Number < 1)
            throw new ArgumentOutOfRangeException(nameof(license), "Die Lizenznummer muss positiv sein.");

        // Layout matches the format described on License. The signature covers the key id too, so
        // changing the id breaks verification.
        var data = new byte[HeaderLength + licensee.Length];
        data[0] = FormatVersion;
        data[1] = keyId;
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(2), license.Number);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(6), (ushort)days);
        data[8] = (byte)licensee.Length;
        licensee.CopyTo(data, 9);

        // IEEE P1363 = r‖s, fixed width.
        var signature = privateKey.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The signature is appended directly after the data. Read uses the licensee length byte to
        // find where it starts.
        return Format(Base32.Encode([.. data, .. signature]));
    }

    /// <summary>
    /// Reads and verifies a key as users paste it. On failure
    /// <paramref name="error"/> is a German sentence for the red box in the app;
    /// success leaves it null and returns the license.
    /// </summary>
    public static License? Read(
        string text,
        IReadOnlyDictionary<byte, ECDsa> publicKeys,
        out string? error)
    {
        // Set up front so that every early return below carries the generic message. Only success
        // clears it.
        error = "Das ist kein gültiger Lizenzschlüssel. Bitte den ganzen Schlüssel aus der E-Mail einfügen.";
        byte[]? blob = Base32.Decode(Clean(text));
        // The shortest possible blob is 9 header bytes, 1 licensee byte and 64 signature bytes,
        // which is 74.
        if (blob is null || blob.Length < HeaderLength + SignatureLength + 1 || blob[0] != FormatVersion) return null;

        int licenseeLength = blob[8];
        int dataLength = HeaderLength + licenseeLength;
        // The length must match the licensee length byte. One extra trailing byte is tolerated and
        // ignored.
        if (licenseeLength == 0 || blob.Length < dataLength + SignatureLength || blob.Length > dataLength + SignatureLength + 1) return null;
        // An unknown key id gets its own message, because the key may be genuine but newer than
        // this build.
        if (!publicKeys.TryGetValue(blob[1], out var publicKey))
        { error = "Dieser Lizenzschlüssel gehört zu einer neueren Version. Bitte die App aktualisieren."; return null; }

        // A Base32 character carries 5 bits, so decoded blobs can be one byte too long – harmless, verify the prefix.
        var data = blob.AsSpan(0, dataLength);
        var signature = blob.AsSpan(dataLength, SignatureLength);
        if (!publicKey.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        { error = "Dieser Lizenzschlüssel ist nicht echt oder unvollständig. Bitte den ganzen Schlüssel aus der E-Mail einfügen."; return null; }

        string licensee;
        // Strict decoding throws on invalid UTF-8. This only runs on data whose signature has
        // already passed.
        try { licensee = new UTF8Encoding(false, true).GetString(data[HeaderLength..]); }
        catch (DecoderFallbackException) { return null; }

        error = null;
        return new License(
            BinaryPrimitives.ReadInt32BigEndian(data[2..6]),
            licensee,
            Epoch.AddDays(BinaryPrimitives.ReadUInt16BigEndian(data[6..8])));
    }

    /// <summary>
    /// Tidies up what people paste from an e-mail: strips the visible FOTOBOX
    /// prefix, whitespace, the BOM and the invisible characters of HTML mail, and
    /// turns typographic dashes back into a plain hyphen.
    /// </summary>
    internal static string Clean(string text, bool keepPrefix = false)
    {
        // Soft hyphen, the zero-width characters and the BOM are removed. U+2010–U+2015 and the
        // minus sign become '-'.
        var s = new string(text.Where(c => c is not ('\u00AD' or '\u200B' or '\u200C' or '\u200D' or '\uFEFF')).Select(c => c is >= '\u2010' and <= '\u2015' or '\u2212' ? '-' : c).ToArray());
        if (keepPrefix) return s;
        // Everything up to and including the first FOTOBOX is dropped, so any text before it in a
        // pasted line goes too.
        int prefixAt = s.IndexOf(Prefix, StringComparison.OrdinalIgnoreCase);
        if (prefixAt >= 0) s = s[(prefixAt + Prefix.Length)..];
        // Strips quotes, brackets and punctuation from both ends, including the '-' left over
        // after the prefix.
        return s.Trim().Trim('"', '\'', '„', '“', '”', '‚', '‘', '’', '«', '»', '‹', '›', '<', '>', '(', ')', '[', ']', '.', ',', ';', ':', '-', ' ');
    }

    /// <summary>
    /// The last group can be shorter than 5. Decode skips the hyphens again.
    /// </summary>
    internal static string Format(string base32) =>
        // Groups of 5: "FOTOBOX-XXXXX-XXXXX-…".
        Prefix + "-" + string.Join("-", base32.Chunk(5).Select(c => new string(c)));
}
