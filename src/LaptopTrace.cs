/*
 * Start launches a background thread that drains a bounded queue into a rotating log file, and
 * Share adds a second bounded queue with a below-normal-priority thread that posts batched lines
 * over HTTP. Every record passes through Line, which stamps time, job number, sequence and a
 * microsecond tick, then offers the same text to both queues without blocking. Share does nothing
 * until Start has run. BeginJob pauses uploads for each incoming job and ResultSent releases them,
 * so uploads do not compete with a pending result. Stop closes both queues, wakes the sender and
 * waits briefly for both threads.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

// Local trace of lifecycle events and J2534 call metadata: function, handle, result code, timing, and frame
// headers with the CAN ID and service byte. While an Operator PC is paired, the same ordered stream is also
// forwarded to it.
static class LaptopTrace {
  private const string Version = "0.8.13";
  /// <summary>
  /// Upper bound in characters for one uploaded batch; a line that would push a batch past it is
  /// held for the next batch.
  /// </summary>
  internal const int TraceBatchBytes = 6 * 1024;
  /// <summary>
  /// Minimum milliseconds between uploads, measured from the moment the previous POST started
  /// writing its body.
  /// </summary>
  internal const int TraceSpacingMs = 160;
  /// <summary>
  /// Size at which the log is renamed to a single ".1" backup, so disk use stays near 16 MiB across
  /// both files.
  /// </summary>
  private const int Limit = 8 * 1024 * 1024;
  /// <summary>
  /// Indexed by the function code in the first four request bytes; an out-of-range code maps to
  /// index 0.
  /// </summary>
  private static readonly string[] Names = {
    "Unknown", "Open", "Close", "Connect", "Disconnect", "ReadMsgs", "WriteMsgs",
    "StartPeriodicMsg", "StopPeriodicMsg", "StartMsgFilter", "StopMsgFilter",
    "ReadVersion", "Ioctl", "SetProgrammingVoltage"
  };
  /// <summary>
  /// Both queues hold at most 4096 lines and are fed with TryAdd, so a full queue drops lines
  /// instead of blocking the caller; network stays null while unpaired.
  /// </summary>
  private static BlockingCollection<string> disk, network;
  /// <summary>
  /// Wakes the sender from its 120 ms wait when a result has been sent or when Stop runs.
  /// </summary>
  private static readonly AutoResetEvent canUpload = new AutoResetEvent(false);
  private static Thread writer, sender;
  /// <summary>
  /// Lines refused by each queue since the last accepted one; the count rides on the next line and
  /// resets once that line is accepted.
  /// </summary>
  private static int lostLocal, lostRemote;
  // Count synchronized DLL jobs and a gapless event sequence. Clock time can move; these cannot.
  private static long job, seq;
  /// <summary>
  /// Invariant culture keeps timestamps and numbers in the same format whatever the system locale
  /// is.
  /// </summary>
  private static readonly CultureInfo C = CultureInfo.InvariantCulture;
  private static volatile bool active;
  private static volatile bool diagnosticPriority;
  public static string Folder {
    get { return Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiagMost", "Logs"); }
  }
  private static void Notify(string text) {
    try { Console.WriteLine("TRACE:" + text); } catch { }
  }
  public static void Start() {
    // A second Start while active is ignored; otherwise counters reset, so a restarted trace
    // begins again at seq=1.
    if (active) return;
    try {
      job = seq = 0; diagnosticPriority = false; lostLocal = lostRemote = 0;
      disk = new BlockingCollection<string>(4096);
      writer = new Thread(WriteLoop) { IsBackground = true };
      // active is set only after the writer runs, so the start line is the first item the writer
      // sees.
      writer.Start(); active = true;
      Line("event=start version=" + Version + " bits=" + (IntPtr.Size * 8));
    } catch {
      Notify(Lang.T("Не удалось включить журнал", "Could not start logging"));
    }
  }
  public static void Share(string root, string token) {
    // Pairing requires an active trace and happens once; later calls return until Stop clears
    // network.
    if (!active || network != null) return;
    try {
      var queue = new BlockingCollection<string>(4096);
      // The lambda captures this queue, so the sender keeps its own queue even after Stop sets
      // network to null.
      sender = new Thread(() => SendLoop(queue, root, token)) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
      sender.Start(); network = queue;
      Line("event=paired version=" + Version + " bits=" + (IntPtr.Size * 8));
    } catch {
      Notify(Lang.T("Передача журнала недоступна", "Log sharing unavailable"));
    }
  }
  public static void Stop() {
    // The stop line is queued before active is cleared, because Line discards everything once
    // active is false.
    if (!active) return; Line("event=stop"); active = false;
    try {
      disk.CompleteAdding(); if (network != null) network.CompleteAdding();
      // SendLoop checks IsAddingCompleted rather than IsCompleted, so lines still queued for the
      // operator when Stop runs are not posted.
      canUpload.Set();
      // Joins are bounded at 1.2 s and 1.6 s, so Stop returns even if a thread is blocked on disk
      // or network.
      writer.Join(1200); if (sender != null) sender.Join(1600);
    } catch { }
    network = null; sender = null;
  }
  private static void Line(string data) {
    if (!active) return;
    try {
      var now = DateTime.UtcNow;
      // Example output: a UTC timestamp, then "job=3 seq=57 tick_us=..." followed by the caller's
      // data and any dropped counters.
      var text = now.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", C) +
        " job=" + job.ToString(C) + " seq=" + (++seq).ToString(C) + " tick_us=" + Us(Stopwatch.GetTimestamp()).ToString(C) + " " + data +
        (lostLocal == 0 ? "" : " dropped_local=" + lostLocal) + (lostRemote == 0 ? "" : " dropped_remote=" + lostRemote) + "\n";
      // If three lines were refused, the next line carries dropped_local=3; the counter resets
      // only when that line is accepted.
      if (disk.TryAdd(text)) lostLocal = 0; else lostLocal++;
      if (network != null) { if (network.TryAdd(text)) lostRemote = 0; else lostRemote++; }
    } catch { }
  }
  private static void WriteLoop() {
    try {
      Directory.CreateDirectory(Folder);
      var path = Path.Combine(Folder, "DiagMost-Laptop.log");
      var queue = disk;
      // The outer loop reopens the file after each rotation and ends once the queue is completed
      // and empty.
      while (!queue.IsCompleted) {
        // Only one backup exists: the old ".1" file is deleted before the current log takes its
        // name.
        if (File.Exists(path) && new FileInfo(path).Length >= Limit) {
          File.Delete(path + ".1"); File.Move(path, path + ".1");
        }
        using (var f = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete, 8192)) {
          // Counting starts at the existing length, so appending to a 5 MiB file rotates after
          // about 3 more MiB.
          long count = f.Length;
          while (count < Limit && !queue.IsCompleted) {
            string item;
            // The 180 ms timeout lets the loop recheck IsCompleted while no lines arrive.
            if (queue.TryTake(out item, 180)) {
              // ASCII encoding turns any non-ASCII character into '?', so byte count equals
              // character count.
              var b = Encoding.ASCII.GetBytes(item); f.Write(b, 0, b.Length); count += b.Length;
            }
            // Flushing only when the queue is empty keeps bursts in the 8 KiB buffer.
            if (queue.Count == 0) f.Flush();
          }
        }
      }
    } catch {
      Notify(Lang.T("Локальная запись недоступна", "Local logging unavailable"));
    }
  }
  internal static void PauseUploads() { diagnosticPriority = true; }
  internal static void ResultSent() { diagnosticPriority = false; if (network != null) canUpload.Set(); }
  /// <summary>
  /// Returns true when an upload may start and false once the queue is closed. No wait applies
  /// before the first upload (spacing is null). If the previous upload began 40 ms ago, it sleeps
  /// 120 ms and rechecks; while a job holds priority, it waits up to 120 ms per round for
  /// canUpload.
  /// </summary>
  private static bool WaitForSlot(BlockingCollection<string> queue, Stopwatch spacing) {
    while (!queue.IsAddingCompleted) {
      var wait = spacing == null ? 0 : TraceSpacingMs - (int)spacing.ElapsedMilliseconds;
      if (wait > 0) { Thread.Sleep(wait); continue; }
      if (!diagnosticPriority) return true;
      canUpload.WaitOne(120);
    }
    return false;
  }
  private static void SendLoop(BlockingCollection<string> queue, string root, string token) {
    int failures = 0; bool connected = false;
    try {
      Stopwatch spacing = null;
      string pending = null;
      while (!queue.IsAddingCompleted) {
        // pending carries a line that did not fit into the previous batch, so it opens this one.
        var first = pending; pending = null;
        if (first == null && !queue.TryTake(out first, 200)) continue;
        var batch = new StringBuilder(first, TraceBatchBytes); var waited = Stopwatch.StartNew();
        // A batch collects lines for at most 650 ms after its first line, or until the next line
        // would exceed 6 KiB. A first line longer than the limit is still sent alone, because the
        // StringBuilder grows past its initial capacity.
        string next; while (waited.ElapsedMilliseconds < 650 && queue.TryTake(out next, Math.Max(1, 650 - (int)waited.ElapsedMilliseconds))) {
          if (batch.Length + next.Length > TraceBatchBytes) { pending = next; break; }
          batch.Append(next);
        }
        try {
          var payload = Encoding.ASCII.GetBytes(batch.ToString());
          var post = (HttpWebRequest)WebRequest.Create(root + "/v2/trace");
          // Loopback targets bypass any configured proxy.
          if (post.RequestUri.IsLoopback) post.Proxy = null;
          // With redirects disabled, a 3xx response fails the status check below.
          post.AllowAutoRedirect = false; post.Method = "POST"; post.ConnectionGroupName = "DiagMostTrace";
          post.Timeout = post.ReadWriteTimeout = 4500; post.ContentType = "text/plain";
          post.ContentLength = payload.Length;
          post.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
          // The request is built before the wait, so spacing and job priority delay only the
          // network write.
          if (!WaitForSlot(queue, spacing)) break;
          spacing = Stopwatch.StartNew();
          using (var body = post.GetRequestStream()) body.Write(payload, 0, payload.Length);
          using (var response = (HttpWebResponse)post.GetResponse())
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException();
          // The first success after failures reports gaps; the very first success announces the
          // pairing.
          if (failures > 0) Notify(Lang.T("Передача возобновлена, есть пропуски", "Log sharing resumed with some gaps"));
          else if (!connected) Notify(Lang.T("Оператор получает журнал. VIN и прошивка не передаются в журнале.", "The operator is receiving the log. It excludes the VIN and firmware."));
          connected = true; failures = 0;
        } catch (Exception ex) {
          // Closing the error response releases its connection for the next attempt.
          var web = ex as WebException; if (web != null && web.Response != null) web.Response.Close();
          // Only the first failure in a run is announced; the failed batch is not resent, and the
          // loop pauses 1 s before the next batch.
          if (++failures == 1) Notify(Lang.T("Журнал не доставлен оператору", "Could not send the log to the operator"));
          if (!queue.IsAddingCompleted) Thread.Sleep(1000);
        }
      }
    } catch {
      Notify(Lang.T("Передача журнала остановлена", "Log sharing stopped"));
    }
  }
  // One QPC tick: period = 1 / Stopwatch.Frequency. Convert measured ticks to microseconds.
  private static long Us(long ticks) { return (long)(ticks * (1000000.0 / Stopwatch.Frequency)); }
  private static uint U(byte[] b, int p) { return BitConverter.ToUInt32(b, p); }
  private static string Frame(byte[] b, int p) {
    // PassThruMsg, little-endian: 4 protocol, 4 reception flags, 4 transmission flags,
    // 4 device timestamp, 4 data size, 4 extended flags, then CAN ID and payload.
    uint proto = U(b, p), rx = U(b, p + 4), tx = U(b, p + 8), size = U(b, p + 16);
    var text = " proto=" + proto + " rx=0x" + rx.ToString("X") + " tx=0x" + tx.ToString("X") + " device_us=" + U(b, p + 12) + " size=" + size;
    // Payload decoding needs a size of 4 to 4128, protocol 5 or 6, and header plus data inside the
    // array; otherwise only the header fields are returned.
    if (size < 4 || size > 4128 || (proto != 6 && proto != 5) || p + 24 + size > b.Length) return text;
    int payload = p + 24;
    text += " can=" + BitConverter.ToString(b, payload, 4).Replace("-", "");
    // Flag checks run before the service byte, so flagged frames never report a sid.
    if ((rx & 9) != 0) return text + " flag=TX_INDICATION";
    if ((rx & 2) != 0) return text + " flag=START_OF_MESSAGE";
    if (proto != 6 || size < 5 || (rx & 128) != 0 || (tx & 128) != 0) return text;
    text += " sid=" + b[payload + 4].ToString("X2");
    // For data 00 00 07 E8 7F 22 31, size is 7 and the line gets sid=7F request_sid=22 nrc=31.
    if (b[payload + 4] == 0x7F && size == 7) text += " request_sid=" + b[payload + 5].ToString("X2") + " nrc=" + b[payload + 6].ToString("X2");
    return text;
  }
  /// <summary>
  /// job is incremented before logging, so the received line already carries the new job number.
  /// </summary>
  public static void BeginJob(int wireSize) { PauseUploads(); job++; Line("event=received wire_bytes=" + wireSize); }
  public static void Event(string name) { Line("event=" + name); }
  public static void Sent(int bytes, int extra) { Line("event=exchange_start wire_bytes=" + bytes + " appended=" + extra); }
  /// <summary>
  /// started is a Stopwatch timestamp from the caller. The request holds the function code at 0,
  /// the handle at 4 and the argument at 8; the reply holds the return code at 0 and a result value
  /// at 4.
  /// </summary>
  public static void Call(byte[] request, byte[] reply, string origin, long started) {
    if (!active) return;
    try {
      var elapsed = Us(Stopwatch.GetTimestamp() - started);
      uint op = U(request, 0), arg = U(request, 8), result = U(reply, 4);
      int rc = BitConverter.ToInt32(reply, 0);
      var item = "op=" + Names[op < Names.Length ? op : 0] + " origin=" + origin + " handle=" + U(request, 4) +
        " rc=" + rc + " elapsed_us=" + elapsed;
      if (op == 5 || op == 6) {
        item += " requested=" + arg + " count=" + result + " timeout_ms=" + U(request, 12);
        // WriteMsgs logs the requested count; ReadMsgs logs the smaller of the returned count and
        // the 4152-byte records that fit in U(reply, 8), capped at 16. For result=40 and 41520
        // bytes, 10 lines follow.
        int retained = (int)Math.Min(16u, op == 6 ? arg : Math.Min(result, U(reply, 8) / 4152u));
        // No envelopes means the header above already describes the result, including its rejection code.
        if (retained == 0) Line(item);
        // This explicitly records truncation beyond the first 16 messages.
        if (retained == 16 && (op == 6 ? arg : result) > 16) Line(item + " detail_limit=16");
        // Messages sit at a 4152-byte stride, which is the 24-byte header plus 4128 data bytes.
        // Each message gets its own line sharing the header text, and the early return skips the
        // generic Line below.
        for (int i = 0; i < retained; i++) Line(item + " idx=" + i + (op == 6 ? Frame(request, 24 + i * 4152) : Frame(reply, 16 + (int)U(reply, 12) + i * 4152)));
        return;
      } else if (op == 12) {
        item += " ioctl=" + arg;
        // Codes at or above 0x10000 also log the input and output buffer sizes.
        if (arg >= 0x10000) item += " vendor_id=0x" + arg.ToString("X8") + " in_bytes=" + U(request, 12) + " out_capacity=" + U(request, 16) + " out_bytes=" + U(reply, 8);
        if (arg == 3 && rc == 0) item += " mv=" + result;
        if (arg == 8) item += " action=CLEAR_RX_BUFFER";
        if (arg == 7) item += " action=CLEAR_TX_BUFFER";
      } else if (op == 13) {
        item += " pin=" + arg + " voltage=" + U(request, 12);
      } else if (op == 3) {
        item += " proto=" + arg + " baud=" + U(request, 16);
      }
      // For Open, Connect and StartMsgFilter, the result value is the identifier the call
      // returned.
      if (op == 1 || op == 3 || op == 9) item += " result_id=" + result;
      Line(item);
    } catch { Line("event=invalid_metadata"); }
  }
}
