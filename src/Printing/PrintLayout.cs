namespace ModernPos.Printing;

public sealed record PrintLayout(
    string Name,
    int PaperWidth,
    int PaperHeight,
    int LineWidth,
    float FontSize,
    float BigFontSize,
    float LeftMargin,
    float TopMargin)
{
    public static PrintLayout FromName(string value)
    {
        // Matching ignores case and surrounding spaces. Null, empty or unknown names fall back to
        // 80mm.
        return (value ?? "").Trim().ToUpperInvariant() switch
        {
            "54MM" => new PrintLayout("54mm", 213, 900, 29, 8.4f, 10.2f, 3f, 4f),
            "A5" => new PrintLayout("A5", 583, 827, 70, 9.5f, 12f, 24f, 24f),
            "A4" => new PrintLayout("A4", 827, 1169, 90, 10f, 13f, 32f, 32f),
            _ => new PrintLayout("80mm", 302, 1200, 34, 9.7f, 12.2f, 5f, 5f)
        };
    }

    /// <summary>
    /// Subtracts both side margins and never goes below 40. For 80mm this is 302 - 10 = 292.
    /// </summary>
    public int PrintableWidth => Math.Max(40, PaperWidth - (int)Math.Ceiling(LeftMargin * 2));

    /// <summary>
    /// Mono draws on a printer page 100/72 too large, as if hundredths of an inch were points; this
    /// scales the page back, elsewhere it does nothing.
    /// </summary>
    public static void FitMonoPage(Graphics g)
    {
        if (Type.GetType("Mono.Runtime") != null)
        {
            g.ScaleTransform(0.72f, 0.72f);
        }
    }
}
