using System.Globalization;
using System.Text;

namespace Fotobox.Core.Media;

/// <summary>
/// A color look-up table that maps each color of a photo to a new one — a ".cube"
/// file, the format Adobe, DaVinci Resolve, Lightroom and every other grading program
/// and filter website exports. A 3D table describes the complete grading (warmth,
/// film look, black and white), one 1D part only the tone curve per channel.
/// </summary>
/// <remarks>
/// The Adobe specification: within the data "the red component will change fastest,
/// followed by green, followed by blue -- therefore blue is the outermost loop" —
/// so entry i writes red in its first value.
/// </remarks>
public sealed class CubeLut
{
    public const string FileExtension = ".cube";

    /// <summary>Largest accepted LUT_3D_SIZE.</summary>
    public const int MaxSize3D = 129;

    /// <summary>Largest accepted LUT_1D_SIZE.</summary>
    public const int MaxSize1D = 65536;

    /// <summary>80 MB is more than a 129 cubed table with all values and comments needs.</summary>
    public const long MaxFileBytes = 80L * 1024 * 1024;

    public string? Title { get; }

    public int Size3D { get; }

    /// <summary>Interleaved r,g,b of a <see cref="Size3D"/> cubed table; null without a 3D table.</summary>
    public float[]? Table3D { get; }

    public int Size1D { get; }

    /// <summary>Per channel: interleaved r,g,b of a <see cref="Size1D"/> table; null without a 1D table.</summary>
    public float[]? Table1D { get; }

    public float[] DomainMin1D { get; }

    public float[] DomainMax1D { get; }

    public float[] DomainMin3D { get; }

    public float[] DomainMax3D { get; }

    public bool Has3D => Size3D > 0;

    public bool Has1D => Size1D > 0;

    CubeLut(string? title, int size1D, float[]? table1D,
        int size3D, float[]? table3D,
        float[] min1D, float[] max1D, float[] min3D, float[] max3D)
    {
        Title = title;
        Size1D = size1D;
        Table1D = table1D;
        Size3D = size3D;
        Table3D = table3D;
        DomainMin1D = min1D;
        DomainMax1D = max1D;
        DomainMin3D = min3D;
        DomainMax3D = max3D;
    }

