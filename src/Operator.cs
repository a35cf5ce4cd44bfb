/*
 * Runs one operator session: it starts a bundled Python relay on loopback, publishes it through
 * either a quick-tunnel child process or a direct link, then authorizes the session with the relay
 * and records its port and token in session.ini. Start drives the whole sequence. Connect tries
 * the two tunnel modes in an order picked by an SRV lookup, while Handshake turns the tunnel's
 * output into a host name and a failure hint. TunnelReady and IsRunning are polled during and
 * after startup to confirm the route is live, and StopReason turns a dead component into one
 * cached message. Dispose tears down the direct link, tunnel, backup edge and relay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Z32Codex;

/// <summary>
/// Instances are single-use. Start fills the mode, processes and keys; once Dispose sets disposed,
/// the wait loops stop and the async steps throw OperationCanceledException.
/// </summary>
sealed class Operator : IDisposable {
    static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Holds the Logs folder and session.ini. If the LOCALAPPDATA variable is missing, it falls
    /// back to the framework's folder lookup.
    /// </summary>
    static readonly string SessionFolder = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DiagMost");
    /// <summary>
    /// Shared by all instances and by the process output callbacks, so that log rotation and
    /// appends never interleave.
    /// </summary>
    static readonly object logLock = new object();
    Process relay, tunnel;
    /// <summary>
    /// Empty until the relay's stderr starts with one of the recognized error prefixes; it then
    /// holds the latest match, which StopReason reports when the relay is down.
    /// </summary>
    string relayFault = "";
    /// <summary>
    /// Volatile because it is read from thread-pool tasks and process event threads.
    /// </summary>
    volatile bool disposed;
    /// <summary>
    /// Handshake of the latest tunnel attempt; its reason picks the final error text in Connect and
    /// the hint in StopReason.
    /// </summary>
    Handshake active;
    string stopped;
    /// <summary>
    /// The /ready URL on the metrics port reserved for the current attempt.
    /// </summary>
    Uri readiness;
    /// <summary>
    /// Pins the first connector id that Probe sees, so a later response with a different id counts
    /// as not ready.
    /// </summary>
    string connector;
    /// <summary>
    /// Null forces the next TunnelReady to log, whatever the result.
    /// </summary>
    bool? lastReady;
    int loggedLevel = -1;
    EdgeLink backup;
    DirectLink direct;
    /// <summary>
    /// Last quality epoch passed to Assess; a different epoch resets the link's samples.
    /// </summary>
    long observedEpoch;
    string loggedRoute;
    /// <summary>
    /// 0 until SignalEnd runs, then 1, switched with Interlocked so the close request goes out
    /// once.
    /// </summary>
    int endSent;
    public static bool Installed { get { return File.Exists(Path.Combine(Root, "operator", "relay.py")); } }
    public string Loopback { get; private set; }
    public string HomeKey { get; private set; }
    internal bool DirectMode { get; private set; }
    internal string Route { get {
        var link=direct;
        // In direct mode, anything short of a running and ready link reports "offline". Otherwise
        // the route depends only on whether the backup edge is connected.
        if(DirectMode)return link!=null&&link.Running&&link.Ready?link.Route:"offline";
        return UsingBackup?"vps":"legacy";
    } }
    internal string DirectTitle { get {
        var link=direct; if(link==null)return Lang.T("Ожидание клиента","Waiting for client");
        string via=link.Overlay?Lang.T("Через Tailscale","Via Tailscale"):Lang.T("Напрямую","Direct");
        // Suffixes are checked in a fixed order: no standby, then legacy, then standby ready. A
        // link with both flags shows only "no fallback".
        if(link.NoStandby)return via+Lang.T(" (без резерва)"," (no fallback)");
        if(link.Legacy)return via+Lang.T(" (старый режим)"," (legacy mode)");
        return link.StandbyReady?via+Lang.T(" (резерв VPS)"," (VPS fallback)"):via;
    } }
    /// <summary>
    /// Returns null outside direct mode. A negative epoch never resets the quality samples. A line
    /// is logged only when level or route changes and the new level is above zero, so drops to zero
    /// change the stored values silently.
    /// </summary>
    internal ChannelReport Assess(long epoch){var link=direct;if(!DirectMode||link==null)return null;if(epoch>=0&&observedEpoch!=epoch){observedEpoch=epoch;link.ResetQuality();}var q=link.Quality;if(q.Level!=loggedLevel||loggedRoute!=q.Route){loggedLevel=q.Level;loggedRoute=q.Route;if(q.Level>0)Log("quality route="+q.Route+" level="+q.Level+" samples="+q.Count+" median_ms="+q.Median+" p90_ms="+q.High+" peak_ms="+q.Peak);}return q;}
    /// <summary>
    /// Negative latency values clamp to 0, as does a link that isn't running or ready.
    /// </summary>
    internal int RouteLatency { get { var l = direct; return l != null && l.Running && l.Ready ? Math.Max(0, l.LatencyMs) : 0; } }
    internal bool UsingBackup { get { return backup != null && backup.Connected; } }

    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port. The listener is stopped before
    /// returning, so the number is only reserved until the tunnel process binds it for metrics.
    /// </summary>
    static int ReservePort() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.ExclusiveAddressUse = true;
        try { listener.Start(); return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// In direct mode the link's own state decides readiness. Otherwise it makes a bounded HTTP
    /// check of the tunnel's /ready endpoint.
    /// </summary>
    bool Probe() {
        if (DirectMode) {
            var link=direct; return !disposed&&link!=null&&link.Ready&&link.Route!="offline"&&IsRunning;
        }
        var edge=backup;
        // A backup edge that exists but has dropped counts as not ready, even if the tunnel would
        // answer.
        if (disposed || readiness == null || !IsRunning || (edge != null && !edge.Connected)) return false;
        var request = (HttpWebRequest)WebRequest.Create(readiness);
        // No proxy, redirects, keep-alive or caching, so each poll sees the live local endpoint.
        // Connect and read timeouts are 850 ms.
        request.Proxy = null; request.AllowAutoRedirect = false; request.KeepAlive = false; request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore); request.Timeout = request.ReadWriteTimeout = 850;
        // The 950 ms token aborts the request as a hard cap on the whole exchange, including the
        // body read below, which the per-call timeouts don't bound.
        using (var deadline = new CancellationTokenSource(950))
        using (deadline.Token.Register(request.Abort))
        using (var response = (HttpWebResponse)request.GetResponse()) {
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 2048) return false;
            // One byte beyond the 2048 limit lets an overlong body be detected: reading stops at
            // 2049 bytes, and length 2049 fails the next check.
            var bytes = new byte[2049]; int length = 0;
            using (var stream = response.GetResponseStream())
                 for (int read; length < bytes.Length && (read = stream.Read(bytes, length, bytes.Length - length)) > 0; length += read) { }
            // A declared length that differs from the bytes actually read also fails, for example
            // a ContentLength of 100 with 80 bytes received.
            if (length > 2048 || (response.ContentLength >= 0 && response.ContentLength != length)) return false;
            var data = new JavaScriptSerializer { MaxJsonLength = 2048, RecursionLimit = 4 }.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes, 0, length));
            object status, count, rawId;
            Guid id;
            // Requires status to be the integer 200 (a string "200" fails), readyConnections to be
            // a positive int, and connectorId to be a non-empty GUID in hyphenated D form.
            if (data == null || !data.TryGetValue("status", out status) || !200.Equals(status) || !data.TryGetValue("readyConnections", out count) || !(count is int) || (int)count <= 0 || !data.TryGetValue("connectorId", out rawId) || !Guid.TryParseExact(rawId as string, "D", out id) || id == Guid.Empty) return false;
            if (connector == null) connector = id.ToString("D");
            // Process state and the backup edge are checked again after the request, since either
            // can change while it is in flight.
            return !disposed && IsRunning && connector == id.ToString("D") && (edge == null || edge.Connected);
        }
    }

    /// <summary>
    /// Probe failures from network, parse or disposed-state errors all become false. Error
    /// responses are closed so their connections are released.
    /// </summary>
    internal bool TunnelReady() {
        bool ready = false;
        try { ready = Probe(); } catch (WebException error) { if (error.Response != null) error.Response.Close(); }
        catch (IOException) { } catch (ArgumentException) { } catch (InvalidOperationException) { } catch (FormatException) { } catch (OverflowException) { }
        // Logs only on a change of state, or on the first check after lastReady is reset.
        if (!disposed && (lastReady != ready || lastReady == null)){ Log("tunnel_ready=" + (ready ? "yes" : "no")); lastReady = ready; }
        return ready;
    }

    /// <summary>
    /// Polls every 250 ms, running the blocking probe on the pool. The limit uses the caller's
    /// stopwatch, so it caps the whole attempt, not just this wait.
    /// </summary>
    async Task<bool> WaitReady(Process child, Stopwatch watch, int limit) {
        while (!disposed && watch.ElapsedMilliseconds < limit && !child.HasExited) {
            if (await Task.Run(() => TunnelReady())) return true;
            await Task.Delay(250);
        }
        return false;
    }

    static void Log(string value) {
        try { lock (logLock) {
            var folder = Path.Combine(SessionFolder, "Logs"); Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "Connection.log");
            // Once the log passes 128 KiB, it becomes Connection.log.1, replacing any older copy,
            // and a new file is started.
            if (File.Exists(file) && new FileInfo(file).Length > 131072) { if (File.Exists(file + ".1")) File.Delete(file + ".1"); File.Move(file, file + ".1"); }
            // Timestamps are UTC in round-trip format. Write failures are swallowed so logging
            // never breaks a session.
            File.AppendAllText(file, DateTime.UtcNow.ToString("O") + " " + value + Environment.NewLine, Encoding.UTF8);
        } } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Yields "missing" for null, the exit code, "running", or "closed" when the process object can
    /// no longer be queried.
    /// </summary>
    static string Exit(Process p) { try { return p == null ? "missing" : p.HasExited ? p.ExitCode.ToString() : "running"; } catch (InvalidOperationException) { return "closed"; } }

    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "DnsQuery_W")]
    static extern int QuerySrv(string name, ushort type, uint flags, IntPtr extra, out IntPtr list, IntPtr reserved);
    [DllImport("dnsapi.dll", ExactSpelling = true, EntryPoint = "DnsFree")]
    static extern void DnsFree(IntPtr records, int freeType);

    /// <summary>
    /// Looks up the tunnel service's SRV record to tell whether DNS can find it: "found", "absent"
    /// or "unknown". Any exception counts as unknown.
    /// </summary>
    static string Discovery() {
        try {
            // Record type 33 is SRV in DNS.
            IntPtr answers; int code = QuerySrv("_v2-origintunneld._tcp.argotunnel.com.", 33, 0, IntPtr.Zero, out answers, IntPtr.Zero);
            try {
                // These two error codes are treated as the record not existing; any other nonzero
                // code is inconclusive.
                if (code == 9003 || code == 9501) return "absent";
                if (code != 0) return "unknown";
                // Caps the walk at 64 nodes, so a malformed chain can't loop forever.
                int hops = 64; IntPtr node;
                // The first pointer-sized field of each record is the link to the next one.
                for (node = answers; node != IntPtr.Zero; node = Marshal.ReadIntPtr(node)) {
                    if (--hops < 0) return "unknown";
                    // The record type sits after the next and name pointers. Any SRV entry in the
                    // answer counts as found.
                    if (Marshal.ReadInt16(node, 2 * IntPtr.Size) == 33) return "found";
                }
                return "absent";
            }
            finally { if (answers != IntPtr.Zero) DnsFree(answers, 1); }
        }
        catch (Exception) { return "unknown"; }
    }

    /// <summary>
    /// Picks the backup-first order only when the probe finishes within 150 ms and reports
    /// "absent". A slow, failed, "skip" or "found" probe keeps the direct order.
    /// </summary>
    internal static async Task<bool> PreferBackup(Task<string> probe) {
        try {
            var first = await Task.WhenAny(probe, Task.Delay(150));
            if (first != probe) return false;
            return await probe == "absent";
        } catch (Exception) { return false; }
    }

    /// <summary>
    /// Collects one tunnel attempt's output. Ready completes with the host label once both a host
    /// URL and a registered connection have appeared, or with null when the process exits.
    /// </summary>
    sealed class Handshake {
        string host; bool registered; readonly string mode;
        internal readonly TaskCompletionSource<string> Ready = new TaskCompletionSource<string>();
        /// <summary>
        /// Volatile because Connect reads it without taking the lock.
        /// </summary>
        internal volatile string reason = "unknown";
        internal Handshake(string mode) { this.mode = mode; }
        internal void Read(object sender, DataReceivedEventArgs args) { Observe(args.Data); }
        internal void Observe(string line) {
            if (string.IsNullOrEmpty(line)) return;
            lock (this) {
                // Only the first quick-tunnel host seen is kept; later URLs are ignored.
                var match = Regex.Match(line, "https://([a-z0-9-]{1,63})\\.trycloudflare\\.com\\b");
                if (match.Success && host == null) { host = match.Groups[1].Value; Operator.Log("address mode=" + mode); }
                if (line.IndexOf("Registered tunnel connection", StringComparison.OrdinalIgnoreCase) >= 0) {
                    registered = true; reason = "connected"; Operator.Log("registered mode=" + mode + (line.Contains("protocol=http2") ? " protocol=http2" : (line.Contains("protocol=quic") ? " protocol=quic" : "")));
                } else if (!registered || line.Contains(" ERR ")) {
                    var lower = line.ToLowerInvariant();
                    // Tests run in order, so the first match wins. For example, "failed to dial:
                    // i/o timeout" becomes "timeout", not "network", and 429 counts only alongside
                    // "request".
                    string next = lower.Contains("x509") || lower.Contains("unknown authority") ? "tls" : lower.Contains("no such host") || lower.Contains("failed to resolve") || lower.Contains("srv lookup") ? "dns" : lower.Contains("429") && lower.Contains("request") ? "rate_limit" : lower.Contains("timeout") || lower.Contains("timed out") ? "timeout" : lower.Contains("failed to dial") || lower.Contains("connection refused") || lower.Contains("unreachable") ? "network" : lower.Contains("failed to request quick tunnel") ? "provider" : null;
                    if (next != null && reason != next) { reason = next; Operator.Log("tunnel mode=" + mode + " hint=" + next); }
                }
                // TrySetResult lets the first completion win, whether it is the host or the null
                // from Exited.
                if (registered && host != null) Ready.TrySetResult(host);
            }
        }
        internal void Exited() { Ready.TrySetResult(null); }
    }
    async Task<string> Connect(string folder, Task<string> probe) {
        bool preferBackup = await PreferBackup(probe);
        string srv = "unknown";
        // "timeout" means the lookup was still running when the 150 ms window closed.
        if (probe.Status == TaskStatus.RanToCompletion) srv = probe.Result; else if (probe.IsCompleted) srv = "unknown"; else srv = "timeout";
        Log("dns_probe srv=" + srv + " first=" + (preferBackup ? "backup" : "direct"));
        for (int order = 0; order < 2; order++) {
            // The order decides the mode sequence: with preferBackup, order 0 maps to mode 1
            // (http2-ipv4) and order 1 to mode 0 (auto). Otherwise auto runs first.
            int mode = preferBackup ? 1 - order : order;
            if (disposed) throw new OperationCanceledException();
            if (relay.HasExited) throw new IOException(StopReason());
            string modeName = mode == 0 ? "auto" : "http2-ipv4";
            var gate = new Handshake(modeName);
            active = gate;
            var watch = Stopwatch.StartNew();
            // Auto gets 20 s. The http2-ipv4 fallback gets 54 s, which covers the handshake plus
            // the readiness wait.
            int deadline = mode == 0 ? 20000 : 54000;
            int port = ReservePort();
            readiness = new Uri("http://127.0.0.1:" + port + "/ready");
            // Each attempt gets a fresh metrics port, and the connector pin and logged state are
            // cleared so the previous attempt's values don't leak in.
            connector = null; lastReady = null;
            var child = new Process();
            string extra = "";
            if (mode != 0) {
                extra = "--protocol http2 --edge-ip-version 4 --no-prechecks ";
                // Outside test mode, the fallback dials its edge through a local EdgeLink port,
                // which UsingBackup and Probe then track.
                if (!PublicRoot.TestMode) {
                    backup = new EdgeLink(Log);
                    extra += "--edge 127.0.0.1:" + backup.Port + " ";
                } else extra += "--edge region1.v2.argotunnel.com:7844 --edge region2.v2.argotunnel.com:7844 ";
            }
            child.StartInfo = StartInfo(Path.Combine(folder, "cloudflared.exe"), "tunnel --no-autoupdate --metrics 127.0.0.1:" + port + " " + extra + "--url " + Loopback, folder);
            child.EnableRaisingEvents = true;
            child.Exited += delegate { gate.Exited(); };
            child.OutputDataReceived += gate.Read;
            child.ErrorDataReceived += gate.Read;
            tunnel = child;
            Log("opening mode=" + modeName);
            if (!child.Start()) throw new IOException(Lang.T("Не удалось запустить cloudflared.exe.", "Could not start cloudflared.exe."));
            // EdgeLink is given the tunnel's process id once it exists.
            if (backup != null) backup.Start(child.Id);
            child.BeginOutputReadLine(); child.BeginErrorReadLine();
            var hostName = gate.Ready.Task;
            while (!hostName.IsCompleted && watch.ElapsedMilliseconds < deadline) {
                await Task.WhenAny(hostName, Task.Delay(350));
                // In auto mode, a DNS hint after 8.5 s ends the attempt early so the fallback gets
                // its turn.
                if (mode == 0 && watch.ElapsedMilliseconds >= 8500 && gate.reason == "dns")
                    break;
            }
            if (disposed) throw new OperationCanceledException();
            if (relay.HasExited) throw new IOException(StopReason());
            if (hostName.IsCompleted && hostName.Result != null && await WaitReady(child, watch, deadline)) return hostName.Result;
            if (disposed) throw new OperationCanceledException();
            // On failure the attempt's process and edge are torn down. TLS and rate-limit hints
            // skip the second mode, since a retry is expected to hit the same error.
            Log("not_ready mode=" + modeName + " exit=" + Exit(child) + " hint=" + gate.reason); Stop(child); tunnel = null; if (backup != null) { backup.Dispose(); backup = null; } if (gate.reason == "rate_limit" || gate.reason == "tls") break;
        }
        // active is the gate of the last attempt made, so the message reflects the final failure.
        string hint = active.reason;
        string detail = hint == "tls" ? Lang.T("Проверьте дату и сертификаты на ПК.", "Check the date and certificates on this PC.") : hint == "rate_limit" ? Lang.T("Сервис занят. Повторите позже.", "Service busy. Try again later.") : hint == "dns" ? Lang.T("Проверьте DNS, VPN и доступ к серверу DrariDor.", "Check DNS, VPN and access to the DrariDor server.") : Lang.T("Проверьте доступ к серверу DrariDor и настройки VPN.", "Check access to the DrariDor server and your VPN settings.");
        throw new IOException(Lang.T("Туннель не подключился. ", "Could not connect the tunnel. ") + detail + Lang.T(" Подробности в Connection.log."," See Connection.log for details."));
    }

    /// <summary>
    /// The first message is cached, so later calls return it unchanged and log nothing more.
    /// </summary>
    public string StopReason() {
        if (stopped != null) return stopped;
        bool relayDown = relay == null || relay.HasExited;
        if (!relayDown && DirectMode) {
            Log("stopped component=direct");
            return stopped = Lang.T("Служба прямого соединения остановлена. См. Connection.log.", "Direct connection service stopped. See Connection.log.");
        }
        // A dead relay is blamed first; otherwise the tunnel's exit code and the last handshake
        // hint are reported.
        string exit = Exit(relayDown ? relay : tunnel);
        string hint = relayDown ? relayFault : active == null ? "" : active.reason;
        Log("stopped component=" + (relayDown ? "relay" : "cloudflared") + " exit=" + exit + " hint=" + hint);
        return stopped = (relayDown ? Lang.T("Локальный сервер","Local server") : Lang.T("Интернет-туннель","Internet tunnel")) + Lang.T(" остановлен (код "," stopped (code ")+exit+Lang.T("). См. Connection.log.","). See Connection.log.");
    }

    public Task<string> Start() { return Start(false); }

    public async Task<string> Start(bool useDirect) {
        // Set before anything else, because IsRunning, Probe and StopReason branch on it.
        DirectMode = useDirect;
        if (!Activation.IsActive) throw new InvalidOperationException(Lang.T("Требуется лицензия оператора.","An operator license is required."));
        await Task.Run(() => BundleIntegrity.Verify(Root));
        if (disposed) throw new OperationCanceledException();
        string folder = Path.Combine(Root, "operator");
        // -I runs Python isolated from user environment and site settings; -B skips writing
        // bytecode files.
        var startInfo = new ProcessStartInfo(Path.Combine(folder, "python", "python.exe"),
            "-I -B relay.py")
        { WorkingDirectory = folder, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        Log("start version=0.8.13");
        // The SRV lookup starts now so it overlaps with relay startup; direct and test modes skip
        // it.
        Task<string> probe = useDirect || PublicRoot.TestMode ? Task.FromResult("skip") : Task.Run(() => Discovery());
        relay = new Process();
        relay.StartInfo = startInfo;
        relay.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) {
            if (e.Data == null) return;
            // Only lines that start with one of these prefixes become relayFault.
            var match = Regex.Match(e.Data, "^(ModuleNotFoundError|ImportError|PermissionError|OSError|ValueError|MemoryError|UnicodeEncodeError|Missing operator proof)\\b");
            if (match.Success) { relayFault = match.Value; Log("relay error=" + relayFault); }
        };
        if (!relay.Start()) throw new IOException(Lang.T("Не удалось запустить локальный сервер.","Could not start the local server."));
        relay.BeginErrorReadLine();
        string ready = await WithTimeout(relay.StandardOutput.ReadLineAsync(), 8000, Lang.T("Не удалось запустить локальный сервер.","Could not start the local server."));
        // The relay's first stdout line must read "READY <port> <64 hex> <32 hex>". The 64-hex
        // value becomes HomeKey, and the 32-hex value is later passed to the direct link and to
        // Proof.
        var fields = Regex.Match(ready ?? "", "\\AREADY ([0-9]{1,5}) ([a-f0-9]{64}) ([a-f0-9]{32})\\z");
        if (!fields.Success) throw new IOException(Lang.T("Локальный сервер не готов.","Local server is not ready."));
        string port = fields.Groups[1].Value;
        Loopback = "http://127.0.0.1:" + port;
        HomeKey = fields.Groups[2].Value;
        Log("relay_ready");
        if (disposed) throw new OperationCanceledException();
        string name;
        if (useDirect) {
            // At most five digits, so the value always fits in an int.
            var routePort = int.Parse(port);
            string pairSecret=fields.Groups[3].Value;
            name="dm1-"+Guid.NewGuid().ToString("N");
            Log("opening mode=direct");
            await Task.Run(delegate{
                if(disposed)throw new OperationCanceledException();
                var started=DirectLink.StartOperator(pairSecret,routePort,Activation.DirectProof,Log);
                // Publishing the link before rechecking disposed ensures that whichever of this
                // code and Dispose exchanges it out first is the one that disposes it.
                Interlocked.Exchange(ref direct,started);
                if(disposed){var closing=Interlocked.Exchange(ref direct,null);if(closing!=null)closing.Dispose();throw new OperationCanceledException();}
            });
            if(disposed)throw new OperationCanceledException();
            if(!TunnelReady())throw new IOException(Lang.T("Сервер связи не подтвердил готовность. См. Connection.log.","The connection server did not confirm readiness. See Connection.log."));
        } else {
            name = await Connect(folder, probe);
        }

        string code = null;
        string proof = await Task.Run(delegate { return Activation.Proof(name, fields.Groups[3].Value, out code); });
        string startup = proof;
        if (disposed) throw new OperationCanceledException();
        if (!IsRunning) throw new IOException(StopReason());
        // Writes the session origin and proof as one line, then closes stdin to mark the end of
        // input.
        relay.StandardInput.WriteLine(Activation.SessionOrigin(name) + " " + startup);
        relay.StandardInput.Close();
        string answer = await WithTimeout(relay.StandardOutput.ReadLineAsync(), 5000, Lang.T("Сервер не подтвердил запуск.","The server did not confirm startup."));
        string approval = answer;
        // Anything but the exact line "AUTHORIZED", including null at end of stream, fails
        // activation.
        if (approval != "AUTHORIZED") throw new IOException(Lang.T("Не удалось активировать сеанс DrariDor.","Could not activate the DrariDor session."));
        // Readiness is checked again because authorization can take seconds, during which the
        // tunnel may drop.
        bool published = await Task.Run(() => TunnelReady());
        if (!published) throw new IOException(Lang.T("Связь с туннелем потеряна при создании сеанса. Повторите подключение.","Tunnel connection lost during session setup. Please reconnect."));
        if (disposed) throw new OperationCanceledException();
        if (!IsRunning) throw new IOException(StopReason());
        Directory.CreateDirectory(SessionFolder);
        string file = Path.Combine(SessionFolder, "session.ini");
        string temporary = Path.Combine(SessionFolder, "session.tmp");
        // Written to a temporary file first and then swapped in with Replace or Move, so readers
        // never see a partial session.ini.
        File.WriteAllText(temporary, "[Session]\r\nPort=" + port + "\r\nToken=" + HomeKey + "\r\n", Encoding.Unicode);
        if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
        Log("session_ready");
        // The code comes from Activation.Proof's out parameter.
        return code;
    }

    /// <summary>
    /// On timeout the original task is not cancelled; it keeps running unobserved.
    /// </summary>
    static async Task<T> WithTimeout<T>(Task<T> task, int milliseconds, string message) {
        if (await Task.WhenAny(task, Task.Delay(milliseconds)) != task) throw new IOException(message);
        return await task;
    }

    static ProcessStartInfo StartInfo(string executable, string args, string folder) {
        return new ProcessStartInfo(executable, args)
        { WorkingDirectory = folder, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
    }
    /// <summary>
    /// Kill errors from a process that already exited or can't be reached are ignored, and the
    /// handle is disposed either way.
    /// </summary>
    static void Stop(Process child) {
        if (child == null) return;
        try { if (!child.HasExited) child.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
        finally { child.Dispose(); }
    }

    public bool IsRunning {
        // Fields are copied to locals so that a concurrent Dispose clearing them can't cause a
        // null dereference between checks.
        get { var traffic = relay; var tun = tunnel; var link=direct; return !disposed && traffic != null && !traffic.HasExited && (DirectMode?link!=null&&link.Running:(tun != null && !tun.HasExited)); }
    }

    internal void SignalEnd() {
        // Runs at most once, and only after Start has learned the relay's address and key.
        if (HomeKey == null || Loopback == null || Interlocked.Exchange(ref endSent, 1) != 0) return;
        try {
            bool ignored, close;
            Http.Request(Loopback, "/local/close", HomeKey, new byte[0], -1, out ignored, out close, uint.MaxValue, 0, CancellationToken.None, 650, false);
            // Blocks the caller for 650 ms after the request, giving the relay time to act on the
            // close before teardown.
            Thread.Sleep(650);
        } catch (WebException error) { if (error.Response != null) error.Response.Close(); } catch (IOException) { } catch (InvalidOperationException) { }
    }

    public void Dispose() {
        if (disposed) return; disposed = true;
        // Completes any pending handshake wait with null so that Connect's loop wakes up and sees
        // disposed.
        if (active != null) active.Exited();
        Log("close");
        // Exchanged rather than read, so the direct link is disposed once even if Start's task is
        // finishing at the same moment.
        var directTunnel=Interlocked.Exchange(ref direct,null);
        if(directTunnel!=null)directTunnel.Dispose();
        Stop(tunnel);
        if (backup != null) { backup.Dispose(); backup = null; }
        Stop(relay);
        tunnel = relay = null;
        if (HomeKey == null) return;
        try {
            var file = Path.Combine(SessionFolder, "session.ini");
            // The file is deleted only if it still holds this session's token, so a newer
            // session's file survives.
            if (File.Exists(file) && File.ReadAllText(file).Contains("Token=" + HomeKey + "\r\n")) File.Delete(file);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        HomeKey = null;
    }
}
