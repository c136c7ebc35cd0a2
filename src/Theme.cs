/*
 * Holds the app-wide colors as static properties with private setters, plus font names, font
 * factories and a category-to-color lookup. ApplyDesign picks one of the palettes named in
 * DesignNames and hands seventeen colors to Set, which is the only code that rewrites the
 * properties. Colors that Set does not take keep their initial values under every design. Because
 * each color is read at call time, controls pick up a new palette only when they read Theme again
 * after ApplyDesign.
 */
using System;
using System.Drawing;

namespace ModernPos;

/// <summary>
/// Zentrale Design-Konstanten.
/// Dark Theme im Stil: Slate-Sidebar + Orange-Akzent + hellem Content-Bereich.
/// </summary>
public static class Theme
{
    // ----- Farben (werden über Theme.ApplyDesign skinnbar gemacht) -----
    // Die statischen Properties unten sind bewusst NICHT readonly, damit die
    // Designwahl zur Laufzeit angewendet werden kann. ApplyDesign() setzt sie.

    // Dunkler App-Hintergrund (Slate navy)
    public static Color WindowBg        { get; private set; } = C(15,  23,  42);

    // Header — etwas dunkler als Sidebar
    public static Color HeaderBg        { get; private set; } = C(10,  16,  31);
    /// <summary>
    /// HeaderDk and HeaderSub are the third and fourth arguments of Set, so every design replaces
    /// them.
    /// </summary>
    public static Color HeaderDk        { get; private set; } = C(2,   6,   23);
    public static Color HeaderSub       { get; private set; } = C(30,  41,  59);

    // Linke Navigationsleiste (Slate)
    public static Color SidePanelBg     { get; private set; } = C(20,  30,  48);

    // Mittelteil: ruhige Produktfläche; Bilder liefern den Kontrast.
    public static Color CenterBg        { get; private set; } = C(245, 247, 250);

    // Moderne, weiche Flächen statt flacher Galaxus-Kacheln
    public static Color Card            { get; private set; } = C(26, 37, 56);
    /// <summary>
    /// CardLight is not a parameter of Set, so it stays white under every design.
    /// </summary>
    public static Color CardLight       { get; private set; } = Color.White;
    public static Color CardSoft        { get; private set; } = C(244, 247, 251);
    public static Color Border          { get; private set; } = C(48, 61, 84);
    public static Color BorderLight     { get; private set; } = C(226, 232, 240);

    // Modifier-Kacheln in der Sidebar
    public static Color Tile            { get; private set; } = C(34,  46,  68);
    /// <summary>
    /// TileHover and TilePressed are replaced by each palette along with Tile.
    /// </summary>
    public static Color TileHover       { get; private set; } = C(48,  62,  88);
    public static Color TilePressed     { get; private set; } = C(28,  38,  56);

    // Text
    public static Color TextLight       { get; private set; } = C(248, 250, 252);
    /// <summary>
    /// TextDim is the only text color that Set replaces. TextMuted, TextDark and TextBody keep
    /// these initial values in all designs, as does TextLight above.
    /// </summary>
    public static Color TextDim         { get; private set; } = C(148, 163, 184);
    public static Color TextMuted       { get; private set; } = C(100, 116, 139);
    public static Color TextDark        { get; private set; } = C(15,  23,  42);
    public static Color TextBody        { get; private set; } = C(51,  65,  85);

    // Akzentfarben
    public static Color Primary         { get; private set; } = C(249, 115, 22);   // Orange
    public static Color PrimaryHover    { get; private set; } = C(234, 88,  12);
    public static Color PrimaryPale     { get; private set; } = C(253, 186, 116);

    /// <summary>
    /// Success and the other status colors below are never passed to Set, so they are fixed across
    /// designs. CategoryAccent returns Success for "mit".
    /// </summary>
    public static Color Success         { get; private set; } = C(34,  197, 94);
    public static Color SuccessDark     { get; private set; } = C(21,  128, 61);
    public static Color SuccessPale     { get; private set; } = C(134, 239, 172);

    /// <summary>
    /// Returned by CategoryAccent for drink categories, unchanged by any design.
    /// </summary>
    public static Color Info            { get; private set; } = C(59,  130, 246);
    public static Color InfoPale        { get; private set; } = C(191, 219, 254);

    /// <summary>
    /// Returned by CategoryAccent for the exact name "ohne".
    /// </summary>
    public static Color Danger          { get; private set; } = C(239, 68,  68);
    public static Color DangerPale      { get; private set; } = C(254, 202, 202);

    /// <summary>
    /// Warning is likewise untouched by ApplyDesign.
    /// </summary>
    public static Color Warning         { get; private set; } = C(245, 158, 11);

