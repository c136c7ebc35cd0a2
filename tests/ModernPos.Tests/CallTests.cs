/*
 * Drives MainForm's incoming-call handling from each call source against a local peer:
 * FritzBoxService reads monitor lines over TCP, VoipSipService registers with a UDP registrar that
 * ServeRegister plays, and Capi2BridgeService reads the output of a child process. Each test
 * checks that the caller's number reaches the form's _calls list, its chip strip and its banner.
 * Private members are reached by name through TestEnv, so renaming a field also breaks these
 * tests. NewForm creates the handle before any service raises events. WaitFor pumps messages so
 * those posted events run. Every test stops the call sources in finally so no socket or process is
 * left for the next test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ModernPos.Data;
using ModernPos.Forms;
using ModernPos.Models;
using ModernPos.Services;

namespace ModernPos.Tests;

public class CallTests
{
    [Fact]
    public void FritzBoxRingPutsCallerOnCallListAndShowsBanner()
    {
        // With nothing stored, GetCallSource yields the FritzBox source (see the last theory), so
        // the form connects to the listener below on its own.
        TestEnv.FreshDatabase();
        // Plays the call monitor on port 1012 on loopback, where the form's FritzBoxService
        // connects.
        var listener = new TcpListener(IPAddress.Loopback, 1012);
        listener.Start();
        var peers = new List<TcpClient>();
        using var form = NewForm();
        try
        {
            WaitFor(() => Line(form, "_fritzLine") == "FritzBox · verbunden");
            // Only the form's own connection gets the lines (other programs may connect too).
            var own = TestEnv.Get<TcpClient>(TestEnv.Get<FritzBoxService>(form, "_fritz"), "_client").Client.LocalEndPoint;
            // Accepts every pending connection, keeping each in peers so finally can close it,
            // until one comes from the endpoint of the service's own client.
            WaitFor(() =>
            {
                while (listener.Pending()) peers.Add(listener.AcceptTcpClient());
                return peers.Any(p => p.Client.RemoteEndPoint.Equals(own));
            });
            // The CALL line is an outgoing call and must add nothing. In the RING line the caller
            // is the fourth semicolon field (0791234567), which the list must hold. Each line ends
            // with CRLF.
            var lines = Encoding.ASCII.GetBytes("14.12.25 12:00:00;CALL;0;0;0301234567;0799999999;SIP0;\r\n" +
                                                "14.12.25 12:00:01;RING;1;0791234567;0301234567;SIP0;\r\n");
            peers.First(p => p.Client.RemoteEndPoint.Equals(own)).GetStream().Write(lines, 0, lines.Length);

            WaitFor(() => Calls(form).Count > 0);
            // Single also proves the CALL line was ignored.
            var entry = Assert.Single(Calls(form));
            Assert.Equal(("0791234567", "FritzBox", CallStatus.Neu), (entry.Phone, entry.Source, entry.Status));
            Assert.Same(entry, TestEnv.Get<Panel>(form, "_callListPanel").Controls.OfType<Controls.CallChip>().Single().Entry);
            Assert.Same(entry, TestEnv.Get<CallEntry>(form, "_callBannerEntry"));
            Assert.Equal("📞 0791234567 · Neukunde — klicken zum Übernehmen", Line(form, "_callBannerText"));
        }
        finally
        {
            // The services stop before the listener, so they don't see the peer vanish while they
            // are still running.
            TestEnv.Call(form, "StopCallSources");
            listener.Stop();
            peers.ForEach(p => p.Close());
        }
    }

    /// <summary>
    /// HandleLine raises IncomingCall only for a RING line that has a caller field. An empty caller
    /// field is reported as "Unbekannt", while a DISCONNECT line or a cut-off RING line raises
    /// nothing and leaves seen null.
    /// </summary>
    [Theory]
    [InlineData("14.12.25 12:00:01;RING;1;0791234567;0301234567;SIP0;", "0791234567")]
    [InlineData("14.12.25 12:00:01;RING;1;;0301234567;SIP0;", "Unbekannt")]
    [InlineData("14.12.25 12:00:09;DISCONNECT;1;8;", null)]
    [InlineData("14.12.25 12:00:01;RING;1", null)]
    public void FritzBoxLineYieldsCallerOfRingLinesOnly(string line, string? caller)
    {
        var service = new FritzBoxService();
        string? seen = null;
        service.IncomingCall += c => seen = c;
        TestEnv.Call(service, "HandleLine", line);
        Assert.Equal(caller, seen);
    }

    /// <summary>
    /// The registrar answers unauthenticated REGISTERs with a challenge. With proxy it uses 407 and
    /// Proxy-Authorization instead of 401. The expected status stops at the host because the port
    /// is chosen at run time.
    /// </summary>
    [Theory]
    [InlineData("geheim", false, "VoIP SIP: verbunden mit 127.0.0.1:")]
    [InlineData("geheim", true, "VoIP SIP: verbunden mit 127.0.0.1:")]
    [InlineData("falsch", false, "VoIP SIP: Registrierung fehlgeschlagen (SIP/2.0 403 Forbidden)")]
    public void VoipRegistersWithDigestAndTakesInvitesFromRegistrarOnly(string password, bool proxy, string status)
    {
        var db = TestEnv.FreshDatabase();
        // Port 0 lets the system pick a free port, which is read back and stored as VoipRegistrar.
        using var registrar = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)registrar.Client.LocalEndPoint!).Port;
        new SettingsRepository(db).Set("CallSource", "VoIP SIP");
        new SettingsRepository(db).Set("VoipRegistrar", $"127.0.0.1:{port}");
        new SettingsRepository(db).Set("VoipUsername", "kasse");
        new SettingsRepository(db).Set("VoipPassword", password);
        IPEndPoint? contact = null;
        var requests = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // contact receives the endpoint whose REGISTER was accepted, and the INVITEs below are
        // sent there.
        _ = Task.Run(() => ServeRegister(registrar, proxy, requests, ep => contact = ep));
        using var form = NewForm();
        try
        {
            WaitFor(() => Line(form, "_voipLine").StartsWith(status));
            if (password != "geheim")
            {
                // A rejected registration waits for the next refresh instead of trying again at once.
                Thread.Sleep(2500);
                // Two requests: the REGISTER without credentials and the retry answered 403. A
                // third within the 2.5 s sleep would mean the service retried at once.
                Assert.Equal(2, requests.Count);
                return;
            }
            // A refresh (due after four minutes) registers again with a higher CSeq each time.
            TestEnv.Set(TestEnv.Get<VoipSipService>(form, "_voip"), "_lastRegister", DateTime.MinValue);
            WaitFor(() => requests.Count == 4);
            // Comparing with the distinct, sorted CSeq values passes only if the four numbers
            // strictly rise, with no repeats.
            var cseqs = requests.Select(r => int.Parse(Regex.Match(r, "CSeq: (\\d+)").Groups[1].Value)).ToList();
            Assert.Equal(cseqs.Distinct().OrderBy(c => c), cseqs);

            using var stranger = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
            Send(stranger, contact!, Invite("0449999999"));
            Send(registrar, contact!, Invite("0441234567"));
            WaitFor(() => Calls(form).Count > 0);
            var entry = Assert.Single(Calls(form));
            Assert.Equal(("0441234567", "VoIP"), (entry.Phone, entry.Source));
        }
        finally { TestEnv.Call(form, "StopCallSources"); }
    }

    [Fact]
    public void TelephonySettingsSaveStartsCapiBridgeWhoseLinesReachTheCallList()
    {
        TestEnv.FreshDatabase();
        // A unique name in the temp folder keeps parallel runs from sharing one script.
        var bridge = Path.Combine(Path.GetTempPath(), $"capi-bridge-{Guid.NewGuid():N}.sh");
        // The script prints a CALL line and a STATUS line in the pipe-separated bridge format.
        // exec sleep keeps the process alive until StopCallSources ends it. chmod needs a
        // Unix-like system.
        File.WriteAllText(bridge, "#!/bin/sh\necho 'CALL|0311234567'\necho 'STATUS|Controller 1 verbunden'\nexec sleep 30\n");
        Process.Start("chmod", "+x " + bridge)!.WaitForExit();
        using var form = NewForm();
        try
        {
            using var settings = (SettingsForm)TestEnv.Call(form, "CreateTelephonySettingsForm")!;
            settings.SetValue("CallSource", "CAPI2");
            settings.SetValue("CapiBridgePath", bridge);
            // Save applies the chosen source, which starts the bridge process.
            settings.Save();

            WaitFor(() => Line(form, "_capiLine") == "Controller 1 verbunden");
            Assert.Equal(Theme.Success, TestEnv.Get<Panel>(form, "_callLed").BackColor);
            // The active CAPI line is drawn white and the idle FritzBox line dimmed.
            Assert.Equal((Theme.TextDim, Color.White), (TestEnv.Get<Label>(form, "_fritzLine").ForeColor, TestEnv.Get<Label>(form, "_capiLine").ForeColor));
            var entry = Assert.Single(Calls(form));
            Assert.Equal(("0311234567", "CAPI2"), (entry.Phone, entry.Source));
        }
        finally { TestEnv.Call(form, "StopCallSources"); }
    }

    [Theory]
    [InlineData("STATUS|Controller 1 verbunden", true)]
    [InlineData("STATUS|nicht verbunden", false)]
    [InlineData("STATUS|FEHLER: capi2032.dll", false)]
    [InlineData("STATUS|Anmeldung fehlgeschlagen", false)]
    public void CapiStatusLineCountsAsFailureByItsWording(string line, bool ok)
    {
        var service = new Capi2BridgeService();
        (bool, string)? seen = null;
        service.StatusChanged += (o, m) => seen = (o, m);
        TestEnv.Call(service, "HandleLine", line);
        // Substring(7) drops the "STATUS|" prefix, so "STATUS|nicht verbunden" is expected as
        // (false, "nicht verbunden"). Only the connected wording counts as success, even though
        // "nicht verbunden" also contains "verbunden".
        Assert.Equal((ok, line.Substring(7)), seen);
    }

    [Fact]
    public void CallListRefreshesANewCallerAndKeepsTwentyNewestFirst()
    {
        TestEnv.FreshDatabase();
        using var form = NewForm();
        try
        {
            // A repeat from a number whose entry is still Neu refreshes that entry instead of
            // adding one. Once it is Geoeffnet, a new Neu entry goes in front.
            TestEnv.Call(form, "OnIncomingCall", "0791234567", "FritzBox");
            TestEnv.Call(form, "OnIncomingCall", "0791234567", "FritzBox");
            Assert.Single(Calls(form));
            Calls(form)[0].Status = CallStatus.Geoeffnet;
            TestEnv.Call(form, "OnIncomingCall", "0791234567", "FritzBox");
            Assert.Equal([CallStatus.Neu, CallStatus.Geoeffnet], Calls(form).Select(c => c.Status));

            // {i:00} gives 0400000000 to 0400000024. After 25 more calls only the 20 newest stay,
            // and the newest comes first.
            for (var i = 0; i < 25; i++) TestEnv.Call(form, "OnIncomingCall", $"04000000{i:00}", "FritzBox");
            Assert.Equal(20, Calls(form).Count);
            Assert.Equal("0400000024", Calls(form)[0].Phone);
            // The chips in the strip follow the list order one for one.
            Assert.Equal(Calls(form), TestEnv.Get<Panel>(form, "_callListPanel").Controls.OfType<Controls.CallChip>().Select(c => c.Entry));
        }
        finally { TestEnv.Call(form, "StopCallSources"); }
    }

    [Fact]
    public void ANewCallsChipIsInViewAfterTheLastChipWasTaken()
    {
        TestEnv.FreshDatabase();
        using var form = NewForm();
        try
        {
            // Show gives the controls real layout, so the bounds checked below are meaningful.
            form.Show();
            var strip = TestEnv.Get<Panel>(form, "_callListPanel");
            Controls.CallChip Chip(string phone) => strip.Controls.OfType<Controls.CallChip>().Single(c => c.Entry.Phone == phone);
            for (var i = 1; i <= 5; i++) TestEnv.Call(form, "OnIncomingCall", $"061000000{i}", "FritzBox");
            TestEnv.Call(Chip("0610000001"), "OnClick", EventArgs.Empty);
            Assert.True(strip.ClientRectangle.Contains(Chip("0610000001").Bounds));

            TestEnv.Call(form, "OnIncomingCall", "0610000006", "FritzBox");

            // The new chip must be inside the strip's visible area, so the strip has to scroll to
            // it after the earlier click.
            Assert.True(strip.ClientRectangle.Contains(Chip("0610000006").Bounds));
            TestEnv.Call(Chip("0610000006"), "OnClick", EventArgs.Empty);
            Assert.Equal("0610000006", TestEnv.Get<TextBox>(form, "_phoneBox").Text);
        }
        finally { TestEnv.Call(form, "StopCallSources"); }
    }

    /// <summary>
    /// A trimmed CallSource setting wins (" CAPI2 "). Otherwise VoipEnabled beats CapiEnabled, and
    /// with neither set the FritzBox source is used.
    /// </summary>
    [Theory]
    [InlineData("", "false", "false", "FritzBox Caller ID")]
    [InlineData("", "true", "true", "VoIP SIP")]
    [InlineData("", "false", "true", "CAPI2")]
    [InlineData(" CAPI2 ", "true", "false", "CAPI2")]
    public void CallSourceIsTheSettingElseVoipBeforeCapiBeforeFritzBox(string configured, string voip, string capi, string expected)
    {
        var settings = new SettingsRepository(TestEnv.FreshDatabase());
        settings.Set("CallSource", configured);
        settings.Set("VoipEnabled", voip);
        settings.Set("CapiEnabled", capi);
        using var form = NewForm();
        try { Assert.Equal(expected, TestEnv.Call(form, "GetCallSource")); }
        finally { TestEnv.Call(form, "StopCallSources"); }
    }

    private static MainForm NewForm()
    {
        var form = new MainForm();
        // Status and call events from the services' threads are posted to the form's handle.
        _ = form.Handle;
        return form;
    }

    private static List<CallEntry> Calls(MainForm form) => TestEnv.Get<List<CallEntry>>(form, "_calls");
    private static string Line(MainForm form, string label) => TestEnv.Get<Label>(form, label).Text;

    /// <summary>
    /// Polls every 20 ms for up to 15 s. DoEvents runs callbacks the services posted to the form's
    /// thread, and the test fails on timeout.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        for (var until = DateTime.Now.AddSeconds(15); DateTime.Now < until; Thread.Sleep(20))
        {
            Application.DoEvents();
            if (done()) return;
        }
        Assert.Fail("timed out");
    }

    /// <summary>
    /// The registrar (or, with proxy, a proxy that answers 407 and reads Proxy-Authorization):
    /// challenges a REGISTER without credentials, then answers 200 when the digest over user
    /// "kasse", password "geheim" and the request's own URI matches, else 403.
    /// </summary>
    private static void ServeRegister(UdpClient registrar, bool proxy, System.Collections.Concurrent.ConcurrentQueue<string> requests, Action<IPEndPoint> registered)
    {
        // A fixed realm and nonce let the expected digest be computed here.
        const string realm = "pbx", nonce = "4f2a9c";
        try
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var request = Encoding.UTF8.GetString(registrar.Receive(ref from));
                requests.Enqueue(request);
                var uri = Regex.Match(request, "^REGISTER (\\S+)").Groups[1].Value;
                var response = Regex.Match(request, $"(?m)^{(proxy ? "Proxy-" : "")}Authorization: .*response=\"(\\w+)\"").Groups[1].Value;
                // Digest without qop: MD5(HA1:nonce:HA2), where HA1 = MD5(user:realm:password) and
                // HA2 = MD5("REGISTER:" + uri). The uri is taken from the request line.
                var expected = Md5($"{Md5($"kasse:{realm}:geheim")}:{nonce}:{Md5("REGISTER:" + uri)}");
                // With no response field the reply is a challenge. The prefix joins with
                // "Authenticate" to give the "Proxy-Authenticate" or "WWW-Authenticate" header.
                var answer = response.Length == 0 ? (proxy ? "407 Proxy Authentication Required\r\nProxy-" : "401 Unauthorized\r\nWWW-")
                        + $"Authenticate: Digest realm=\"{realm}\", nonce=\"{nonce}\""
                    : response == expected ? "200 OK" : "403 Forbidden";
                if (answer == "200 OK") registered(from);
                Send(registrar, from, $"SIP/2.0 {answer}\r\nCSeq: 2 REGISTER\r\nContent-Length: 0\r\n\r\n");
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    /// <summary>
    /// The caller's number appears as the From user and as the Call-ID.
    /// </summary>
    private static string Invite(string caller) =>
        $"INVITE sip:kasse@127.0.0.1 SIP/2.0\r\nFrom: <sip:{caller}@pbx>;tag=1\r\nTo: <sip:kasse@pbx>\r\nCall-ID: {caller}\r\nCSeq: 1 INVITE\r\nContent-Length: 0\r\n\r\n";

    private static void Send(UdpClient client, IPEndPoint to, string text)
    {
        var data = Encoding.UTF8.GetBytes(text);
        client.Send(data, data.Length, to);
    }

    private static string Md5(string text)
    {
        using var md5 = MD5.Create();
        // Lowercase hex, the form the digest response is compared in.
        return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
    }
}
