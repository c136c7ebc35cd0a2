namespace ModernPos.Services;

/// <summary>
/// The alert sound of online orders: a name is a file in the Sounds folder of the program, an
/// absolute path is taken as it is.
/// </summary>
public static class OnlineSoundCatalog
{
    public const string DefaultFile = "Online-Bestellung-01.wav";

    /// <summary>
    /// False on a Linux machine without sound device (no /dev/snd): there Mono's players, the
    /// system sounds too, never return from playing and keep a CPU busy.
    /// </summary>
    public static bool DeviceAvailable { get; } = Environment.OSVersion.Platform != PlatformID.Unix || Directory.Exists("/dev/snd");

    public static string Resolve(string file) =>
        Path.IsPathRooted(file) ? file : Path.Combine(AppContext.BaseDirectory, "Sounds", file);
}