    // ----- Skinnable Design-Paletten -----
    public static string[] DesignNames =>
    [
        "Maxi Dark",
        "Graphite Orange",
        "Alpine Blue",
        "Olive Bistro",
        "Ruby Kitchen",
        "Nordic Teal",
        "Midnight Gold",
        "Clean Slate",
        "Espresso Lime",
        "Ocean Coral"
    ];

    /// <summary>
    /// Setzt die aktuell verwendete Farbpalette. Das aktuelle Projekt nutzt
    /// überall Theme.*, deshalb reicht diese zentrale Umschaltung.
    /// </summary>
    public static void ApplyDesign(string? name)
    {
        // The name is trimmed and lowercased, so "  Nordic TEAL" selects the nordic teal case.
        // Null becomes "Maxi Dark", which has no case of its own and falls to default, as does any
        // unknown name.
        switch ((name ?? "Maxi Dark").Trim().ToLowerInvariant())
        {
            // Each case passes seventeen colors in Set's parameter order: window, header, header
            // dark, header sub, side panel, center, card, card soft, border, border light, tile,
            // tile hover, tile pressed, dim text, primary, primary hover and primary pale.
            case "graphite orange":
                Set(
                    C(17,24,39), C(8,13,24), C(3,7,18), C(31,41,55), C(24,34,50),
                    C(246,248,251), C(31,41,55), C(244,246,250),
                    C(55,65,81), C(226,232,240), C(39,52,72), C(56,72,96), C(31,41,55),
                    C(156,163,175), C(249,115,22), C(234,88,12), C(253,186,116));
                break;

            // Same seventeen-color order as every case; only the values differ.
            case "alpine blue":
                Set(
                    C(12,31,58), C(6,22,45), C(2,10,24), C(20,48,82), C(14,38,68),
                    C(244,248,252), C(22,47,78), C(241,246,251),
                    C(45,75,112), C(219,229,240), C(28,60,96), C(42,82,126), C(22,47,78),
                    C(147,175,204), C(14,165,233), C(2,132,199), C(186,230,253));
                break;

            case "olive bistro":
                Set(
                    C(23,35,29), C(12,24,18), C(5,13,10), C(37,54,45), C(27,43,35),
                    C(247,248,243), C(35,51,42), C(246,247,241),
                    C(61,75,63), C(224,228,218), C(47,64,52), C(66,84,68), C(34,49,40),
                    C(171,184,172), C(132,204,22), C(101,163,13), C(217,249,157));
                break;

            case "ruby kitchen":
                Set(
                    C(35,19,29), C(24,10,20), C(13,5,12), C(55,30,45), C(45,24,38),
                    C(250,246,248), C(54,31,45), C(250,244,247),
                    C(87,55,72), C(235,221,228), C(67,38,55), C(92,52,74), C(50,28,43),
                    C(197,166,181), C(244,63,94), C(225,29,72), C(253,164,175));
                break;

            case "nordic teal":
                Set(
                    C(13,33,39), C(5,22,28), C(2,10,14), C(22,55,64), C(16,43,51),
                    C(243,249,249), C(24,53,62), C(239,248,248),
                    C(45,78,88), C(215,234,235), C(30,70,82), C(45,93,106), C(22,54,64),
                    C(151,188,193), C(20,184,166), C(13,148,136), C(153,246,228));
                break;

            case "midnight gold":
                Set(
                    C(18,20,33), C(8,10,24), C(3,5,14), C(34,37,58), C(24,28,45),
                    C(248,247,242), C(35,38,58), C(247,246,239),
                    C(58,62,86), C(230,226,214), C(45,49,73), C(63,68,96), C(34,37,58),
                    C(166,170,190), C(245,158,11), C(217,119,6), C(252,211,77));
                break;

            case "clean slate":
                Set(
                    C(30,41,59), C(15,23,42), C(2,6,23), C(51,65,85), C(36,48,68),
                    C(248,250,252), C(40,52,72), C(248,250,252),
                    C(71,85,105), C(226,232,240), C(51,65,85), C(71,85,105), C(40,52,72),
                    C(148,163,184), C(99,102,241), C(79,70,229), C(199,210,254));
                break;

            case "espresso lime":
                Set(
                    C(31,25,22), C(20,14,12), C(10,7,6), C(54,43,36), C(42,33,29),
                    C(248,247,242), C(52,42,36), C(247,246,240),
                    C(83,69,59), C(231,225,215), C(63,52,45), C(87,72,62), C(49,39,34),
                    C(188,176,162), C(163,230,53), C(132,204,22), C(217,249,157));
                break;

            case "ocean coral":
                Set(
                    C(13,28,43), C(5,18,32), C(2,8,18), C(23,53,75), C(16,39,59),
                    C(244,249,251), C(24,52,72), C(240,248,251),
                    C(48,80,102), C(219,234,240), C(31,67,91), C(45,91,118), C(23,52,72),
                    C(151,180,196), C(251,113,133), C(244,63,94), C(253,164,175));
                break;

            // These arguments equal the property initializers one for one, so the default restores
            // the startup palette after another design was applied.
            default:
                Set(
                    C(15,23,42), C(10,16,31), C(2,6,23), C(30,41,59), C(20,30,48),
                    C(245,247,250), C(26,37,56), C(244,247,251),
                    C(48,61,84), C(226,232,240), C(34,46,68), C(48,62,88), C(28,38,56),
                    C(148,163,184), C(249,115,22), C(234,88,12), C(253,186,116));
                break;
        }
    }

