/*
 * Defines the supported photo print formats and picks the printer driver paper that best matches
 * one. MatchPaper and MatchStripPaper filter driver papers by name patterns and by a size
 * deviation of at most SizeTolerance, then rank the remaining candidates. CoverCrop computes the
 * pixel region of a photo that fills a target aspect ratio. The regexes and helpers at the bottom
 * are the shared building blocks for this matching.
 */
using System.Text.RegularExpressions;

namespace Fotobox.Core;

public static class PrintFormats
{
    public static readonly PrintFormat Photo10x15 = new(
        "10x15", "10 × 15 cm (6 × 4 Zoll)", 1844, 1240, 600, 400,
        ["(6x4)", "6x4", "4x6", "PC 6x4"]);

    public static readonly PrintFormat Photo13x18 = new(
        "13x18", "13 × 18 cm (7 × 5 Zoll)", 2138, 1548, 700, 500,
        ["(5x7)", "5x7", "7x5"]);

    public static readonly PrintFormat Photo15x20 = new(
        "15x20", "15 × 20 cm (8 × 6 Zoll)", 2436, 1844, 800, 600,
        ["(6x8)", "6x8", "8x6"]);

    public static readonly PrintFormat Photo15x23 = new(
        "15x23", "15 × 23 cm (9 × 6 Zoll)", 2740, 1844, 900, 600,
        ["(6x9)", "6x9", "9x6"]);

    public static IReadOnlyList<PrintFormat> All { get; } = [Photo10x15, Photo13x18, Photo15x20, Photo15x23];

    public static PrintFormat Default => Photo10x15;

    /// <summary>
    /// An unknown or null id does not throw; it falls back to Default (10 × 15).
    /// </summary>
    public static PrintFormat ById(string id)
        => All.FirstOrDefault(f => f.Id == id) ?? Default;

    public static bool IsCuttingName(string name) => Cutting.IsMatch(name);

    /// <summary>
    /// Excludes cutting and strip layouts and anything off by more than 35 in either side, then
    /// ranks what remains. Preferred names come first in their list order, then borderless before
    /// bordered, then names not starting with "PR", then the smallest deviation. Returns null if
    /// nothing survives the filter.
    /// </summary>
    public static DriverPaper? MatchPaper(PrintFormat format, IEnumerable<DriverPaper> papers)
        => papers
            .Where(p => !IsCuttingName(p.Name) && Deviation(format, p) is { } d && d <= SizeTolerance)
            .OrderBy(p => PreferredRank(format, p.Name))
            .ThenBy(p => Bordered.IsMatch(p.Name) ? 1 : 0)
            .ThenBy(p => p.Name.TrimStart().StartsWith("PR", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(p => Deviation(format, p))
            .FirstOrDefault();

    /// <summary>
    /// Strip inserts are measured against the 10 × 15 size; among the matches, borderless papers
    /// win, then the smallest deviation.
    /// </summary>
    public static DriverPaper? MatchStripPaper(IEnumerable<DriverPaper> papers)
        => papers
            .Where(p => StripPaper.IsMatch(p.Name) && Deviation(Photo10x15, p) is { } d && d <= SizeTolerance)
            .OrderBy(p => Bordered.IsMatch(p.Name) ? 1 : 0)
            .ThenBy(p => Deviation(Photo10x15, p))
            .FirstOrDefault();

    /// <summary>Füllbildausschnitt (Cover-Crop) in Pixeln (x, y, breite, höhe) des Fotos — es wird so beschnitten, dass das Zielverhältnis ganz gefüllt wird.</summary>
    public static (float x, float y, float w, float h) CoverCrop(int imageWidth, int imageHeight, int targetWidth, int targetHeight)
    {
        // A non-positive dimension makes the ratio meaningless, so the whole image is returned
        // uncropped.
        if (targetWidth <= 0 || targetHeight <= 0 || imageWidth <= 0 || imageHeight <= 0)
            return (0, 0, imageWidth, imageHeight);
        double target = (double)targetWidth / targetHeight;
        // If the image is wider than the target, it keeps full height and trims equally left and
        // right. Example: a 4000×2000 image with a 4:3 target gives w ≈ 2666.7 and x ≈ 666.7.
        if ((double)imageWidth / imageHeight > target)
        {
            float w = (float)(imageHeight * target);
            return ((imageWidth - w) / 2f, 0f, w, imageHeight);
        }
        // Otherwise it keeps full width and trims top and bottom. Example: a 3000×3000 image with
        // a 3:2 target gives h = 2000 and y = 500.
        float h = (float)(imageWidth / target);
        return (0f, (imageHeight - h) / 2f, imageWidth, h);
    }

    /// <summary>
    /// Matches multi-image and cut layouts: 2×6 or 6×2 strips, "×2" multiples, "cut", "strip",
    /// "split", "N-up", and three-part sizes. It also matches "schnitt" unless the word is preceded
    /// by "be" or "an".
    /// </summary>
    private static readonly Regex Cutting =
        new(@"2\s*[x×]\s*6|6\s*[x×]\s*2|[x×]\s*2\b|\)\s*[x×]\s*(\d|N)\b|\bcut\b|2\s*-?\s*inch|strip|streifen|(?<!be|an)schnitt|\b\d\s*-?\s*up\b|split|\d\s*[x×]\s*\d+(?:[.,]\d+)?\s*[x×]\s*\d",
            RegexOptions.IgnoreCase);

    /// <summary>Alle Streifeneinlagen des Druckers werden als eigenständige 10×15-Formate betrieben.</summary>
    private static readonly Regex StripPaper =
        new(@"2\s*[x×]\s*6|6\s*[x×]\s*2\b|2\s*-?\s*inch|strip|streifen|\bsplit\b", RegexOptions.IgnoreCase);

    private static readonly Regex Bordered = new(@"\bborder(ed)?\b|\bmit\s+Rand\b", RegexOptions.IgnoreCase);

    public const int SizeTolerance = 35;

    /// <summary>
    /// Orients the paper so the short side is compared with the short side. The result is the
    /// larger of the two side errors. Example: side errors of 10 and 40 give 40, which is rejected
    /// because it exceeds 35.
    /// </summary>
    private static int? Deviation(PrintFormat format, DriverPaper paper)
    {
        (int shortSide, int longSide) = paper.Width < paper.Height ? (paper.Width, paper.Height) : (paper.Height, paper.Width);
        return Math.Max(Math.Abs(longSide - format.LongInch100), Math.Abs(shortSide - format.ShortInch100));
    }

    /// <summary>
    /// Returns the list index of the first equal name after simplification. Unlisted names get
    /// Count, so they sort after every listed one.
    /// </summary>
    private static int PreferredRank(PrintFormat format, string name)
    {
        string key = Simplify(name);
        for (int i = 0; i < format.PreferredPaperNames.Count; i++)
            if (key == Simplify(format.PreferredPaperNames[i])) return i;
        return format.PreferredPaperNames.Count;
    }

    /// <summary>
    /// Lowercases the name and drops everything except letters and digits. "(6x4)" and "6x4" both
    /// become "6x4", and "PC 6x4" becomes "pc6x4".
    /// </summary>
    private static string Simplify(string name) => new(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
