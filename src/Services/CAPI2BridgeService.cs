/*
 * Runs an external CAPI2 bridge executable as a hidden child process while the app is open. It
 * turns the bridge's line-based stdout into IncomingCall and StatusChanged events. Start always
 * calls Stop first, so at most one bridge process is owned at a time, and Dispose simply calls
 * Stop. Output and error lines arrive through asynchronous reads on threads other than the
 * caller's, so event handlers must marshal to the UI themselves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ModernPos.Services;

/// <summary>
/// Startet die CAPI2-Bridge während die Cashier-App läuft.
/// Die Bridge ist bewusst ein eigener Prozess mit zeilenweisen Events:
/// CALL|0176...  |  STATUS|connected
/// </summary>
public sealed class Capi2BridgeService : IDisposable
{
    private Process? _process;
    public event Action<string>? IncomingCall;
    public event Action<bool, string>? StatusChanged;

    /// <summary>
    /// Reports failure through StatusChanged instead of throwing, both when no bridge file exists
    /// and when starting fails.
    /// </summary>
    public void Start(string? bridgePath = null, string? capiDllPath = null)
    {
        Stop();
        bridgePath = ResolveBridgePath(bridgePath);
        if (string.IsNullOrWhiteSpace(bridgePath) || !File.Exists(bridgePath))
        {
            Status(false, "CAPI2 Bridge fehlt");
            return;
        }

        try
        {
            _process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = bridgePath,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                },
                EnableRaisingEvents = true
            };
            // Prepending the DLL's folder to the child's PATH lets the bridge find that library
            // when loading it. The ';' separator follows Windows PATH syntax.
            if (!string.IsNullOrWhiteSpace(capiDllPath) && File.Exists(capiDllPath))
            {
                var dir = Path.GetDirectoryName(capiDllPath);
                if (!string.IsNullOrWhiteSpace(dir))
                    _process.StartInfo.Environment["PATH"] = dir + ";" + Environment.GetEnvironmentVariable("PATH");
            }

            _process.OutputDataReceived += (_, e) => HandleLine(e.Data);
            _process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Status(false, "CAPI2: " + e.Data); };
            _process.Exited += (_, _) => Status(false, "CAPI2 Bridge getrennt");

            if (!_process.Start())
            {
                Status(false, "CAPI2 Bridge konnte nicht gestartet werden");
                return;
            }

            // Without these two calls the OutputDataReceived and ErrorDataReceived handlers never
            // receive lines.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Status(true, "CAPI2 Bridge startet...");
        }
        catch (Exception ex)
        {
            Status(false, "CAPI2 Bridge Fehler: " + ex.Message);
        }
    }

    /// <summary>
    /// A configured path is used only if the file exists. Otherwise the candidates are tried in
    /// order. If none exists, the first candidate is still returned so that Start's existence check
    /// reports it as missing.
    /// </summary>
    public static string ResolveBridgePath(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        var baseDir = AppContext.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(baseDir, "CapiBridge32", "IxroNorCapiBridge32.exe"),
            Path.Combine(baseDir, "IxroNorCapiBridge32.exe"),
            Path.Combine(Directory.GetCurrentDirectory(), "IxroNorCapiBridge32.exe"),
            Path.GetFullPath(Path.Combine(baseDir, "..", "IxroNorCapiBridge32.exe"))
        };
        return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
    }

    /// <summary>
    /// Tries the system directory, then SysWOW64, then two vendor install folders. Returns an empty
    /// string when none exists, which Start treats as "no DLL given".
    /// </summary>
    public static string AutoDetectCapiDll()
    {
        var candidates = new[]
        {
            Path.Combine(Environment.SystemDirectory, "capi2032.dll"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysWOW64", "capi2032.dll"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Gerdes Aktiengesellschaft\PrimuX ISDN\capi2032.dll"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Gerdes Aktiengesellschaft\PrimuX ISDN\capi20.dll"),
        };
        return candidates.FirstOrDefault(File.Exists) ?? "";
    }

    private void HandleLine(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        if (line.StartsWith("CALL|", StringComparison.OrdinalIgnoreCase))
        {
            // Strips the five-character prefix. "CALL|  abc " yields "abc". An empty caller raises
            // no IncomingCall but still reports a status.
            var caller = line[5..].Trim();
            if (!string.IsNullOrWhiteSpace(caller)) IncomingCall?.Invoke(caller);
            Status(true, "CAPI2: Anruf von " + caller);
            return;
        }

        if (line.StartsWith("STATUS|", StringComparison.OrdinalIgnoreCase))
        {
            var msg = line[7..].Trim();
            // A message containing "Fehler", "nicht" or "fehl" in any case counts as a failure.
            // "STATUS|connected" is reported as ok. Lines with any other prefix are ignored.
            var ok = !msg.Contains("Fehler", StringComparison.OrdinalIgnoreCase)
                     && !msg.Contains("nicht", StringComparison.OrdinalIgnoreCase)
                     && !msg.Contains("fehl", StringComparison.OrdinalIgnoreCase);
            Status(ok, msg);
        }
    }

    private void Status(bool ok, string msg) => StatusChanged?.Invoke(ok, msg);

    public void Stop()
    {
        // Kill(true) ends the whole process tree. The exception it may throw when the process
        // exits between the check and the kill is swallowed.
        try { if (_process is { HasExited: false }) _process.Kill(true); } catch { }
        _process?.Dispose();
        _process = null;
    }

    public void Dispose() => Stop();
}
