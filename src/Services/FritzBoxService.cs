/*
 * Keeps a background connection to a call monitor on TCP port 1012 and raises IncomingCall with
 * the caller's number for each RING line. Start stops any earlier loop, then runs RunAsync on the
 * thread pool with a fresh cancellation token. The loop connects, reads lines until the stream
 * ends or fails, waits three seconds and reconnects until cancelled. StatusChanged reports
 * attempts, success, errors and shutdown, and both events are raised on the background thread.
 * Stop cancels the token and closes the current client.
 */
using System.IO;
using System.Net.Sockets;

namespace ModernPos.Services;

/// <summary>
/// FRITZ!Box CallMonitor (Port 1012): streamt Anrufe als
/// RING;<id>;<eigene Nr>;<Anrufer-Nr>;<connexid>; etc. Wir feuern bei RING
/// das Event IncomingCall mit der Anrufer-Nummer.
/// </summary>
public sealed class FritzBoxService : IDisposable
{
    /// <summary>
    /// A non-null, uncancelled source means a loop is running; Stop cancels, disposes and clears
    /// it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string _host = "";
    private TcpClient? _client;

    public event Action<string>? IncomingCall;
    public event Action<bool, string>? StatusChanged;

    public bool IsRunning => _cts is not null && !_cts.IsCancellationRequested;
    public string Host => _host;

    public void Start(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("Host fehlt", nameof(host));
        Stop();
        _host = host.Trim();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _ = Task.Run(() => RunAsync(_host, token), token);
    }

    private async Task RunAsync(string host, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // This loop closes only its own client: after a restart _client is the new loop's.
            TcpClient? client = null;
            try
            {
                StatusChanged?.Invoke(false, $"Verbinde {host}:1012…");
                _client = client = new TcpClient();
                // While connecting, cancellation also closes the socket; the registration ends as
                // soon as the connect returns.
                using (ct.Register(() => { try { client.Close(); } catch { } }))
                    await client.ConnectAsync(host, 1012, ct);
                StatusChanged?.Invoke(true, "FritzBox · verbunden");

                using var reader = new StreamReader(client.GetStream());
                // ReadLineAsync yields null when the peer closes the stream, which ends reading
                // and falls through to the delay and a reconnect.
                while (!ct.IsCancellationRequested && await reader.ReadLineAsync(ct) is { } line)
                    HandleLine(line);
            }
            catch (OperationCanceledException) { StatusChanged?.Invoke(false, "FritzBox · getrennt"); break; }
            catch (Exception ex) { StatusChanged?.Invoke(false, $"FritzBox · warte ({Trim(ex.Message)})"); }
            finally { try { client?.Close(); } catch { } client?.Dispose(); Interlocked.CompareExchange(ref _client, null, client); }

            // Three-second pause between attempts; cancellation during the pause leaves the loop
            // without another status event.
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); } catch (OperationCanceledException) { break; }
        }
    }

    private void HandleLine(string line)
    {
        // RING;0;<eigene Nr>;<anrufer>;<connexid>;
        var p = line.Split(';');
        // Only lines with at least four fields whose second field is RING count; the fourth field
        // is taken as the caller number.
        if (p.Length < 4) return;
        if (!p[1].Equals("RING", StringComparison.OrdinalIgnoreCase)) return;
        // An empty caller field is reported as "Unbekannt" rather than an empty string.
        var caller = string.IsNullOrWhiteSpace(p[3]) ? "Unbekannt" : p[3];
        IncomingCall?.Invoke(caller);
    }

    private void Status(bool connected, string msg) => StatusChanged?.Invoke(connected, msg);
    /// <summary>
    /// Longer messages keep their first 32 characters plus an ellipsis, so a 40-character error
    /// shows 32 of them.
    /// </summary>
    private static string Trim(string s) => s.Length <= 32 ? s : s[..32] + "…";

    /// <summary>
    /// Every step tolerates null fields, so Stop can run repeatedly or before any Start; closing
    /// the client also ends a read the loop is waiting on.
    /// </summary>
    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        _cts?.Dispose();
        _cts = null;
        try { _client?.Close(); } catch { }
        _client?.Dispose();
        _client = null;
    }

    public void Dispose() => Stop();
}