    /// <summary>Reads and parses a ".cube" file.</summary>
    /// <exception cref="InvalidDataException">The file is missing, too big or not a valid .cube file.</exception>
    public static CubeLut Load(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists) throw new InvalidDataException("Die Datei gibt es nicht (mehr).");
        // This check runs on the file length, so an oversized file is refused without being read
        // into memory.
        if (file.Length > MaxFileBytes) throw new InvalidDataException(
            "Die Datei ist zu groß für einen Look. Bitte als .cube mit höchstens 65 Stufen (LUT_3D_SIZE 65) exportieren.");
        return Parse(File.ReadAllBytes(path));
    }

    /// <summary>
    /// Like <see cref="Parse(byte[])"/>, but returns why the file is no .cube file
    /// instead of throwing — for the import dialog.
    /// </summary>
    public static CubeLut? TryParse(byte[] bytes, out string? error)
    {
        try
        {
            error = null;
            return Parse(bytes);
        }
        catch (InvalidDataException exception)
        {
            error = exception.Message;
            return null;
        }
    }

    /// <summary>
    /// Reads a .cube file from its raw bytes. A .cube file is plain text (or UTF-8),
    /// never binary, so binary files are recognized here — and refused with a readable
    /// message — instead of failing later on a color token.
    /// </summary>
    /// <exception cref="InvalidDataException">No .cube file.</exception>
    public static CubeLut Parse(byte[] bytes)
    {
        if (bytes.Length == 0) throw new InvalidDataException("Die Datei ist leer.");
        if (bytes.Length > MaxFileBytes) throw new InvalidDataException("Die Datei ist zu groß für einen Look.");
        // A zero byte never occurs in text, so it marks a binary file before any decoding happens.
        if (Array.IndexOf(bytes, (byte)0) >= 0) throw new InvalidDataException(
            "Das ist keine .cube-Datei (kein Text). Bitte den Look als 3D-LUT im Format .cube exportieren.");
        // GetString replaces malformed UTF-8 with U+FFFD: a wrongly saved file then
        // shows up as unknown tokens instead of a silently wrong look.
        return Parse(new UTF8Encoding(false, false).GetString(bytes));
    }

    /// <summary>
    /// Reads a .cube file: size keywords, comments, values. A decimal comma
    /// instead of a decimal point is accepted — files saved by German tools use it.
    /// </summary>
    /// <exception cref="InvalidDataException">The content is no valid LUT.</exception>
    public static CubeLut Parse(string text)
    {
        string? title = null;
        int size1D = 0, size3D = 0;
        float[] domainMin = [0, 0, 0], domainMax = [1, 1, 1];
        float[]? range1D = null, range1DMax = null;
        float[]? range3D = null, range3DMax = null;
        float[]? values = null;
        int count = 0, lineNumber = 0;
        Span<float> triple = stackalloc float[3];

        foreach (ReadOnlySpan<char> raw in text.AsSpan().EnumerateLines())
        {
            lineNumber++;
            ReadOnlySpan<char> line = raw;

            int comment = line.IndexOf('#');
            if (comment >= 0) line = line[..comment];
            line = line.Trim();
            if (line.IsEmpty) continue;
            // GetString keeps a byte-order mark as U+FEFF, and only the first line can carry it.
            // It has to go before line[0] decides between color values and a keyword.
            if (lineNumber == 1 && line[0] == '\uFEFF') line = line[1..].TrimStart(); // BOM
            if (line.IsEmpty) continue;

            char first = line[0];
            // A leading digit, sign or point marks a data line. Everything else is treated as a
            // keyword, including tokens like "nan" or "inf".
            if (char.IsAsciiDigit(first) || first is '+' or '-' or '.')
            {
                // A color triple; three tokens.
                values ??= size3D == 0 && size1D == 0
                    ? throw new InvalidDataException($"Zeile {lineNumber}: Farbwerte stehen vor der Größenangabe (LUT_3D_SIZE). Die Datei ist keine gültige .cube-Datei.")
                    : new float[(size1D + (long)size3D * size3D * size3D) * 3];
                int tokens = 0;
                foreach (Range range in line.SplitAny(" \t"))
                {
                    ReadOnlySpan<char> token = line[range];
                    if (token.IsEmpty) continue;
                    if (tokens == 3) throw new InvalidDataException(
                        $"Zeile {lineNumber}: Erwartet werden drei Zahlen (Rot, Grün, Blau), hier stehen mehr.");
                    triple[tokens++] = Number(token, lineNumber);
                }
                if (tokens != 3) throw new InvalidDataException(
                    $"Zeile {lineNumber}: Erwartet werden drei Zahlen (Rot, Grün, Blau), hier stehen {tokens}.");
                // Lines beyond the declared size are refused rather than dropped, so a mismatched
                // header cannot yield a partly used table.
                if (count + 3 > values.Length) throw new InvalidDataException(
                    $"Die Datei enthält mehr Farbwerte, als ihre Größenangabe erlaubt ({Entries(size1D, size3D):N0}). Bitte den Look neu exportieren.");
                values[count++] = triple[0];
                values[count++] = triple[1];
                values[count++] = triple[2];
                continue;
            }

            int space = line.IndexOfAny(' ', '\t');
            // Keywords are compared case-insensitively.
            string keyword = (space < 0 ? line : line[..space]).ToString().ToUpperInvariant();
            ReadOnlySpan<char> rest = space < 0 ? [] : line[(space + 1)..].Trim();

            switch (keyword)
            {
                case "TITLE":
                    // Surrounding quotes are optional. A title consisting only of quotes or spaces
                    // counts as no title.
                    title = rest.Trim().Trim('"').Trim().ToString();
                    if (title.Length == 0) title = null;
                    break;
                case "LUT_3D_SIZE":
                    if (values is not null) throw new InvalidDataException(
                        $"Zeile {lineNumber}: LUT_3D_SIZE steht nach den Farbwerten. Die Datei ist keine gültige .cube-Datei.");
                    if (size3D != 0) throw new InvalidDataException(
                        $"Zeile {lineNumber}: LUT_3D_SIZE steht zweimal in der Datei.");
                    size3D = Size(rest, lineNumber, keyword, MaxSize3D);
                    break;
                case "LUT_1D_SIZE":
                    if (values is not null) throw new InvalidDataException(
                        $"Zeile {lineNumber}: LUT_1D_SIZE steht nach den Farbwerten. Die Datei ist keine gültige .cube-Datei.");
                    if (size1D != 0) throw new InvalidDataException(
                        $"Zeile {lineNumber}: LUT_1D_SIZE steht zweimal in der Datei.");
                    size1D = Size(rest, lineNumber, keyword, MaxSize1D);
                    break;
                case "DOMAIN_MIN":
                    domainMin = Triple(rest, lineNumber, keyword);
                    break;
                case "DOMAIN_MAX":
                    domainMax = Triple(rest, lineNumber, keyword);
                    break;
                case "LUT_1D_INPUT_RANGE":
                    (range1D, range1DMax) = Range(rest, lineNumber, keyword);
                    break;
                case "LUT_3D_INPUT_RANGE":
                    (range3D, range3DMax) = Range(rest, lineNumber, keyword);
                    break;
                default:
                    // Unknown keywords are skipped (some tools add their own). Before
                    // the first color line, a line that starts with neither a letter
                    // nor a number means the file is no LUT at all.
                    if (values is null && keyword.Length > 0 && !char.IsAsciiLetter(keyword[0])) throw new InvalidDataException(
                        $"Zeile {lineNumber}: „{Shorten(keyword)}“ ist weder eine Zahl noch eine bekannte Angabe.");
                    break;
            }
        }

        // Without LUT_3D_SIZE or LUT_1D_SIZE there are no color lines either, since the first one
        // would already have thrown.
        if (size1D == 0 && size3D == 0) throw new InvalidDataException(
            "Das ist keine .cube-Datei: Es fehlt die Größenangabe (LUT_3D_SIZE). Bitte den Look als 3D-LUT im Format .cube exportieren.");
        long expected = Entries(size1D, size3D) * 3L;
        if (count < expected) throw new InvalidDataException(count == 0
            ? "Die Datei enthält keine Farbwerte. Bitte den Look neu exportieren."
            : $"Die Datei ist unvollständig: Für diese Größe braucht es {Entries(size1D, size3D):N0} Farbwerte, enthalten sind {count / 3:N0}. Bitte den Look neu exportieren.");

        // An INPUT_RANGE overrides DOMAIN_MIN/MAX for its own table. Without either, both tables
        // use 0–1.
        float[] inMin1 = range1D ?? domainMin, inMax1 = range1DMax ?? domainMax;
        float[] inMin3 = range3D ?? domainMin, inMax3 = range3DMax ?? domainMax;
        for (int i = 0; i < 3; i++)
        {
            // The bounds must be strictly ordered for every channel. Equal bounds leave an input
            // range of zero width.
            if (!(inMin1[i] < inMax1[i]) || !(inMin3[i] < inMax3[i]))
                throw new InvalidDataException("Der Eingangsbereich ist ungültig: DOMAIN_MIN muss kleiner als DOMAIN_MAX sein.");
        }

        float[]? table1D = null, table3D = null;
        if (size1D > 0) table1D = values.AsSpan(0, size1D * 3).ToArray();
        // Without a 1D part, the parse buffer becomes the 3D table as it is. Otherwise the 3D part
        // starts after the size1D × 3 floats of the 1D part.
        if (size3D > 0) table3D = size1D == 0 ? values : values.AsSpan(size1D * 3).ToArray();

        return new CubeLut(title, size1D, table1D, size3D, table3D, inMin1, inMax1, inMin3, inMax3);
    }

    static long Entries(int size1D, int size3D) => size1D + (long)size3D * size3D * size3D;

    static float Number(ReadOnlySpan<char> token, int lineNumber)
    {
        // The .cube spec writes numbers with a decimal point; German notation with a
        // comma is accepted too rather than failing on every other file.
        ReadOnlySpan<char> span = token.Contains(',') && !token.Contains('.')
            ? token.ToString().Replace(',', '.').AsSpan() : token;
        if (!float.TryParse(span, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            throw new InvalidDataException($"Zeile {lineNumber}: „{Shorten(token.ToString())}“ ist keine Zahl.");
        // An overflowing value such as "1e39" parses as infinity and is refused here, as is an
        // explicit "Infinity".
        if (!float.IsFinite(value))
            throw new InvalidDataException($"Zeile {lineNumber}: „{Shorten(token.ToString())}“ ist keine gültige Farbe.");
        return value;
    }

    static int Size(ReadOnlySpan<char> text, int lineNumber, string keyword, int maximum)
    {
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int size))
            throw new InvalidDataException($"Zeile {lineNumber}: Nach {keyword} muss eine ganze Zahl stehen.");
        // Each axis of the grid needs at least two points, one for each end of the domain.
        if (size < 2) throw new InvalidDataException($"Zeile {lineNumber}: {keyword} {size} ist zu klein (mindestens 2).");
        if (size > maximum) throw new InvalidDataException(keyword == "LUT_3D_SIZE"
            ? $"{keyword} {size} ist zu groß (höchstens {maximum}). Bitte mit 33 oder 65 Stufen exportieren."
            : $"{keyword} {size} ist zu groß (höchstens {maximum}).");
        return size;
    }

    static float[] Triple(ReadOnlySpan<char> text, int lineNumber, string keyword)
    {
        var values = new List<float>(3);
        foreach (Range range in text.SplitAny(" \t"))
        {
            if (!text[range].IsEmpty) values.Add(Number(text[range], lineNumber));
        }
        if (values.Count != 3) throw new InvalidDataException(
            $"Zeile {lineNumber}: Nach {keyword} müssen drei Zahlen stehen (Rot, Grün, Blau).");
        return values.ToArray();
    }

    static (float[] Min, float[] Max) Range(ReadOnlySpan<char> text, int lineNumber, string keyword)
    {
        var values = new List<float>(2);
        foreach (Range range in text.SplitAny(" \t"))
        {
            if (!text[range].IsEmpty) values.Add(Number(text[range], lineNumber));
        }
        if (values.Count != 2) throw new InvalidDataException(
            $"Zeile {lineNumber}: Nach {keyword} müssen zwei Zahlen stehen (von, bis).");
        // The range keywords give one "from" and one "to" value, which apply equally to all three
        // channels.
        return ([values[0], values[0], values[0]], [values[1], values[1], values[1]]);
    }

    static string Shorten(string text) => text.Length <= 30 ? text : text[..30] + "…";

    /// <summary>
    /// A 3D LUT evaluated from <paramref name="color"/>: components are the
    /// input color per channel (0–1), results the output.
    /// </summary>
    public static CubeLut Create3D(int size, Func<float, float, float, (float R, float G, float B)> color, string? title = null,
        float domainMin = 0, float domainMax = 1)
    {
        if (size is < 2 or > MaxSize3D) throw new ArgumentOutOfRangeException(nameof(size));
        // At the maximum of 129, this is 129³ × 3 = 6,440,067 floats, which still fits an int.
        var table = new float[size * size * size * 3];
        int count = 0;
        // Blue is the outer loop and red the inner one, the same order Parse expects, so the table
        // round-trips through ToCubeText.
        for (int b = 0; b < size; b++)
        {
            for (int g = 0; g < size; g++)
            {
                for (int r = 0; r < size; r++)
                {
                    // For example, size 33 over 0–1 gives a step of 1/32 = 0.03125. The last
                    // index, 32, lands exactly on domainMax.
                    float step = (domainMax - domainMin) / (size - 1);
                    var (red, green, blue) = color(domainMin + r * step, domainMin + g * step, domainMin + b * step);
                    table[count++] = red;
                    table[count++] = green;
                    table[count++] = blue;
                }
            }
        }
        float[] min = [domainMin, domainMin, domainMin], max = [domainMax, domainMax, domainMax];
        return new CubeLut(title, 0, null, size, table, min, max, min, max);
    }

    /// <summary>The identity LUT: every color stays unchanged — a neutral starting point to tweak.</summary>
    public static CubeLut Identity(int size) => Create3D(size, (r, g, b) => (r, g, b), title: "Identität");

    /// <summary>Writes the table back as .cube text (invariant numbers, six decimals).</summary>
    public string ToCubeText()
    {
        var text = new StringBuilder();
        text.Append("# Erzeugt von der Fotobox von Musterwerkstatt\n");
        // The title is written in quotes and Parse trims every quote from both ends, so inner
        // quotes become apostrophes.
        if (Title is not null) text.Append("TITLE \"").Append(Title.Replace("\"", "'")).Append("\"\n");
        // A LUT with both parts cannot be written. The partly filled builder is discarded with the
        // exception.
        if (Has3D && Has1D) throw new NotSupportedException("Nur einzelne 1D- oder 3D-LUTs lassen sich schreiben.");
        int size = Has3D ? Size3D : Size1D;
        float[] table = Has3D ? Table3D : Table1D, min = Has3D ? DomainMin3D : DomainMin1D, max = Has3D ? DomainMax3D : DomainMax1D;
        text.Append(Has3D ? "LUT_3D_SIZE " : "LUT_1D_SIZE ").Append(size.ToString(CultureInfo.InvariantCulture)).Append('\n');
        // Keywords are only written when they say something: a DOMAIN_MIN of 0 0 0 and
        // a DOMAIN_MAX of 1 1 1 are the defaults and remain implied otherwise.
        if (min.Any(v => v != 0) || max.Any(v => v != 1))
        {
            text.Append("DOMAIN_MIN ").AppendJoin(' ', min.Select(F)).Append('\n');
            text.Append("DOMAIN_MAX ").AppendJoin(' ', max.Select(F)).Append('\n');
        }
        // Six decimals keep, for example, 1/32 exact: "0.031250".
        static string F(float value) => value.ToString("0.000000", CultureInfo.InvariantCulture);
        text.Append('\n');
        for (int i = 0; i < table.Length; i += 3)
            text.Append(F(table[i])).Append(' ').Append(F(table[i + 1])).Append(' ').Append(F(table[i + 2])).Append('\n');
        return text.ToString();
    }
}
