/*
 * Launches a helper executable from the application directory after checking its SHA-256, then
 * drives it over redirected pipes. One command line goes to its standard input, and a background
 * thread parses its line-based standard output into connection state. Start blocks until that
 * thread sees READY or the helper ends, for up to 20 seconds. Operator mode answers PROOF
 * challenges through the supplied signer, while client mode learns a local HTTP port instead. A
 * malformed or unknown line, an ERROR, a pipe failure or end of output stops the reader, whose
 * finally calls Dispose, so the process is killed and the state falls back to offline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Z32Codex {
    // Client-side supervisor for DiagMostLink.exe, the relay connection helper.
    // It reports only a closed set of route names.
    internal sealed class DirectLink : IDisposable {
        /// <summary>
        /// Compared case-insensitively with the uppercase hex digest computed in Start.
        /// </summary>
        const string ExpectedSha256 = "405a036702f8abcf0b16960f8c1d0770ec8064ea72238c5718b12c0c78b86148";
        /// <summary>
        /// The first READY completes this with true and Dispose completes it with false. Start
        /// waits on it, and TrySetResult makes any later completion a no-op.
        /// </summary>
        readonly TaskCompletionSource<bool> startup = new TaskCompletionSource<bool>();
        readonly Process child = new Process();
        /// <summary>
        /// Signer for PROOF challenges. Null selects client mode, which also changes the startup
        /// command and the READY rule.
        /// </summary>
        readonly Func<string, string> proof;
        readonly Action<string> log;
        readonly ChannelWindow window = new ChannelWindow();
        Stream input;
        /// <summary>
        /// Set only once the process has really started, so Dispose never waits on or kills a
        /// process that never ran.
        /// </summary>
        volatile bool started;
        volatile bool ready;
        volatile string route = "offline";
        /// <summary>
        /// Message Start throws when startup ends without READY. ERROR auth or license, or a signer
        /// that throws, replaces it.
        /// </summary>
        volatile string failure = Lang.T("Не удалось подключиться к серверу связи DiagMost.", "Could not connect to the DiagMost relay server.");
        /// <summary>
        /// These four flags are driven by NOTICE lines, and every route change clears all of them.
        /// </summary>
        internal volatile bool Overlay;
        internal volatile bool NoStandby;
        internal volatile bool Legacy;
        internal volatile bool StandbyReady;
        internal ChannelReport Quality { get { return window.Read(Route, Stopwatch.GetTimestamp()); } }
        internal void ResetQuality() { window.Reset(Route, Stopwatch.GetTimestamp()); }
        /// <summary>
        /// Last positive PING in milliseconds while the route is direct or vps. Route changes and
        /// Dispose clear it.
        /// </summary>
        volatile int latency;
        int pingSerial;
        /// <summary>
        /// 0 while running and 1 once Dispose has begun. It is swapped atomically so teardown
        /// happens only once.
        /// </summary>
        int stopped;
        internal int PingSerial { get { return Volatile.Read(ref pingSerial); } }
        /// <summary>
        /// Holds the first PROOF challenge. Any later challenge must equal it, or the reader stops.
        /// </summary>
        string room;
        /// <summary>
        /// Client mode only: the loopback URL built from the READY port. A later READY with a
        /// different port stops the reader.
        /// </summary>
        internal string Loopback { get; private set; }

        DirectLink(Func<string, string> signer, Action<string> logger) {
            proof = signer; log = logger;
        }
        internal static DirectLink StartOperator(string pair, int relayPort, Func<string, string> proof, Action<string> log) {
            if (proof == null || relayPort < 1 || relayPort > 65535) throw new ArgumentException(Lang.T("Некорректные параметры сервера оператора.", "Invalid Operator server settings."));
            return new DirectLink(proof, log).Start(pair, relayPort);
        }
        /// <summary>
        /// Client mode passes port 0 and no logger, so Event writes nothing.
        /// </summary>
        internal static DirectLink StartClient(string pair) { return new DirectLink(null, null).Start(pair, 0); }
        internal bool Running {
            get {
                // Returns false before start, after Dispose, or once the process has exited. If
                // HasExited throws, that also counts as not running.
                if (!started || Volatile.Read(ref stopped) != 0) return false;
                try { return !child.HasExited; } catch (InvalidOperationException) { return false; } catch (System.ComponentModel.Win32Exception) { return false; }
            }
        }
        internal bool Ready { get { return ready && Running; } }
        /// <summary>
        /// Route, LatencyMs and Quality fall back to offline or 0 whenever the helper is not both
        /// ready and alive, whatever values are still stored.
        /// </summary>
        internal string Route { get { return Ready ? route : "offline"; } }
        internal int LatencyMs { get { return Ready ? latency : 0; } }
        /// <summary>
        /// Logger exceptions are swallowed so logging cannot break the reader thread.
        /// </summary>
        void Event(string value) { if (log != null) { try { log("direct " + value); } catch (Exception) { } } }
        DirectLink Start(string pair, int port) {
            try {
                // The pair must be 32 lowercase hex characters before anything runs, because it
                // goes into the helper's command line.
                if (pair == null || !Regex.IsMatch(pair, "\\A[a-f0-9]{32}\\z")) throw new InvalidDataException(Lang.T("Неверные данные сеанса.", "Invalid session data."));
                string root = AppDomain.CurrentDomain.BaseDirectory;
                string path = Path.Combine(root, "DiagMostLink.exe");
                ProcessStartInfo info = new ProcessStartInfo(path) {
                    WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.ASCII, StandardErrorEncoding = Encoding.ASCII
                };
                // The helper never receives the pairing code or the adapter key.
                info.EnvironmentVariables.Remove("J2534_PAIR_CODE");
                info.EnvironmentVariables.Remove("J2534_ADAPTER_KEY");
                child.StartInfo = info;
                // The executable stays open with FileShare.Read from hashing until Start returns.
                // No other handle can write to it or delete it between the check and the launch.
                using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha = SHA256.Create()) {
                    string digest = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    if (!string.Equals(digest, ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(Lang.T("Нарушена целостность компонента связи DiagMost. Переустановите программу.", "The DiagMost connection component failed its integrity check. Reinstall DiagMost."));
                    if (!child.Start()) throw new IOException(Lang.T("Не удалось запустить компонент связи DiagMost.", "Could not start the DiagMost connection component."));
                    started = true;
                }
                // Standard error is read asynchronously so the helper cannot stall on a full error
                // pipe. Its lines are not parsed.
                child.BeginErrorReadLine();
                input = child.StandardInput.BaseStream;
                // This is the first and only command: mode, pair and relay port, for example
                // "operator <pair> 443". Client mode sends port 0.
                WriteLine((proof == null ? "client " : "operator ") + pair + " " + port.ToString(CultureInfo.InvariantCulture));
                Thread reader = new Thread(ReadEvents) { IsBackground = true, Name = "DiagMost transport" };
                reader.Start();
                // Either READY or Dispose completes startup. Twenty seconds without either is a
                // timeout, and the catch below then disposes.
                if (!startup.Task.Wait(20000)) { Event("error=timeout"); throw new IOException(Lang.T("Сервер связи не ответил за 20 секунд. Проверьте подключение к интернету.", "The relay server did not respond within 20 seconds. Check your internet connection.")); }
                // A false result means the reader stopped first. Ready is checked again in case
                // the helper exited right after READY.
                if (!startup.Task.Result || !Ready) throw new IOException(failure);
                return this;
            } catch (Exception ex) {
                // Every failure path tears the helper down before mapping the exception.
                // InvalidDataException and IOException keep their own messages, and the others get
                // a generic one.
                Dispose();
                if (ex is FileNotFoundException || ex is DirectoryNotFoundException)
                    throw new IOException(Lang.T("Компонент связи DiagMost не найден. Переустановите программу.", "The DiagMost connection component is missing. Reinstall DiagMost."));
                if (ex is InvalidDataException || ex is IOException) throw;
                throw new IOException(Lang.T("Не удалось запустить компонент связи DiagMost.", "Could not start the DiagMost connection component."));
            }
        }
        void WriteLine(string line) {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
            // Each line is flushed at once. The buffer may hold the pair or a signed answer, and
            // it is zeroed even if the write fails.
            try { input.Write(bytes, 0, bytes.Length); input.Flush(); } finally { Array.Clear(bytes, 0, bytes.Length); }
        }
        void ReadEvents() {
            try {
                StreamReader reader = child.StandardOutput;
                string line;
                // The loop ends at end of output, after Dispose, or on any break. Each break marks
                // a protocol violation, including any line over 128 characters, and the finally
                // then disposes.
                while (Volatile.Read(ref stopped) == 0 && (line = reader.ReadLine()) != null) {
                    if (line.Length > 128) break;
                    if (line.StartsWith("PROOF ", StringComparison.Ordinal)) {
                        string challenge = line.Substring(6);
                        // Only operator mode accepts challenges. They must be 64 lowercase hex
                        // characters and match the first one seen.
                        if (proof == null || !Regex.IsMatch(challenge, "\\A[a-f0-9]{64}\\z") || (room != null && challenge != room)) break;
                        room = challenge;
                        string answer;
                        try { answer = proof(challenge); } catch (Exception) { failure = Lang.T("Не удалось подтвердить лицензию оператора.", "Could not verify the Operator license."); Event("error=license"); return; }
                        // The signer's answer must be non-empty base64 of at most 1300 characters
                        // before it is written to the helper.
                        if (string.IsNullOrEmpty(answer) || answer.Length > 1300 || !Regex.IsMatch(answer, "\\A[A-Za-z0-9+/]+={0,2}\\z")) break;
                        WriteLine(answer);
                    } else if (line.StartsWith("READY ", StringComparison.Ordinal)) {
                        int value;
                        // NumberStyles.None accepts digits only, so signs, spaces or separators
                        // fail the parse and stop the reader.
                        if (!int.TryParse(line.Substring(6), NumberStyles.None, CultureInfo.InvariantCulture, out value)) break;
                        // Client mode expects a real port and records it. Operator mode expects 0
                        // and requires that a PROOF was answered first.
                        if (proof == null) {
                            if (value < 1 || value > 65535) break;
                            string loopback = "http://127.0.0.1:" + value.ToString(CultureInfo.InvariantCulture);
                            if (Loopback != null && Loopback != loopback) break;
                            Loopback = loopback;
                        } else if (value != 0 || room == null) break;
                        // Only the first READY moves an offline route to waiting. A route already
                        // set by ROUTE is kept.
                        if (!ready && route == "offline") route = "waiting";
                        ready = true;
                        Event("ready");
                        startup.TrySetResult(true);
                    } else if (line.StartsWith("ROUTE ", StringComparison.Ordinal)) {
                        string value = line.Substring(6);
                        if (value != "waiting" && value != "vps" && value != "direct" && value != "offline") break;
                        // A change of route clears the overlay and standby flags, the latency and
                        // the quality window. Repeating the same route changes nothing.
                        if (route != value) { Overlay = false; NoStandby = false; Legacy = false; StandbyReady = false; latency = 0; window.Reset(value, Stopwatch.GetTimestamp()); route = value; Event("route=" + value); }
                    } else if (line == "NOTICE overlay") {
                        Overlay = true;
                        Event("path=overlay");
                    } else if (line == "NOTICE resilient") {
                        Event("transport=standby-v2");
                    } else if (line == "NOTICE legacy") {
                        Legacy = true;
                        Event("transport=legacy");
                    } else if (line == "NOTICE no_standby") {
                        StandbyReady = false;
                        NoStandby = true;
                        Event("standby=offline");
                    } else if (line == "NOTICE standby_ok") {
                        NoStandby = false;
                        StandbyReady = true;
                        Event("standby=ready");
                    } else if (line.StartsWith("STATS ", StringComparison.Ordinal)) {
                        // STATS values are checked by shape and only logged. No state is derived
                        // from them.
                        Match stats = Regex.Match(line, "\\ASTATS ([0-9]{1,9}) ([0-9]{1,9}) ([0-9]{1,20}) ([0-9]{1,20}) ([0-9]{1,9})\\z");
                        if (!stats.Success) break;
                        GroupCollection groups = stats.Groups;
                        Event("quic_srtt_ms=" + groups[1].Value + " deviation_ms=" + groups[2].Value + " packets=" + groups[3].Value + " lost=" + groups[4].Value + " standby_last_ms=" + groups[5].Value);
                    } else if (line.StartsWith("PING ", StringComparison.Ordinal)) {
                        int value;
                        if (!int.TryParse(line.Substring(5), NumberStyles.None, CultureInfo.InvariantCulture, out value)) break;
                        // Zero values, and pings on a waiting or offline route, are ignored.
                        // Accepted ones feed the window, update latency and increment PingSerial,
                        // which lets readers see that a new sample arrived.
                        if (value > 0 && (route == "direct" || route == "vps")) { window.Add(route, value, Stopwatch.GetTimestamp()); latency = value; Interlocked.Increment(ref pingSerial); }
                    } else if (line.StartsWith("ERROR ", StringComparison.Ordinal)) {
                        // Any ERROR ends the reader after logging. Only auth and license change
                        // the failure text Start reports.
                        switch (line.Substring(6)) {
                            case "auth": case "license": failure = Lang.T("Сервер отклонил авторизацию DiagMost.", "The server rejected the DiagMost authorization request."); Event("error=auth"); break;
                            case "timeout": Event("error=timeout"); break; case "tls": Event("error=tls"); break;
                            default: Event("error=transport"); break;
                        }
                        break;
                    } else break;
                }
            } catch (Exception) {
                // Exceptions after Dispose come from the closed pipes and are not logged.
                if (Volatile.Read(ref stopped) == 0) Event("error=pipe");
            } finally {
                Dispose();
            }
        }
        public void Dispose() {
            // Runs once, whether called from Start's catch, from the reader's finally or by the
            // owner.
            if (Interlocked.Exchange(ref stopped, 1) != 0) return;
            ready = false;
            route = "offline";
            window.Reset("offline", Stopwatch.GetTimestamp());
            latency = 0;
            // Closing standard input first gives the helper end of input. It then has 350 ms to
            // exit before it is killed.
            try { if (input != null) input.Close(); } catch (IOException) { } catch (ObjectDisposedException) { }
            try {
                try {
                    if (started && !child.WaitForExit(350)) { child.Kill(); child.WaitForExit(500); }
                } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
            } finally {
                child.Dispose();
                // Releases a Start that is still waiting, which then throws the failure message.
                startup.TrySetResult(false);
            }
        }
    }
}
