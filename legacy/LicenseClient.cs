/*
 * Verifies signed session grants against an embedded RSA public key, calls a licensing service
 * over HTTPS, turns 12-character session codes into an operator origin and key, and records device
 * call traffic to a rotating local log and, optionally, a remote collector. Trust.Accept takes a
 * session answer: Grant checks a token signed by the embedded key, Fresh bounds its time window,
 * and a second signature by the granted key ties it to the host and pair. ShortCode.Resolve
 * normalizes a code, posts its digest through LicenseApi.Post and opens the returned box with keys
 * derived from the code. LaptopTrace keeps static queues and threads shared across calls: Start
 * must run before Share, and Stop completes the queues so both loops drain and exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Trust {
  internal static byte[] Bytes(string text) { return Encoding.ASCII.GetBytes(text); }
  /// <summary>
  /// Returns the SHA-256 of the ASCII bytes as 64 lowercase hex characters, because the hyphens
  /// BitConverter inserts are removed.
  /// </summary>
  internal static string Digest(string text) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Bytes(text))).Replace("-", "").ToLowerInvariant(); }
  /// <summary>
  /// The fixed label prefix keeps this hash distinct from other digests of the same text. Only the
  /// first 32 hex characters (128 bits) are kept, which is the length Grant's signed text expects
  /// for the hash field.
  /// </summary>
  internal static string PairHash(string pair) { return Digest("DiagMost/pair/v2/" + pair).Substring(0, 32); }
  /// <summary>
  /// The \A and \z anchors reject a trailing newline that $ would accept. Uppercase hex fails, and
  /// so does null or any other length.
  /// </summary>
  internal static bool Hex(string x, int length) { return x != null && x.Length == length && Regex.IsMatch(x, @"\A[0-9a-f]+\z"); }
  /// <summary>
  /// The length checks run before decoding: 368 Base64 characters decode to the 276-byte key blob,
  /// and 344 characters decode to a 256-byte (2048-bit) signature.
  /// </summary>
  internal static bool Check(string pub, string text, string sig) {
    if (pub == null || sig == null || pub.Length != 368 || sig.Length != 344) return false;
    try {
      var blob = Convert.FromBase64String(pub); var signature = Convert.FromBase64String(sig);
      // Re-encoding the signature and comparing the result with the input rejects any text that is
      // not the canonical Base64 of those bytes, for example text with embedded whitespace. The
      // blob's first byte must be 6.
      if (blob.Length != 276 || blob[0] != 6 || signature.Length != 256 || Convert.ToBase64String(signature) != sig) return false;
      // An ephemeral container with persistence turned off keeps the imported key out of the
      // machine's key store.
      var provider = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey });
      using (provider) { provider.PersistKeyInCsp = false; provider.ImportCspBlob(blob);
        // Returns true only for a public-only 2048-bit key that verifies the ASCII text with
        // SHA-256. Malformed input returns false instead of throwing.
        return provider.PublicOnly && provider.KeySize == 2048 && provider.VerifyData(Bytes(text), "SHA256", signature); }
    } catch (CryptographicException) { return false; } catch (FormatException) { return false; }
  }
  /// <summary>
  /// Each field's format is checked before any signature work. id and nonce must be 32 lowercase
  /// hex characters, expiry must be 0 or 10–11 digits with no leading zero, and until must be
  /// exactly 10 digits. The signed text joins the fields with "/" in a fixed order, so reordering
  /// them breaks every issued signature.
  /// </summary>
  internal static bool Grant(string action, string id, string pub, string nonce, string origin, string hash, string expiry, string until, string sig) {
    long limit, deadline;
    const string Doc = "BgIAAAAkAABSU0ExAAgAAAEAAQDx0w163LD1ZEOXIyBxbowwofJyp4k6NisV9Vvob5V8M7hIrrJVLmHsS4lhL8+PLB/ZfcBOQxjToF1iG5FrWBdWa/Cl9tlztoNbeke6ZUP+PANgwTKicN8DLzDw7qoUkradStnhA/QYhhcQ2THwFAY+q4bX934Sl9ygd6obVqlQaEyDh+FMh0y+SQIV6iSXLSGHDoD0QKhrbt4oSC/5QnxxtjE7TopABv/yoMknPK10bOGFpEfu39Wfh27ioXorac7EdXCKqzvSBorL2C3JRqiWJRzrA9HofXteuaYi5iRmjKK0ZB69gGZzq+Z0ouedHdeoC+V8urT7gyeLMz1x712m";
    if (Hex(id, 32) && Hex(nonce, 32) && expiry != null && until != null && Regex.IsMatch(expiry, @"\A(0|[1-9][0-9]{9,10})\z") && Regex.IsMatch(until, @"\A[1-9][0-9]{9}\z") && long.TryParse(expiry, NumberStyles.None, CultureInfo.InvariantCulture, out limit) && limit <= 253402300799L && long.TryParse(until, NumberStyles.None, CultureInfo.InvariantCulture, out deadline))
      return Check(Doc, "DiagMost/grant/v2/" + action + "/" + id + "/" + pub + "/" + nonce + "/" + origin + "/" + hash + "/" + expiry + "/" + until, sig); return false; }
  /// <summary>
  /// long.Parse throws on malformed text, so this method relies on Grant having already validated
  /// both values.
  /// </summary>
  internal static bool Fresh(string expiry, string until, long now) {
    long deadline = long.Parse(until, CultureInfo.InvariantCulture), limit = long.Parse(expiry, CultureInfo.InvariantCulture);
    // The deadline must fall within the next 720 seconds, and an expiry of 0 means the grant never
    // expires. For example, with now=1000, until=1500 passes, but until=1800 fails because it is
    // above 1720.
    return deadline > now && deadline <= now + 12 * 60 && (limit == 0 || limit > now); }
  /// <summary>
  /// The host must be a single-label https subdomain of the fixed tunnel domain, and pair must be
  /// 32 lowercase hex characters.
  /// </summary>
  internal static string Accept(string answer, string host, string pair, long now) {
    const string Unavailable = "Не удалось проверить разрешение на сеанс. Проверьте код, часы и версию DiagMost на обоих ПК.";
    if (answer != null && answer.Length < 1600 && Hex(pair, 32) && host != null &&
      Regex.IsMatch(host, @"\Ahttps://[a-z0-9-]{1,63}\.trycloudflare\.com\z")) {
      // The answer has eight parts: p[0] is the 64-hex value to return, p[1]–p[6] are the grant
      // fields and their root signature, and p[7] is the granted key's signature over host, pair
      // and the grant signature.
      var p = answer.Split('.');
      // && short-circuits, so Fresh runs only after Grant has validated the numeric formats. The
      // second Check uses the key from p[2], which the first signature has already vouched for.
      if (p.Length == 8 && Hex(p[0], 64) && Grant("session", p[1], p[2], p[3], host, PairHash(pair), p[4], p[5], p[6]) && Fresh(p[4], p[5], now) &&
        Check(p[2], "DiagMost/session/v2/" + host + "/" + pair + "/" + p[6], p[7])) return p[0];
    }
    // Every rejection, whatever its cause, produces the same localized message, so the caller
    // cannot tell which check failed.
    throw new InvalidDataException(Unavailable);
  }
  /// <summary>
  /// Whole seconds since the Unix epoch, taken from UTC ticks (100 ns units) offset by the epoch's
  /// tick count.
  /// </summary>
  internal static long Now() { return (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000000; }
}
/// <summary>
/// Holds the verification key blob, the service base address and the flag that lets Post accept
/// plain HTTP to 127.0.0.1.
/// </summary>
internal static class PublicRoot {
  internal const string Blob = "BgIAAAAkAABSU0ExAAgAAAEAAQDx0w163LD1ZEOXIyBxbowwofJyp4k6NisV9Vvob5V8M7hIrrJVLmHsS4lhL8+PLB/ZfcBOQxjToF1iG5FrWBdWa/Cl9tlztoNbeke6ZUP+PANgwTKicN8DLzDw7qoUkradStnhA/QYhhcQ2THwFAY+q4bX934Sl9ygd6obVqlQaEyDh+FMh0y+SQIV6iSXLSGHDoD0QKhrbt4oSC/5QnxxtjE7TopABv/yoMknPK10bOGFpEfu39Wfh27ioXorac7EdXCKqzvSBorL2C3JRqiWJRzrA9HofXteuaYi5iRmjKK0ZB69gGZzq+Z0ouedHdeoC+V8urT7gyeLMz1x712m";
  internal const string Endpoint = "https://diagmost.licensing.example";
  internal static readonly bool TestMode;
}
/// <summary>
/// Keeps the service's reason code separate from the localized display text, so callers can branch
/// on Reason.
/// </summary>
internal sealed class LicenseFailure : InvalidOperationException {
  internal readonly string Reason;
  internal LicenseFailure(string reason, string text) : base(text) { Reason = reason; }
}
internal static class LicenseApi {
  /// <summary>
  /// Fails when the key is missing or its value is null, so callers never see a partial response as
  /// success.
  /// </summary>
  internal static string Get(Dictionary<string, string> data, string k) { string value; if (!data.TryGetValue(k, out value) || value == null) throw new InvalidDataException("Неполный ответ службы лицензий."); return value; }
  /// <summary>
  /// Sends body as JSON to the base address plus "/v1/" plus action, and returns the decoded string
  /// map.
  /// </summary>
  internal static Dictionary<string, string> Post(string action, object body) {
    const string Path = "/v1/";
    var address = new Uri(PublicRoot.Endpoint + Path + action);
    if (address.Scheme != "https" && !(PublicRoot.TestMode && address.Scheme == Uri.UriSchemeHttp && address.Host == "127.0.0.1"))
      throw new InvalidOperationException("Требуется защищённое подключение к службе лицензий.");
    // The serializer limits cap both the outgoing request and the parsed response at 4096
    // characters and four nesting levels.
    var json = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 4 };
    var content = Encoding.UTF8.GetBytes(json.Serialize(body));
    var request = (HttpWebRequest)WebRequest.Create(address);
    // Redirects are not followed, and 100-continue is turned off so the body goes out without an
    // extra round trip.
    request.Method = "POST"; request.AllowAutoRedirect = false; request.ContentType = "application/json"; request.ContentLength = content.Length;
    request.Timeout = 10000; request.ReadWriteTimeout = 10000; request.ServicePoint.Expect100Continue = false;
    if (address.IsLoopback) request.Proxy = null;
    const string Unavailable = "Служба DiagMost недоступна или ответ не распознан. Проверьте подключение и повторите попытку.";
    try {
      using (var upload = request.GetRequestStream()) upload.Write(content, 0, content.Length);
      HttpWebResponse caught; HttpWebResponse response;
      try { response = (HttpWebResponse)request.GetResponse(); }
      catch (WebException exception) { caught = exception.Response as HttpWebResponse; if (caught == null) throw; response = caught; }
      using (response)
      using (var stream = response.GetResponseStream()) {
        // The buffer is one byte larger than the limit, so a body over 4096 bytes fills it to 4097
        // and is rejected instead of being silently cut off.
        var raw = new byte[4097]; int count = 0, part;
        while (count < raw.Length && (part = stream.Read(raw, count, raw.Length - count)) > 0) count += part;
        if (count == 0 || count > 4096) throw new InvalidDataException();
        var data = json.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(raw, 0, count));
        if (data == null) throw new InvalidDataException();
        // A response counts as success only with status 200 and no "error" key.
        if (response.StatusCode == HttpStatusCode.OK && !data.ContainsKey("error")) return data;
        string reason;
        data.TryGetValue("error", out reason);
        switch (reason) {
          case "revoked": throw new LicenseFailure(reason, "Лицензия отозвана. Обратитесь в Fabrikam Works.");
          case "expired": throw new LicenseFailure(reason, "Срок лицензии истёк. Нужен новый код активации.");
          case "bound": throw new LicenseFailure(reason, "Лицензия привязана к другому ПК или профилю Windows. Запросите перенос.");
          // The "invalid" text depends on the action: resolve, activate and other calls each get
          // their own message.
          case "invalid": throw new LicenseFailure(reason, action == "resolve" ? "Код сеанса неверен или устарел. Запросите новый код."
                                                            : action == "activate" ? "Код активации недействителен." : "Лицензия не подтверждена. Проверьте её статус у издателя.");
          case "busy": throw new LicenseFailure(reason, "Слишком много запросов. Повторите попытку позже.");
        }
        // An unknown or missing reason falls through to here.
        throw new InvalidDataException(); }
    } catch (LicenseFailure) { throw; } catch (Exception exception) { throw new InvalidOperationException(Unavailable, exception); } } }
internal static class ShortCode {
  /// <summary>
  /// 32 symbols without I, O, 0 and 1. Because 256 is a multiple of 32, taking b &amp; 31 selects
  /// each symbol with equal chance, and 12 symbols give 60 bits.
  /// </summary>
  const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
  /// <summary>
  /// The use label ("enc" or "mac") yields independent 256-bit keys from the same code.
  /// </summary>
  static byte[] Key(string code, string use) { using (var h = SHA256.Create()) return h.ComputeHash(Trust.Bytes("DiagMost/code/v1/" + use + "/" + code)); }
  /// <summary>
  /// Case, spaces and hyphens are ignored, so "abcd efgh-jklm" normalizes to "ABCDEFGHJKLM".
  /// </summary>
  internal static string Normalize(string input) { var x = Regex.Replace((input ?? "").ToUpperInvariant(), @"[\s-]", ""); if (x.Length != 12 || !Regex.IsMatch(x, "\\A[" + Alphabet + "]{12}\\z")) throw new InvalidOperationException("Введите 12 символов кода сеанса. Буквы I, O и цифры 0, 1 не используются."); return x; }
  /// <summary>
  /// The request carries only this labelled digest, never the code itself or the keys derived from
  /// it.
  /// </summary>
  internal static string Lookup(string code) { return Trust.Digest("DiagMost/code/v1/lookup/" + Normalize(code)); }
  /// <summary>
  /// The box layout is IV (16 bytes), then AES ciphertext, then an HMAC-SHA256 tag (32 bytes)
  /// computed over the IV and ciphertext. box is returned through the out parameter.
  /// </summary>
  internal static string Create(string name, string pair, out string box) {
    var noise = new byte[12]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(noise); var code = "";
    foreach (var b in noise) code += Alphabet[b & 31]; var payload = Trust.Bytes(name + "." + pair);
    using (var aes = Aes.Create()) { aes.Key = Key(code, "enc"); aes.GenerateIV();
      using (var encryptor = aes.CreateEncryptor()) { var encrypted = encryptor.TransformFinalBlock(payload, 0, payload.Length);
        var result = new byte[16 + encrypted.Length + 32]; Buffer.BlockCopy(aes.IV, 0, result, 0, 16); Buffer.BlockCopy(encrypted, 0, result, 16, encrypted.Length);
        // The tag covers everything except its own final 32 bytes, and Open checks the same range.
        using (var mac = new HMACSHA256(Key(code, "mac"))) Buffer.BlockCopy(mac.ComputeHash(result, 0, result.Length - 32), 0, result, result.Length - 32, 32);
        box = Convert.ToBase64String(result); } }
    // Inserting at 8 before inserting at 4 keeps the first index valid: "ABCDEFGHJKLM" becomes
    // "ABCDEFGH-JKLM" and then "ABCD-EFGH-JKLM".
    return code.Insert(8, "-").Insert(4, "-"); }
  /// <summary>
  /// Normalizes the code, asks the service for the box stored under the code's lookup digest, and
  /// decrypts that box locally.
  /// </summary>
  internal static OperatorCode Resolve(string input) {
    var code = Normalize(input);
    var response = LicenseApi.Post("resolve", new { lookup = Lookup(code) });
    return Open(code, LicenseApi.Get(response, "box")); }
  internal static OperatorCode Open(string input, string box) {
    var code = Normalize(input);
    // The bounds are 64 bytes (IV, one block, tag) to 176 bytes (IV, eight blocks, tag). The
    // ciphertext is whole blocks, so the total must be a multiple of 16.
    try { var data = Convert.FromBase64String(box); if (data.Length < 64 || data.Length > 176 || data.Length % 16 != 0) throw new InvalidDataException();
      // All 32 tag bytes are compared by OR-ing their XOR differences, so the comparison time does
      // not depend on where a mismatch occurs.
      int bad = 0; using (var mac = new HMACSHA256(Key(code, "mac"))) { var expected = mac.ComputeHash(data, 0, data.Length - 32); for (int i = 0; i < 32; i++) bad |= expected[i] ^ data[data.Length - 32 + i]; }
      if (bad != 0) throw new InvalidDataException();
      using (var aes = Aes.Create()) { var iv = new byte[16]; Buffer.BlockCopy(data, 0, iv, 0, 16);
        // Only the bytes between the IV and the tag are decrypted.
        using (var decryptor = aes.CreateDecryptor(Key(code, "enc"), iv)) { var text = Encoding.ASCII.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 48));
          // The plaintext must be a lowercase subdomain label, a dot, and 32 lowercase hex
          // characters, matching the name and pair that Create encrypts.
          var m = Regex.Match(text, @"\A([a-z0-9-]{1,63})\.([a-f0-9]{32})\z");
          if (!m.Success) throw new InvalidDataException();
          return new OperatorCode { Origin = "https://" + m.Groups[1].Value + ".trycloudflare.com", Key = m.Groups[2].Value }; } } }
    catch (Exception exception) { throw new InvalidDataException("Не удалось проверить код сеанса. Запросите новый код.", exception); } } }
internal static class LaptopTrace {
  static readonly CultureInfo C = CultureInfo.InvariantCulture;
  /// <summary>
  /// The log rotates at 8 MiB (8 × 1024 × 1024 bytes).
  /// </summary>
  const int Limit = 8388608;
  static readonly string[] Names = { "Unknown", "Open", "Close", "Connect", "Disconnect", "ReadMsgs", "WriteMsgs", "StartPeriodicMsg", "StopPeriodicMsg", "StartMsgFilter", "StopMsgFilter", "ReadVersion", "Ioctl", "SetProgrammingVoltage" };
  static BlockingCollection<string> disk, network;
  static Thread writer, sender;
  /// <summary>
  /// Counters shared by all callers. lostLocal and lostRemote count lines dropped because a queue
  /// was full, job numbers received jobs, and seq numbers lines.
  /// </summary>
  static int lostLocal, lostRemote; static long job, seq; static volatile bool active;
  public static string Folder { get { return Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ??
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiagMost", "Logs"); } }
  /// <summary>
  /// Writes to the console with a TRACE: prefix, and any console failure is ignored.
  /// </summary>
  static void Notify(string text) { try { Console.WriteLine("TRACE:" + text); } catch { } }
  public static void Start() {
    // Resets the counters, then starts one bounded disk queue with its background writer. A second
    // call is ignored while tracing is active.
    if (active) return; try { job = seq = 0; lostLocal = lostRemote = 0;
      disk = new BlockingCollection<string>(4096); writer = new Thread(WriteLoop) { IsBackground = true };
      writer.Start(); active = true;
      Line("event=start version=0.8.6 bits=" + (8 * IntPtr.Size)); }
    catch { Notify("Не удалось включить журнал"); } }
  /// <summary>
  /// Adds the remote queue and sender thread only once and only while tracing is active. The queue
  /// is published after its thread starts, so Line never feeds a queue with no consumer.
  /// </summary>
  public static void Share(string root, string token) {
    if (!active || network != null) return; try {
      var queue = new BlockingCollection<string>(4096);
      sender = new Thread(() => { SendLoop(queue, root, token); }) { IsBackground = true };
      sender.Start(); network = queue;
      Line("event=paired version=0.8.6 bits=" + (8 * IntPtr.Size)); }
    catch { Notify("Передача журнала недоступна"); } }
  /// <summary>
  /// The stop line is written while active is still true, because Line ignores calls after that.
  /// The joins wait at most 1.2 s and 1.6 s.
  /// </summary>
  public static void Stop() { if (!active) return; Line("event=stop"); active = false;
    try { disk.CompleteAdding(); if (network != null) network.CompleteAdding(); writer.Join(1200); if (sender != null) sender.Join(1600); } catch { }
    network = null; sender = null; }
  /// <summary>
  /// Each line carries the UTC time, job, a rising seq and a monotonic microsecond tick. The drop
  /// counts are appended until a line is queued successfully.
  /// </summary>
  static void Line(string data) {
    if (!active) return;
    try { var line = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", C) + " job=" + job.ToString(C) +
        " seq=" + (++seq).ToString(C) + " tick_us=" + Us(Stopwatch.GetTimestamp()).ToString(C) + " " + data +
        (lostLocal == 0 ? "" : " dropped_local=" + lostLocal) + (lostRemote == 0 ? "" : " dropped_remote=" + lostRemote) + "\n";
      // TryAdd never blocks the caller. When a queue is full the line is dropped and counted, and
      // the count resets once a line is queued again.
      if (disk.TryAdd(line)) lostLocal = 0; else lostLocal++;
      if (network != null) { if (network.TryAdd(line)) lostRemote = 0; else lostRemote++; } }
    catch { } }
  /// <summary>
  /// The disk queue is captured locally so the loop keeps draining it until it is completed and
  /// empty.
  /// </summary>
  static void WriteLoop() { try { Directory.CreateDirectory(Folder); var path = Path.Combine(Folder, "DiagMost-Laptop.log"); var queue = disk;
      // At the limit the file becomes .1, replacing any previous .1, so at most two files of about
      // 8 MiB each remain.
      while (!queue.IsCompleted) { if (File.Exists(path) && new FileInfo(path).Length >= Limit) { File.Delete(path + ".1"); File.Move(path, path + ".1"); }
        using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete, 8192)) { long current = stream.Length;
          // The 180 ms take timeout lets the loop recheck completion and the size limit. The
          // stream flushes whenever the queue is momentarily empty.
          while (current < Limit && !queue.IsCompleted) { string item; if (queue.TryTake(out item, 180)) { var raw = Encoding.ASCII.GetBytes(item); stream.Write(raw, 0, raw.Length); current += raw.Length; } if (queue.Count == 0) stream.Flush(); } } } }
    catch { Notify("Локальная запись недоступна"); } }
  /// <summary>
  /// Batches lines up to about 29,000 characters or 1,350 ms after the first line arrives, then
  /// posts each batch with the bearer token.
  /// </summary>
  static void SendLoop(BlockingCollection<string> queue, string root, string token) { const int Cap = 29000, Wait = 1350;
    int failures = 0; bool ready = false;
    try { while (!queue.IsCompleted) { string first; if (!queue.TryTake(out first, 200)) continue; var batch = new StringBuilder(first);
        var timer = Stopwatch.StartNew(); while (batch.Length < Cap && timer.ElapsedMilliseconds < Wait && queue.TryTake(out first, Math.Max(1, Wait - (int)timer.ElapsedMilliseconds))) batch.Append(first);
        try { var data = Encoding.ASCII.GetBytes(batch.ToString()); var request = (HttpWebRequest)WebRequest.Create(root + "/v2/trace");
          // A separate connection group keeps trace uploads apart from other requests' pooled
          // connections.
          request.AllowAutoRedirect = false; request.Method = "POST"; request.ConnectionGroupName = "DiagMostTrace";
          request.Timeout = request.ReadWriteTimeout = 4500; request.ContentType = "text/plain"; request.ContentLength = data.Length;
          request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
          using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
          using (var response = (HttpWebResponse)request.GetResponse()) if (response.StatusCode != HttpStatusCode.OK) throw new IOException();
          // The user sees one message on the first successful send, and another when sending
          // resumes after failures.
          if (failures != 0) Notify("Передача возобновлена, есть пропуски"); else if (!ready) Notify("Оператор получает журнал. VIN и прошивка не передаются в журнале.");
          ready = true; failures = 0; }
        catch (Exception exception) { var notBlocked = exception as WebException; if (notBlocked != null && notBlocked.Response != null) notBlocked.Response.Close(); if (++failures == 1) Notify("Журнал не доставлен оператору"); if (!queue.IsAddingCompleted) Thread.Sleep(1000); } } }
    catch { Notify("Передача журнала остановлена"); } }
  /// <summary>
  /// Converts Stopwatch ticks to microseconds. With a frequency of 10,000,000, 25 ticks give 2.5,
  /// which truncates to 2.
  /// </summary>
  static long Us(long ticks) { return (long)(ticks * (1000000.0 / Stopwatch.Frequency)); }
  static uint U(byte[] b, int p) { return BitConverter.ToUInt32(b, p); }
  /// <summary>
  /// Reads five uint32 header fields starting at p, with the data bytes from p+24. Anything outside
  /// the size, proto or buffer bounds is logged by header only.
  /// </summary>
  static string Frame(byte[] b, int p) { uint proto = U(b, p), rx = U(b, p + 4), tx = U(b, p + 8), since = U(b, p + 12), size = U(b, p + 16);
    string line = " proto=" + proto + " rx=0x" + rx.ToString("X") + " tx=0x" + tx.ToString("X") + " device_us=" + since + " size=" + size;
    if (size < 4 || size > 4096 + 32 || (proto != 6 && proto != 5) || p + 24 + (long)size > b.Length) return line;
    int i = p + 24; line += " can=" + BitConverter.ToString(b, i, 4).Replace("-", "");
    // rx bit 0x1 or 0x8, or bit 0x2, labels the frame and stops before the payload is inspected.
    if ((rx & 0x1 | rx & 0x8) != 0) return line + " flag=TX_INDICATION"; if ((rx & 0x2) != 0) return line + " flag=START_OF_MESSAGE";
    if (proto != 6 || size < 5 || (rx & 0x80) != 0 || (tx & 0x80) != 0) return line;
    // The byte after the 4-byte can field is logged. If it is 0x7F and size is 7, the next two
    // bytes are logged as well.
    line += " sid=" + b[i + 4].ToString("X2"); if (b[i + 4] == 0x7F && size == 7) line += " request_sid=" + b[i + 5].ToString("X2") + " nrc=" + b[i + 6].ToString("X2"); return line; }
  public static void BeginJob(int wireSize) { job++; Line("event=received wire_bytes=" + wireSize); }
  public static void Event(string name) { Line("event=" + name); }
  public static void Sent(int bytes, int extra) { Line("event=exchange_start wire_bytes=" + bytes + " appended=" + extra); }
  /// <summary>
  /// q is the request buffer and r the response buffer; started is a Stopwatch timestamp. Short
  /// buffers throw, and the exception is logged as invalid_metadata.
  /// </summary>
  public static void Call(byte[] q, byte[] r, string origin, long started) { if (!active) return; try { var elapsed = Us(Stopwatch.GetTimestamp() - started);
      uint op = U(q, 0), operand = U(q, 4), ioctl = U(q, 8), count = U(r, 4); int rc = BitConverter.ToInt32(r, 0);
      string line = "op=" + (op < (uint)Names.Length ? Names[op] : "Unknown") + " origin=" + origin + " handle=" + operand + " rc=" + rc + " elapsed_us=" + elapsed;
      // For ops 5 and 6, frames are logged in 4,152-byte strides, at most 16. For reads the count
      // is also bounded by r[8]/4152: count 20 with r[8]=41520 gives 10.
      if (op == 5 || op == 6) { line += " requested=" + ioctl + " count=" + count + " timeout_ms=" + U(q, 12); int limit = (int)Math.Min(16, op == 6 ? ioctl : Math.Min(count, U(r, 8) / 4152));
        if (limit == 0) Line(line); if (limit == 16 && (op == 6 ? ioctl : count) > 16) Line(line + " detail_limit=16");
        // Written frames start at q offset 24. Read frames start at r offset 16 plus the value at
        // r[12].
        for (int j = 0; j < limit; j++) Line(line + " idx=" + j + (op == 6 ? Frame(q, 24 + j * 4152) : Frame(r, 16 + (int)U(r, 12) + j * 4152))); return; }
      if (op == 12) { line += " ioctl=" + ioctl; if (ioctl >= 0x10000) line += " vendor_id=0x" + ioctl.ToString("X8") + " in_bytes=" + U(q, 12) + " out_capacity=" + U(q, 16) + " out_bytes=" + U(r, 8);
        if (ioctl == 3 && rc == 0) line += " mv=" + count; if (ioctl == 8) line += " action=CLEAR_RX_BUFFER"; if (ioctl == 7) line += " action=CLEAR_TX_BUFFER"; }
      if (op == 13) line += " pin=" + ioctl + " voltage=" + U(q, 12); if (op == 3) line += " proto=" + ioctl + " baud=" + U(q, 16);
      // Ops 1, 3 and 9 report the response's count field as result_id.
      if (op == 1 || op == 3 || op == 9) line += " result_id=" + count; Line(line); }
    catch { Line("event=invalid_metadata"); } }
}
