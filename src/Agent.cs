/*
 * Runs a local agent that opens the selected J2534 adapter driver, pairs with a remote operator
 * using a session code, and then executes the operator's requests on the driver and returns the
 * replies. Run starts tracing and calls RunSession, which pairs through Pair and hands off to
 * RunPaired. RunPaired repeats RunChannel and, after a transient network failure, calls
 * Recovery.Resume inside a 90-second budget. RunChannel takes requests from a WebSocket StreamLink
 * or from HTTP polling, rejects repeated request IDs, executes each request and sends the result.
 * A static stop flag and a cancellation token, both set by RequestStop, end every loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using Z32Codex;

internal static class Agent {
    /// <summary>
    /// Canceled once by RequestStop. Its token aborts pending HTTP polls, resume requests and the
    /// backoff wait in Recovery.Resume.
    /// </summary>
    private static readonly CancellationTokenSource stopPoll = new CancellationTokenSource();
    /// <summary>
    /// Volatile because the stdin-watcher thread writes it while the session loops read it.
    /// </summary>
    private static volatile bool stopping;
    internal static void RequestStop() { stopping = true; stopPoll.Cancel(); }
    /// <summary>
    /// Matches the adapter key from the environment and the registry view that fits the process
    /// bitness, so a 32-bit process only accepts 32-bit driver entries. If the variable is unset,
    /// the key is null and matches only an adapter whose Key is null.
    /// </summary>
    private static Adapter Selected() {
        string key = Environment.GetEnvironmentVariable("J2534_ADAPTER_KEY");
        RegistryView view = Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32;
        Adapter adapter = Adapter.Find().Find(item => item.Key == key && item.View == view);
        if (adapter == null) throw new InvalidOperationException(Lang.T("Драйвер выбранного адаптера отсутствует.", "The selected adapter driver is missing."));
        return adapter;
    }

    /// <summary>
    /// Builds a 24-byte call with the opcode in byte 0 and the device ID in bytes 4..7, leaving the
    /// rest zero. The first four bytes of the response are a signed J2534 error code, and any
    /// nonzero value throws with the stage text as prefix. The whole response is returned so
    /// callers can read further fields.
    /// </summary>
    private static byte[] CheckCall(Driver driver, byte op, uint device, string stage) {
        byte[] call = new byte[24]; call[0] = op;
        Buffer.BlockCopy(BitConverter.GetBytes(device), 0, call, 4, 4);
        byte[] response = driver.Execute(call, "app"); int err = BitConverter.ToInt32(response, 0);
        if (err != 0) throw new IOException(stage + Lang.T(". Код J2534 ", ". J2534 error ") + err + Lang.T(". Проверьте драйвер и убедитесь, что адаптер свободен.", ". Check the driver and make sure the adapter is available."));
        return response;
    }

    /// <summary>
    /// Reads a zero-terminated text field of at most 80 bytes starting at offset, taking all 80
    /// bytes if no zero appears. Control characters become spaces and the result is trimmed.
    /// Array.IndexOf throws if offset plus 80 runs past the array, so callers check the length
    /// first.
    /// </summary>
    private static string Field(byte[] v, int offset) {
        int end = Array.IndexOf(v, (byte)0, offset, 80);
        string raw = Encoding.Default.GetString(v, offset, end < 0 ? 80 : end - offset);
        return Regex.Replace(raw, @"[\x00-\x1F\x7F]", " ").Trim();
    }
    internal static string Inspect(Driver driver) {
        // Opcode 1 opens the device, and the new device ID is read from bytes 4..7 of its
        // response.
        uint d = BitConverter.ToUInt32(CheckCall(driver, 1, 0, Lang.T("Не удалось открыть адаптер", "Could not open the adapter")), 4);
        byte[] info;
        try {
            info = CheckCall(driver, 11, d, Lang.T("Не удалось получить версию", "Could not read the version"));
        }
        finally { CheckCall(driver, 2, d, Lang.T("Не удалось закрыть адаптер", "Could not close the adapter")); }
        // The last field starts at 176 and spans 80 bytes, ending exactly at byte 256.
        if (info.Length != 256) throw new IOException(Lang.T("Ответ драйвера имеет неверную длину.", "Invalid driver response length."));
        return Lang.T("Адаптер отвечает. API ", "Adapter responded. API ") + Field(info, 176) + Lang.T(" • Версии от драйвера: ", " • Versions reported by the driver: ") + Field(info, 16) + " / " + Field(info, 96);
    }
    /// <summary>
    /// Returns a process exit code: 0 when the adapter answered, 1 with the error message printed
    /// otherwise.
    /// </summary>
    public static int CheckAdapter() {
        try {
            Adapter adapter = Selected();
            using (Driver driver = new Driver(adapter.Library)) Console.WriteLine(Inspect(driver));
            return 0;
        }
        catch (Exception ex) { Console.WriteLine(ex.Message); return 1; }
    }
    /// <summary>
    /// Tracing is stopped even when the session throws.
    /// </summary>
    public static int Run() {
        LaptopTrace.Start();
        try { return RunSession(); } finally { LaptopTrace.Stop(); }
    }
    private static int RunSession() {
        // Any line on stdin, end of input or an IO error triggers RequestStop. The thread is a
        // background thread, so it does not keep the process alive.
        new Thread(() => {
            try { Console.ReadLine(); }
            catch (IOException) { }
            finally { RequestStop(); }
        }) { IsBackground = true }.Start();
        try {
            Adapter adapter = Selected();
            OperatorCode code = OperatorCode.Parse(Environment.GetEnvironmentVariable("J2534_PAIR_CODE"));
            // A direct link is created only when the code asks for it. Otherwise it is null, and
            // the using block simply skips disposal.
            using (DirectLink direct = code.Direct ? DirectLink.StartClient(code.Key) : null) {
                using (Driver driver = new Driver(adapter.Library)) {
                driver.ConfigureVendor(adapter.Key, Path.GetFileName(adapter.Library), Environment.GetEnvironmentVariable("DIAGMOST_NALTEC") == "1");
                driver.AllowProgrammingVoltage = Environment.GetEnvironmentVariable("DIAGMOST_SESSION_VOLTAGE") == "1";
                bool buffered;
                bool fast;
                // The origin from the code is saved before it is redirected to the direct
                // loopback, so Trust.Accept checks the envelope against the signed origin while
                // requests travel through the loopback.
                string signedOrigin = code.Origin;
                if (direct != null) code.Origin = direct.Loopback;
                string token = Pair(code, signedOrigin, out buffered, out fast);
                    // A stop during pairing still tells the operator the session closed, and
                    // counts as a normal exit.
                    if (stopping) { NotifyEnd(code.Origin, token); return 0; }
                    if (Environment.GetEnvironmentVariable("DIAGMOST_SHARE_TRACE") == "1") {
                        if (Http.SupportsTrace) LaptopTrace.Share(code.Origin, token); else Console.WriteLine(Lang.T("TRACE:У оператора нет поддержки журнала", "TRACE:The operator does not support log sharing"));
                    }
                RunPaired(driver, adapter.Label, code.Origin, token, buffered, fast, Http.SupportsStream, direct);
                }
            }
            return 0;
        }
        catch (WebException ex) {
            LaptopTrace.Event("network_error");
            HttpWebResponse response = ex.Response as HttpWebResponse;
            try { Console.WriteLine(response == null ? Lang.T("Связь с оператором прервалась. Начните новый сеанс.", "Lost connection to the operator. Start a new session.") : response.StatusCode == HttpStatusCode.Gone ? Lang.T("Сеанс завершён или срок кода истёк. Команды не повторялись.", "The session ended or the code expired. No commands were repeated.") : Lang.T("Сеанс завершён или код недействителен. HTTP ", "The session ended or the code is invalid. HTTP ") + (int)response.StatusCode + ".");
            }
            finally { if (response != null) response.Dispose(); }
        }
        catch (Exception ex) { Console.WriteLine(ex.Message); }
        // Every failure path ends here with exit code 1.
        return 1;
    }
    internal static void RunPaired(Driver driver, string label, string origin, string token,
                                   bool buffered, bool fast, bool advertised,
                                   DirectLink channel = null) {
        // Streaming needs fast mode, the server's advertisement, and no opt-out in the
        // environment.
        bool stream = fast && advertised && Environment.GetEnvironmentVariable("DIAGMOST_NO_STREAM") != "1";
        // The seen IDs and the recovery state live outside the retry loop, so duplicate detection
        // and the epoch count carry across reconnects.
        HashSet<Guid> seen = new HashSet<Guid>();
        Recovery recovery = new Recovery();
        try {
        using (UiMetrics metrics = UiMetrics.Start(channel)) {
        while (!stopping) {
        try {
            RunChannel(driver, label, origin, token, buffered, fast, stream, metrics, seen, recovery);
            return;
        }
        catch (Exception ex) {
            // A stop that interrupts a network step ends the session quietly.
            if (stopping && recovery.Network) { ReleaseResponse(ex); return; }
            // Rethrows unless the failure happened during network I/O, the server supports resume,
            // fast mode is on, and the error is transient. Failures raised while the driver was
            // executing always propagate.
            if (!recovery.Network || !Http.SupportsResume || !fast || !Transient(ex)) throw;
            ReleaseResponse(ex);
            // When the driver reports outputs that are not safe to leave waiting, the driver is
            // disposed and the operator is told, with the active-outputs flag, instead of
            // resuming.
            if (!driver.SafeToWait) {
                driver.Dispose();
                NotifyEnd(origin, token, true);
                throw new IOException(Lang.T("Связь потеряна при активных выходах адаптера. Сеанс остановлен без повтора команд.", "Connection lost while adapter outputs were active. The session stopped without repeating any commands."));
            }
            if (metrics != null) metrics.ResetConnection();
            // After a reconnect the loop uses HTTP polling only; the stream is not attempted
            // again.
            stream = false;
            recovery.Resume(origin, token);
        }
        }
        }
        }
        finally { if (stopping) { driver.Dispose(); NotifyEnd(origin, token); } }
    }
    private static void ReleaseResponse(Exception ex) { WebException web = ex as WebException; if (web != null && web.Response != null) web.Response.Close(); }
    /// <summary>
    /// InvalidDataException marks protocol violations and the expired reconnect window, so it is
    /// never transient. Other IO, WebSocket, cancellation and timeout errors are transient. HTTP
    /// 408, 409, 429 and 5xx are transient. Any other WebException is transient unless it is a
    /// trust, secure-channel or protocol failure.
    /// </summary>
    private static bool Transient(Exception ex) { if (ex is InvalidDataException) return false; WebException web = ex as WebException; if (web == null) return ex is IOException || ex is WebSocketException || ex is OperationCanceledException || ex is TimeoutException; HttpWebResponse response = web.Response as HttpWebResponse; if (response != null) { int status = (int)response.StatusCode; return status == 408 || status == 409 || status == 429 || status >= 500; } return web.Status != WebExceptionStatus.TrustFailure && web.Status != WebExceptionStatus.SecureChannelFailure && web.Status != WebExceptionStatus.ProtocolError; }
    /// <summary>
    /// Sends a best-effort close with a 1600 ms timeout, skipped when the server lacks resume
    /// support. Errors are swallowed after the response is released.
    /// </summary>
    private static void NotifyEnd(string origin, string token, bool activeOutputs = false) {
        if (!Http.SupportsResume) return;
        try {
            bool buffered, fast;
            Http.Request(origin, "/v2/close", token, new byte[0], -1, out buffered, out fast, uint.MaxValue, 0, CancellationToken.None, 1600, activeOutputs);
        }
        catch (Exception ex) { ReleaseResponse(ex); }
    }
    /// <summary>
    /// Network records whether the current step is network I/O rather than driver work. Epoch
    /// counts resumes and is sent with each request. The outage stopwatch runs from the first
    /// failure until a poll succeeds.
    /// </summary>
    private sealed class Recovery {
        internal bool Network;
        internal int Epoch;
        private readonly Stopwatch outage = new Stopwatch();
        private int failures;
        /// <summary>
        /// Returns 11 s normally. During an outage it returns what is left of 90 s, capped at 11 s;
        /// for example, 85 s elapsed gives 5000. When the budget is gone it throws
        /// InvalidDataException, which Transient rejects, so RunPaired rethrows.
        /// </summary>
        internal int PollTimeout() {
            if (!outage.IsRunning) return 11000;
            long left = 90000 - outage.ElapsedMilliseconds;
            if (left <= 0) throw new InvalidDataException(Lang.T("Связь не восстановлена за 90 с. Запросите новый код сеанса.", "Could not reconnect within 90 seconds. Ask for a new session code."));
            return (int)Math.Min(11000, left);
        }
        /// <summary>
        /// Does nothing unless an outage is in progress. A successful poll clears the outage and
        /// the failure count and reports the reconnect.
        /// </summary>
        internal void Received(string label, UiMetrics metrics) {
            if (!outage.IsRunning) return;
            outage.Reset(); failures = 0;
            Console.WriteLine("Подключено. " + label + Lang.T(" • Связь восстановлена по HTTPS", " • Reconnected over HTTPS"));
            if (metrics != null) metrics.Connected(true);
            LaptopTrace.Event("session_resumed_https");
            LaptopTrace.ResultSent();
        }
        internal void Resume(string origin, string token) {
            // The stopwatch keeps running across repeated Resume calls, so the 90 s budget covers
            // the whole outage, not each attempt.
            if (!outage.IsRunning) outage.Start();
            // Checked, so an overflow throws instead of wrapping.
            checked { ++Epoch; }
            LaptopTrace.PauseUploads();
            LaptopTrace.Event("session_reconnect");
            while (!Agent.stopping) {
                int left = (int)Math.Max(0, 90000 - outage.ElapsedMilliseconds);
                if (left <= 0) throw new IOException(Lang.T("Связь не восстановлена за 90 с. Запросите новый код сеанса.", "Could not reconnect within 90 seconds. Ask for a new session code."));
                // Shows the remaining seconds rounded up; 4500 ms left prints 5.
                Console.WriteLine("RECONNECT:" + ((left + 999) / 1000).ToString(CultureInfo.InvariantCulture));
                // Waits before every attempt except the first: 500, 1000, 2000, then 4000 ms for
                // the fourth and later, each capped by the time left. WaitOne returns true when a
                // stop cancels the token, and Resume then returns.
                if (failures > 0 && Agent.stopPoll.Token.WaitHandle.WaitOne(Math.Min(left, 500 << Math.Min(failures - 1, 3)))) return;
                ++failures;
                left = (int)Math.Max(0, 90000 - outage.ElapsedMilliseconds);
                // Going round the loop again reaches the throw above once the budget is spent.
                if (left <= 0) continue;
                try {
                    bool buffered, fast;
                    // Each resume request may take at most 4 s or the remaining budget, whichever
                    // is smaller.
                    Http.Request(origin, "/v2/resume", token, new byte[0], -1, out buffered, out fast, uint.MaxValue, Epoch, Agent.stopPoll.Token, Math.Min(4000, left));
                    return;
                } catch (Exception ex) {
                    bool transient = Agent.Transient(ex);
                    Agent.ReleaseResponse(ex);
                    // A stop during a failed attempt leaves the loop and returns normally.
                    if (Agent.stopping) break;
                    if (!transient) throw new IOException(Lang.T(
                        "Оператор не разрешил восстановление. Запросите новый код. Команды не повторялись.", "The operator declined session recovery. Ask for a new code. No commands were repeated."), ex);
                }
            }
        }
    }
    /// <summary>
    /// Runs one connection pass. Network is set true around receiving and sending and false during
    /// driver work, so RunPaired can tell where a failure came from.
    /// </summary>
    private static void RunChannel(Driver driver, string label, string origin, string token,
                                   bool buffered, bool fast, bool attempt,
                                   UiMetrics metrics, HashSet<Guid> seen, Recovery recovery) {
        recovery.Network = true;
        using (StreamLink link = attempt ? StreamLink.TryOpen(origin, token) : null) {
        // The mode banner is printed only on the first connection; after a reconnect,
        // Recovery.Received prints its own message.
        if (recovery.Epoch == 0) {
            string description = link != null ? Lang.T("Постоянный канал WebSocket", "Persistent WebSocket connection") :
                                 fast ? Lang.T("Компактный обмен HTTPS", "Compact HTTPS mode") :
                                 buffered ? Lang.T("Буферизация ISO 15765", "ISO 15765 buffering") : Lang.T("Обычный режим", "Standard mode");
            Console.WriteLine("Подключено. " + label + " • " + description);
            if (metrics != null) metrics.Connected(false);
            LaptopTrace.Event(link != null ? "stream_ready" : attempt ? "stream_fallback" : "http_ready");
        }
        // These three values track a split write whose first reply has already been sent and whose
        // continuation read is still expected.
        Guid? awaiting = null;
        uint splitChannel = 0;
        bool moreFrames = false;
        byte[] message = new byte[0];
        // A battery value rides along with the next poll; uint.MaxValue means none.
        uint battery = uint.MaxValue;
        // Returns uint.MaxValue unless the server accepts battery reports and the driver is idle
        // and gives a reading. Readings above 65535 are also dropped.
        Func<uint> idleBattery = () => {
            uint value;
            if (stopping || !Http.SupportsBattery || !driver.BatteryIdle || !driver.TryBattery(out value) || value > 65535) return uint.MaxValue;
            if (metrics != null) metrics.IdleBattery(value);
            return value;
        };
        while (!stopping) {
            // Next returns null when no request arrived, and the loop tries again.
            if (link != null) { recovery.Network = true; message = link.Next(idleBattery, stopPoll.Token); if (message == null) continue; }
            else if (message.Length == 0) {
                recovery.Network = true;
                bool polledBuffered, polledFast;
                message = Http.Request(origin, fast ? "/v2/poll" : "/v1/poll", token, null, -1, out polledBuffered, out polledFast, battery, recovery.Epoch, stopPoll.Token, recovery.PollTimeout());
                if (stopping) break;
                // Anything non-empty shorter than 40 bytes is rejected.
                if (message.Length != 0 && message.Length < 40) throw new InvalidDataException(Lang.T("Повреждён запрос J2534.", "Corrupt J2534 request."));
                recovery.Received(label, metrics);
                battery = uint.MaxValue;
            }
            recovery.Network = false;
            // An empty message means idle; in fast mode a battery reading is taken to send with
            // the next poll.
            if (message.Length == 0) { if (fast) battery = idleBattery(); continue; }
            if (message.Length < 40) throw new InvalidDataException(Lang.T("Повреждён запрос J2534.", "Corrupt J2534 request."));
            if (stopping) break;
            byte[] id = new byte[16];
            Buffer.BlockCopy(message, 0, id, 0, 16);
            // The first 16 bytes are the request ID. A repeated ID, or a session past one million
            // IDs, stops the session instead of running a command twice.
            if (seen.Count >= 1000000 || !seen.Add(new Guid(id))) throw new InvalidDataException(Lang.T("Повторный запрос или исчерпан лимит сеанса. Операция остановлена.", "Duplicate request or session limit reached. Operation stopped."));
            byte[] original = new byte[message.Length - 16];
            Buffer.BlockCopy(message, 16, original, 0, original.Length);
            // The rest after the ID is the request, unpacked first in fast mode.
            byte[] request = fast ? CompactWire.UnpackRequest(original) : original;
            // In split streaming, a 40-byte opcode-5 request is taken as the continuation read for
            // the last split write. It must match that channel and the fixed fields, and bytes
            // 24..39 must hold the awaited ID.
            if (link != null && link.Split && request.Length == 40 && BitConverter.ToUInt32(request, 0) == 5) {
                if (awaiting == null || BitConverter.ToUInt32(request, 4) != splitChannel ||
                    BitConverter.ToUInt32(request, 8) != 1 || BitConverter.ToUInt32(request, 12) > 8000 ||
                    BitConverter.ToUInt32(request, 16) != 0 || BitConverter.ToUInt32(request, 20) != 909138002u)
                    throw new InvalidDataException("Invalid conditional read.");
                for (int i = 0; i < 16; ++i) if (request[24 + i] != awaiting.Value.ToByteArray()[i]) throw new InvalidDataException("Wrong receive continuation ID.");
                awaiting = null;
                // If the driver had more frames, the continuation is consumed without running.
                // Otherwise it is cut to 24 bytes, the last four zeroed, and run as an ordinary
                // request.
                if (moreFrames) continue;
                Array.Resize(ref request, 24);
                Array.Clear(request, 20, 4);
            }
            // Any other request drops a pending continuation.
            awaiting = null;
            LaptopTrace.BeginJob(message.Length);
            Stopwatch duration = Stopwatch.StartNew();
            uint adapter = uint.MaxValue;
            bool split = false;
            Action<byte[]> callback = null;
            // Only a 4176-byte opcode-6 request in split streaming, with the value at offset 20 of
            // at least 100, gets a callback. The driver can call it to send the first reply early;
            // 255 bytes fill the adapter field.
            if (link != null && link.Split && request.Length == 4176 && BitConverter.ToUInt32(request, 0) == 6 && BitConverter.ToUInt32(request, 20) >= 100)
                callback = first => {
                    // Ticks divided by 10 gives microseconds.
                    long writeReturn = duration.Elapsed.Ticks / 10;
                    byte[] zipped = CompactWire.PackReply(first);
                    byte[] resultMessage = new byte[20 + zipped.Length];
                    Buffer.BlockCopy(id, 0, resultMessage, 0, 16);
                    for (int i = 16; i < 20; ++i) resultMessage[i] = 255;
                    Buffer.BlockCopy(zipped, 0, resultMessage, 20, zipped.Length);
                    link.Result(resultMessage, writeReturn, true);
                    if (metrics != null) metrics.Observe(request, first, uint.MaxValue, false);
                    split = true;
                    LaptopTrace.Event("write_result_sent");
                };
            byte[] reply = fast ? driver.ExecuteFast(request, out adapter, callback)
                                : buffered ? driver.ExecuteBuffered(request)
                                : driver.Execute(request, "app");
            duration.Stop();
            if (metrics != null) metrics.Observe(request, reply, adapter, split);
            // Failures from here on are network failures again.
            recovery.Network = true;
            // The first reply already went out, so the rest is sent as a follow-up and a
            // continuation read is awaited.
            if (split) {
                link.Follow(id, reply); awaiting = new Guid(id);
                splitChannel = BitConverter.ToUInt32(request, 4);
                moreFrames = BitConverter.ToUInt32(reply, 4) != 0;
                LaptopTrace.Event("rx_follow_sent");
                LaptopTrace.ResultSent();
                if (metrics == null) Console.WriteLine(Lang.T("Отправлено кадров: 1. Дополнительно принято: {0}.", "Frames sent: 1. Additional frames received: {0}."), BitConverter.ToUInt32(reply, 4));
            } else {
                if (metrics == null && BitConverter.ToUInt32(request, 0) == 6)
                    Console.WriteLine(Lang.T("Отправлено кадров: {0}. Код драйвера: {1}. В буфере: {2}.", "Frames sent: {0}. Driver code: {1}. Buffered: {2}."), BitConverter.ToUInt32(reply, 4), BitConverter.ToInt32(reply, 0), (reply.Length - 16 - BitConverter.ToInt32(reply, 8) - BitConverter.ToInt32(reply, 12)) / 4152);
                // Frame count is the reply minus its 16-byte header and the two lengths at offsets
                // 8 and 12, over 4152 bytes per frame; 16 + 0 + 0 + 8304 bytes gives 2.
                int received = (reply.Length - 16 - BitConverter.ToInt32(reply, 8) - BitConverter.ToInt32(reply, 12)) / 4152;
                if (fast) reply = CompactWire.PackReply(reply);
                // A fast result is ID, 4-byte adapter value, then the packed reply; other modes
                // omit the adapter value.
                int resultOffset = fast ? 20 : 16;
                byte[] result = new byte[resultOffset + reply.Length];
                Buffer.BlockCopy(message, 0, result, 0, 16);
                if (fast) Buffer.BlockCopy(BitConverter.GetBytes(adapter), 0, result, 16, 4);
                Buffer.BlockCopy(reply, 0, result, resultOffset, reply.Length);
                long writeReturn = duration.Elapsed.Ticks / 10;
                LaptopTrace.Sent(result.Length, received);
                if (link != null) { link.Result(result, writeReturn, false); LaptopTrace.Event("stream_sent"); LaptopTrace.ResultSent(); }
                else {
                    bool sentBuffered, sentFast;
                    // The reply to this post may be the next request, which skips the next poll.
                    message = Http.Request(origin, fast ? "/v2/exchange" : buffered ? "/v1/exchange" : "/v1/result", token, result, writeReturn, out sentBuffered, out sentFast, uint.MaxValue, recovery.Epoch, stopPoll.Token, 11000);
                    recovery.Network = false;
                    if (fast && message.Length == 0) battery = idleBattery();
                    LaptopTrace.Event("exchange_return");
                }
            }
        }
        }
    }
    /// <summary>
    /// Sends a random 16-byte nonce with the key and has Trust.Accept check the envelope against
    /// the signed origin. It requires fast mode and a token of 64 lowercase hex digits. The same
    /// nonce is reused across retries.
    /// </summary>
    private static string Pair(OperatorCode code, string signedOrigin, out bool buffered, out bool fast) {
        byte[] nonce = new byte[16];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
        for (int attempt = 0; ; ++attempt) {
            try {
                string envelope = Encoding.ASCII.GetString(Http.Request(code.Origin, "/v2/pair", code.Key, nonce, -1, out buffered, out fast, uint.MaxValue, 0, default(CancellationToken), 11000));
                string issued = Trust.Accept(envelope, signedOrigin, code.Key, Trust.Now());
                if (!fast) throw new InvalidDataException(Lang.T("Для подключения необходим оператор DiagMost 0.4.", "This connection requires DiagMost Operator 0.4."));
                if (!Regex.IsMatch(issued, "\\A[a-f0-9]{64}\\z")) throw new InvalidDataException(Lang.T("Сервер отклонил код сеанса.", "The server rejected the session code."));
                return issued;
            } catch (WebException ex) {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                // A stop, a fifth failure or any status below 500 rethrows; other network errors
                // are retried after 1.25 s.
                if (stopping || attempt >= 4 || (response != null && (int)response.StatusCode < 500)) throw; ReleaseResponse(ex);
                Thread.Sleep(1250);
            }
        }
    }
}
