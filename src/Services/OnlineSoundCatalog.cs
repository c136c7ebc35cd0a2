namespace ModernPos.Services;

// Placeholder until the online orders issue lands.
public static class OnlineSoundCatalog
{
    public const string DefaultFile = "Online-Bestellung-01.wav";
    public static string Resolve(string file) => "";
}
