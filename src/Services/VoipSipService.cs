/*
 * Keeps a SIP registration alive with one registrar over UDP and reports incoming calls as caller
 * numbers, without ever accepting them. Start parses the settings and launches a background
 * worker. The worker resolves the registrar, opens a socket and registers, answering a digest
 * challenge if one comes. It then loops, refreshing the registration and handing each received
 * datagram to HandleMessageAsync; while RegisterAsync waits for its reply, ReceiveUntilAsync
 * passes unrelated messages to the same handler. The socket, endpoint, Call-ID, CSeq and refresh
 * time are fields shared by these methods, and Stop cancels the worker and releases the socket.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ModernPos.Services;

/// <summary>
/// Leichtgewichtiger SIP-Client nur fuer eingehende PBX-Gespraeche.
/// Registriert immer im Hintergrund und erzeugt pro INVITE ein CallerId-Ereignis.
/// </summary>
public sealed class VoipSipService : IDisposable
{
    /// <summary>
    /// Host and port as parsed by ParseHostPort in Start; they go into the request URI, To/From
    /// headers and status texts, while datagrams go to the resolved _registrarEndPoint.
    /// </summary>
    private string _registrar = "";
    private int _port = 5060;
    private string _username = "";
    private string _password = "";
    /// <summary>
    /// Stays the same for every REGISTER of one worker run, so refreshes belong to one
    /// registration; RunAsync makes a new value each time it starts.
    /// </summary>
    private string _callId = "";
    /// <summary>
    /// Raised before each REGISTER and never reset, so the first request of a run carries 2 and a
    /// restart keeps counting from the previous value.
    /// </summary>
    private int _cseq = 1;
    /// <summary>
    /// MinValue makes the four-minute refresh check true at once; it is updated on a 200 to a
    /// REGISTER and on a received rejection after authentication.
    /// </summary>
    private DateTime _lastRegister = DateTime.MinValue;
    private UdpClient? _udp;
    private IPEndPoint? _registrarEndPoint;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Raised from the background worker with the caller number reduced to digits and '+', once per
    /// INVITE from the registrar that yields a number.
    /// </summary>
    public event Action<string>? IncomingCall;
    /// <summary>
    /// True after a successful registration or an incoming call, false with progress and error
    /// texts; both events fire on the worker, not on the thread that called Start.
    /// </summary>
    public event Action<bool, string>? StatusChanged;

    /// <summary>
    /// Returns before DNS or registration finish, so their outcome arrives only through
    /// StatusChanged; a port of zero or less falls back to 5060, and a port written in registrar
    /// wins over the port argument.
    /// </summary>
    public void Start(string registrar, int port, string username, string password)
    {
        if (string.IsNullOrWhiteSpace(registrar) || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("Registrar, Benutzername und Passwort sind erforderlich.");

        Stop();

        var hp = ParseHostPort(registrar, port <= 0 ? 5060 : port);
        _registrar = hp.host;
        _port = hp.port;
        _username = username.Trim();
        _password = password;
        _cts = new CancellationTokenSource();
        // The same token goes to Task.Run and the worker, so a Stop before the task is scheduled
        // keeps it from running at all.
        _ = Task.Run(() => RunAsync(_cts.Token), _cts.Token);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            // Resolution and socket creation happen on the worker, so DNS failures surface as a
            // status message rather than as exceptions from Start.
            // A Stop during the lookup ends this worker here, before it takes the shared endpoint
            // and socket fields that a restarted worker uses.
            var registrarEndPoint = await ResolveRegistrarAsync(_registrar, _port, ct);
            ct.ThrowIfCancellationRequested();
            _registrarEndPoint = registrarEndPoint;
            // Port 0 lets the OS pick a free local port; BuildRegisterMessage reads it back for
            // Via and Contact so the registrar sends INVITEs to this socket.
            _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            _callId = $"{Guid.NewGuid():N}@ixronor";

            Status(false, $"VoIP SIP: registriere bei {_registrarEndPoint.Address}:{_registrarEndPoint.Port}");
            await RegisterAsync(ct);

            while (!ct.IsCancellationRequested)
            {
                // Expires is 300 seconds, so refreshing after four minutes renews one minute
                // before the registration lapses.
                if (DateTime.UtcNow - _lastRegister > TimeSpan.FromMinutes(4))
                    await RegisterAsync(ct);

                // Polling with a one-second limit, given in microseconds, wakes the loop at least
                // once a second to check cancellation and the refresh timer; ReceiveAsync is
                // called only when a datagram is waiting.
                if (_udp.Client.Poll(1_000_000, SelectMode.SelectRead))
                {
                    UdpReceiveResult msg;
                    try
                    {
                        msg = await _udp.ReceiveAsync(ct);
                    }
                    catch (SocketException se) when (se.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        // Windows meldet manchmal ICMP Port Unreachable als WSAECONNRESET.
                        // Das ist fuer UDP kein fataler SIP-Fehler; Socket bleibt nutzbar.
                        continue;
                    }

                    var text = Encoding.UTF8.GetString(msg.Buffer);
                    await HandleMessageAsync(text, msg.RemoteEndPoint, ct);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Status(false, "VoIP SIP: Fehler " + ex.Message);
        }
    }

    private async Task RegisterAsync(CancellationToken ct)
    {
        // Erst ohne Authentifizierung registrieren. Wenn der Registrar 401/407 liefert,
        // wird automatisch ein Digest-Authorization-Header nachgesendet.
        // Every REGISTER of the run, refreshes included, carries a higher CSeq than the one before.
        _cseq++;
        await SendAsync(BuildRegisterMessage(null), ct);
        // Only messages from the registrar's address that match the predicate end this wait of up
        // to seven seconds; other traffic is handled in passing.
        var first = await ReceiveUntilAsync(message =>
            message.StartsWith("SIP/2.0 200", StringComparison.OrdinalIgnoreCase) ||
            message.StartsWith("SIP/2.0 401", StringComparison.OrdinalIgnoreCase) ||
            message.StartsWith("SIP/2.0 407", StringComparison.OrdinalIgnoreCase),
            TimeSpan.FromSeconds(7), ct);

        // A null result leaves _lastRegister unchanged, so RunAsync tries again on its next loop
        // pass.
        if (first == null)
        {
            Status(false, "VoIP SIP: keine Antwort vom Registrar");
            return;
        }

        if (first.StartsWith("SIP/2.0 200", StringComparison.OrdinalIgnoreCase))
        {
            _lastRegister = DateTime.UtcNow;
            Status(true, $"VoIP SIP: verbunden mit {_registrar}:{_port}");
            return;
        }

        // Both WWW-Authenticate (401) and Proxy-Authenticate (407) challenges are read. Only realm,
        // nonce and the header's kind are used, so a qop challenge gets an answer without cnonce or nc.
        var auth = ParseAuthentication(first);
        if (auth == null)
        {
            Status(false, "VoIP SIP: Authentifizierung nicht lesbar");
            return;
        }

        _cseq++;
        await SendAsync(BuildRegisterMessage(BuildDigestAuthorization(auth)), ct);
        var second = await ReceiveUntilAsync(message =>
            message.StartsWith("SIP/2.0 200", StringComparison.OrdinalIgnoreCase) ||
            message.StartsWith("SIP/2.0 403", StringComparison.OrdinalIgnoreCase) ||
            message.StartsWith("SIP/2.0 404", StringComparison.OrdinalIgnoreCase),
            TimeSpan.FromSeconds(7), ct);

        // 403 and 404 end the wait early as final rejections; any other reply does not match and
        // the wait runs to its seven-second limit.
        if (second?.StartsWith("SIP/2.0 200", StringComparison.OrdinalIgnoreCase) == true)
        {
            _lastRegister = DateTime.UtcNow;
            Status(true, $"VoIP SIP: verbunden mit {_registrar}:{_port}");
        }
        else
        {
            // A rejection is tried again at the next refresh, not on every loop pass.
            if (second != null) _lastRegister = DateTime.UtcNow;
            // Only the status line goes into the message, e.g. "SIP/2.0 403 Forbidden".
            var firstLine = second?.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).FirstOrDefault() ?? "keine Antwort";
            Status(false, "VoIP SIP: Registrierung fehlgeschlagen (" + firstLine + ")");
        }
    }

    private async Task HandleMessageAsync(string message, IPEndPoint remote, CancellationToken ct)
    {
        // An INVITE from another address gets no reply at all; one from the registrar raises the
        // event if a number is found and gets provisional answers only.
        if (message.StartsWith("INVITE ", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsFromRegistrar(remote)) return;

            var caller = ExtractCallerNumber(message);
            if (!string.IsNullOrWhiteSpace(caller))
            {
                IncomingCall?.Invoke(caller);
                Status(true, "VoIP SIP: Anruf von " + caller);
            }

            await SendResponseAsync(message, remote, "100 Trying", ct);
            await SendResponseAsync(message, remote, "180 Ringing", ct);
            // IxroNor ist nur CallerId-Client: niemals mit 200 OK antworten,
            // sonst koennte die FritzBox denken, der PC sei faelschlich erreichbar.
            return;
        }

        // OPTIONS probes are answered whatever address they come from, echoing the request's own
        // headers.
        if (message.StartsWith("OPTIONS ", StringComparison.OrdinalIgnoreCase))
        {
            await SendResponseAsync(message, remote, "200 OK", ct);
            return;
        }

        // Catches a 200 to a REGISTER that arrives outside RegisterAsync's wait, e.g. after its
        // seven seconds ended; the test only looks for "CSeq:" and "REGISTER" anywhere in the
        // text.
        if (IsFromRegistrar(remote) &&
            message.StartsWith("SIP/2.0 200", StringComparison.OrdinalIgnoreCase) &&
            message.Contains("CSeq:", StringComparison.OrdinalIgnoreCase) &&
            message.Contains("REGISTER", StringComparison.OrdinalIgnoreCase))
        {
            _lastRegister = DateTime.UtcNow;
            Status(true, $"VoIP SIP: verbunden mit {_registrar}:{_port}");
        }
    }

    private string BuildRegisterMessage(string? authorization)
    {
        var local = _udp?.Client.LocalEndPoint as IPEndPoint;
        // Via and Contact need the address the registrar can reach back, taken from the route
        // towards it; before resolution loopback is used.
        var localIp = _registrarEndPoint != null ? GetLocalAddressFor(_registrarEndPoint) : IPAddress.Loopback;
        var localPort = local?.Port ?? 5060;
        // Each request gets a fresh branch with the "z9hG4bK" prefix and a fresh ten-character
        // From tag.
        var branch = "z9hG4bK" + Guid.NewGuid().ToString("N");
        var tag = Guid.NewGuid().ToString("N")[..10];
        var uri = "sip:" + _registrar;

        var sb = new StringBuilder();
        sb.AppendLine($"REGISTER {uri} SIP/2.0");
        sb.AppendLine($"Via: SIP/2.0/UDP {localIp}:{localPort};branch={branch};rport");
        sb.AppendLine("Max-Forwards: 70");
        sb.AppendLine($"To: <sip:{_username}@{_registrar}>");
        sb.AppendLine($"From: <sip:{_username}@{_registrar}>;tag={tag}");
        sb.AppendLine($"Call-ID: {_callId}");
        sb.AppendLine($"CSeq: {_cseq} REGISTER");
        sb.AppendLine($"Contact: <sip:{_username}@{localIp}:{localPort};transport=udp>");
        sb.AppendLine("Expires: 300");
        sb.AppendLine("User-Agent: IxroNor");
        if (!string.IsNullOrWhiteSpace(authorization))
            sb.AppendLine(authorization);
        sb.AppendLine("Content-Length: 0");
        sb.AppendLine();
        // AppendLine uses the platform line break, "\n" on Linux, so ToCrLf turns every break into
        // the CRLF that SIP needs.
        return ToCrLf(sb.ToString());
    }

    private async Task SendResponseAsync(string request, IPEndPoint remote, string status, CancellationToken ct)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"SIP/2.0 {status}");
        // The response echoes these headers so the peer can match it to its transaction; only the
        // first line of each name is copied and absent ones are left out.
        foreach (var name in new[] { "Via", "From", "To", "Call-ID", "CSeq" })
        {
            var value = Header(request, name);
            if (!string.IsNullOrWhiteSpace(value)) sb.AppendLine($"{name}: {value}");
        }
        sb.AppendLine("Content-Length: 0");
        sb.AppendLine();
        var data = Encoding.UTF8.GetBytes(ToCrLf(sb.ToString()));
        if (_udp != null)
        {
            try
            {
                // Goes back to the datagram's source endpoint, not to the registrar endpoint.
                await _udp.SendAsync(data, remote, ct);
            }
            catch (SocketException se) when (se.SocketErrorCode == SocketError.ConnectionReset)
            {
                // Genauso wie beim Receive muessen asynchrone UDP-Resets nicht
                // den ganzen VoIP/CallerId-Worker beenden.
            }
        }
    }

    private async Task<string?> ReceiveUntilAsync(Func<string, bool> predicate, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline && _udp != null && !ct.IsCancellationRequested)
        {
            var remaining = deadline - DateTime.UtcNow;
            // Remaining milliseconds times 1000 gives microseconds, clamped between 1 ms and 1 s.
            // With 7000 ms left this is 7,000,000 and is cut to 1,000,000; with 300 ms left it
            // stays 300,000.
            int ms = Math.Max(1000, Math.Min(1_000_000, (int)remaining.TotalMilliseconds * 1000));
            var hasData = _udp.Client.Poll(ms, SelectMode.SelectRead);
            if (!hasData) continue;

            UdpReceiveResult result;
            try
            {
                result = await _udp.ReceiveAsync(ct);
            }
            catch (SocketException se) when (se.SocketErrorCode == SocketError.ConnectionReset)
            {
                // As in the main loop, an ICMP unreachable reported as a reset is no fatal error.
                continue;
            }
            var text = Encoding.UTF8.GetString(result.Buffer);
            // A registrar reply the predicate rejects, such as a 403 to the first REGISTER, falls
            // through to HandleMessageAsync and the wait goes on.
            if (IsFromRegistrar(result.RemoteEndPoint) && predicate(text)) return text;

            // If another message arrives while waiting for the registration response,
            // INVITE events are still processed and responses like 100/180 are answered.
            await HandleMessageAsync(text, result.RemoteEndPoint, ct);
        }
        return null;
    }

    private async Task SendAsync(string message, CancellationToken ct)
    {
        // Returns without sending when Stop has cleared the socket or resolution has not set the
        // endpoint.
        if (_udp == null || _registrarEndPoint == null) return;
        var data = Encoding.UTF8.GetBytes(message);
        await _udp.SendAsync(data, _registrarEndPoint, ct);
    }

    /// <summary>
    /// Digest without qop: HA1 = MD5(user:realm:password), HA2 = MD5("REGISTER":uri), response =
    /// MD5(HA1:nonce:HA2); the uri must equal the Request-URI built in BuildRegisterMessage, both
    /// "sip:" plus _registrar.
    /// </summary>
    private string BuildDigestAuthorization(SipAuthChallenge challenge)
    {
        var uri = "sip:" + _registrar;
        var ha1 = Md5Hex($"{_username}:{challenge.Realm}:{_password}");
        var ha2 = Md5Hex($"REGISTER:{uri}");
        var response = Md5Hex($"{ha1}:{challenge.Nonce}:{ha2}");
        // A proxy's 407 challenge is answered in Proxy-Authorization, a registrar's 401 in Authorization.
        return $"{(challenge.Proxy ? "Proxy-Authorization" : "Authorization")}: Digest username=\"{_username}\", realm=\"{challenge.Realm}\", nonce=\"{challenge.Nonce}\", uri=\"{uri}\", response=\"{response}\", algorithm=MD5";
    }

    private static SipAuthChallenge? ParseAuthentication(string response)
    {
        // Only the first challenge header of either kind is read.
        var header = response.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .FirstOrDefault(x => x.StartsWith("WWW-Authenticate:", StringComparison.OrdinalIgnoreCase) ||
                                 x.StartsWith("Proxy-Authenticate:", StringComparison.OrdinalIgnoreCase));
        if (header == null) return null;
        // Realm and nonce must be quoted and non-empty, otherwise null is returned and
        // RegisterAsync reports an unreadable challenge.
        var realm = Regex.Match(header, "realm=\"(?<value>[^\"]+)\"", RegexOptions.IgnoreCase).Groups["value"].Value;
        var nonce = Regex.Match(header, "nonce=\"(?<value>[^\"]+)\"", RegexOptions.IgnoreCase).Groups["value"].Value;
        return string.IsNullOrWhiteSpace(realm) || string.IsNullOrWhiteSpace(nonce) ? null : new SipAuthChallenge(realm, nonce, header.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase));
    }

    private static string ExtractCallerNumber(string message)
    {
        foreach (var name in new[] { "P-Asserted-Identity", "Remote-Party-ID", "From" })
        {
            var value = Header(message, name);
            if (string.IsNullOrWhiteSpace(value)) continue;
            var m = Regex.Match(value, "sip:(?<number>[^@>;]+)", RegexOptions.IgnoreCase);
            if (m.Success) return CleanupPhone(m.Groups["number"].Value);
            var phone = Regex.Match(value, @"(?<number>\+?\d[\d\s\-/().]{4,})");
            if (phone.Success) return CleanupPhone(phone.Groups["number"].Value);
        }
        // Empty when no header yields a number; the INVITE is still answered but no event fires.
        return "";
    }

    private static string Header(string message, string name)
    {
        var prefix = name + ":";
        // Needs the full name plus colon at the start of a line; the first such line wins and an
        // absent header gives an empty string.
        var line = message.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return line?[prefix.Length..].Trim() ?? "";
    }

    /// <summary>
    /// Keeps only digits and '+', e.g. "+49 (30) 12-34" becomes "+49301234".
    /// </summary>
    private static string CleanupPhone(string value) => Regex.Replace(value.Trim(), @"[^\d+]", "");
    /// <summary>
    /// Lowercase hex, the form the digest response carries.
    /// </summary>
    private static string Md5Hex(string value) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    private static async Task<IPEndPoint> ResolveRegistrarAsync(string registrar, int fallbackPort, CancellationToken ct)
    {
        var hp = ParseHostPort(registrar, fallbackPort);
        var addresses = await Dns.GetHostAddressesAsync(hp.host, ct);
        // IPv4 is preferred because the socket is bound to an IPv4 address and GetLocalAddressFor
        // opens an IPv4 socket; with none, the first address of any family is taken.
        var ipv4 = addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
        return new IPEndPoint(ipv4, hp.port);
    }

    private static IPAddress GetLocalAddressFor(IPEndPoint remote)
    {
        // Connecting a UDP socket sends nothing; it only makes the OS choose a route and so the
        // local address it would send from.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Connect(remote);
        return ((IPEndPoint)socket.LocalEndPoint!).Address;
    }

    private static (string host, int port) ParseHostPort(string registrar, int fallbackPort)
    {
        // Strips sip: and sips: prefixes and all spaces: "sip:pbx.local:5070" gives ("pbx.local",
        // 5070), while "pbx.local" gets the fallback port.
        var value = registrar.Trim().Replace("sip:", "", StringComparison.OrdinalIgnoreCase).Replace("sips:", "", StringComparison.OrdinalIgnoreCase).Replace(" ", "");
        var parts = value.Split(':', StringSplitOptions.RemoveEmptyEntries);
        // The last colon-separated part counts as the port only if it parses as an integer; the
        // rest is joined back with colons as the host.
        if (parts.Length > 1 && int.TryParse(parts[^1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int p))
            return (string.Join(':', parts.Take(parts.Length - 1)), p);
        return (value, fallbackPort);
    }

    /// <summary>
    /// Normalizing to "\n" first keeps existing pairs from doubling: "a\r\nb\n" becomes "a\nb\n"
    /// and then "a\r\nb\r\n".
    /// </summary>
    private static string ToCrLf(string text) => text.Replace("\r\n", "\n").Replace("\n", "\r\n");

    private bool IsFromRegistrar(IPEndPoint remote)
    {
        // Compares addresses only, not ports, after mapping IPv4-mapped IPv6 forms to plain IPv4;
        // before resolution nothing counts as coming from the registrar.
        if (_registrarEndPoint == null) return false;
        var address = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address;
        var expected = _registrarEndPoint.Address.IsIPv4MappedToIPv6 ? _registrarEndPoint.Address.MapToIPv4() : _registrarEndPoint.Address;
        return address.Equals(expected);
    }

    private void Status(bool ok, string msg) => StatusChanged?.Invoke(ok, msg);

    public void Stop()
    {
        // Cancels the worker before its socket is disposed; Cancel is wrapped because callbacks
        // registered on the token may throw. A second call does nothing more, as the fields are
        // already null.
        try { _cts?.Cancel(); } catch { }
        _cts?.Dispose();
        _cts = null;
        _udp?.Dispose();
        _udp = null;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Proxy is true when the challenge came in Proxy-Authenticate, which selects
    /// Proxy-Authorization in the answer.
    /// </summary>
    private sealed record SipAuthChallenge(string Realm, string Nonce, bool Proxy);
}