    /// <summary>
    /// Assigns the seventeen properties in one go. Properties missing from this list, such as
    /// CardLight, TextLight or Success, keep their current values.
    /// </summary>
    private static void Set(
        Color window, Color header, Color headerDk, Color headerSub,
        Color side, Color center, Color card, Color cardSoft,
        Color border, Color borderLight, Color tile, Color tileHover, Color tilePressed,
        Color textDim, Color primary, Color primaryHover, Color primaryPale)
    {
        WindowBg = window; HeaderBg = header; HeaderDk = headerDk; HeaderSub = headerSub;
        SidePanelBg = side; CenterBg = center; Card = card; CardSoft = cardSoft;
        Border = border; BorderLight = borderLight; Tile = tile; TileHover = tileHover; TilePressed = tilePressed;
        TextDim = textDim; Primary = primary; PrimaryHover = primaryHover; PrimaryPale = primaryPale;
    }

    /// <summary>
    /// Checks substrings in a fixed order and returns on the first hit, so "Pizza Pasta" gets the
    /// pizza color. The name is trimmed and lowercased first, so " Getraenke " matches "getraenk"
    /// and returns Info. Null or empty input falls through to Primary.
    /// </summary>
    public static Color CategoryAccent(string? name)
    {
        var n = (name ?? "").Trim().ToLowerInvariant();
        if (n.Contains("pizza")) return C(239, 68, 68);
        if (n.Contains("pasta")) return C(217, 119, 6);
        if (n.Contains("salat")) return C(34, 197, 94);
        if (n.Contains("getraenk") || n.Contains("getrank") || n.Contains("drink")) return Info;
        if (n.Contains("dessert")) return C(168, 85, 247);
        if (n.Contains("burger")) return C(217, 70, 239);
        if (n.Contains("kebab") || n.Contains("doner")) return C(202, 138, 4);
        if (n.Contains("suppe")) return C(14, 165, 233);
        // These three checks need the whole trimmed name to match, unlike the substring tests
        // above. "ohne Zwiebeln", for example, falls through to Primary.
        if (n == "mit") return Success;
        if (n == "ohne") return Danger;
        if (n == "gratis") return Primary;
        return Primary;
    }

    // ----- Schriften -----
    public static readonly string FontFamily     = "Segoe UI";
    /// <summary>
    /// The bold faces use a separate family name as well as FontStyle.Bold. The icon font has a
    /// named fallback for systems that lack it.
    /// </summary>
    public static readonly string FontFamilyBold = "Segoe UI Semibold";
    public static readonly string FontIcon       = "Segoe Fluent Icons";
    public static readonly string FontIconFallback = "Segoe MDL2 Assets";

    /// <summary>
    /// Each access constructs a new Font object, so two reads never return the same instance, and
    /// the caller owns the one it gets.
    /// </summary>
    public static Font H1      => new(FontFamily,     28f, FontStyle.Bold);
    public static Font H2      => new(FontFamily,     20f, FontStyle.Bold);
    public static Font H3      => new(FontFamilyBold, 14f, FontStyle.Bold);
    public static Font H4      => new(FontFamilyBold, 11f, FontStyle.Bold);
    public static Font Body    => new(FontFamily,     10f);
    public static Font BodyBold=> new(FontFamilyBold, 10f, FontStyle.Bold);
    public static Font Small   => new(FontFamily,      8.5f);
    public static Font SmallBold=>new(FontFamilyBold, 8.5f, FontStyle.Bold);

    /// <summary>
    /// FromArgb with three components yields a fully opaque color.
    /// </summary>
    private static Color C(int r, int g, int b) => Color.FromArgb(r, g, b);
}
