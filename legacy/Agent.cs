/*
 * Runs a local J2534 adapter as a relay for a remote operator. It picks the adapter driver from
 * environment settings and pairs with the operator over HTTP. It then loops: it fetches serialized
 * J2534 requests, executes them on the driver and returns the replies. Requests arrive over a
 * persistent stream link or by HTTP polling, in plain, buffered or compact form as chosen by the
 * pairing response headers. The shared stopping flag is set when a console line is read, and the
 * loop, the battery callback and the pairing retries check it to wind down. CheckAdapter is a
 * separate probe that opens the device, reads its version strings and closes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

static class Agent {
  /// <summary>
  /// Written by the console-reader thread and read by other threads without locking, so it is
  /// volatile to make the change visible.
  /// </summary>
  private static volatile bool stopping;

  /// <summary>
  /// Matches both the key from J2534_ADAPTER_KEY and the registry view of this process's bitness,
  /// so a 64-bit process only picks a 64-bit driver entry and vice versa; no match throws.
  /// </summary>
  private static Adapter Selected() {
    string key = Environment.GetEnvironmentVariable("J2534_ADAPTER_KEY");
    RegistryView view = Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32;
    Adapter adapter = Adapter.Find().Find(item => item.Key == key && item.View == view);
    if (adapter == null) throw new InvalidOperationException("Драйвер выбранного адаптера отсутствует.");
    return adapter;
  }

  /// <summary>
  /// Builds a 24-byte request with the opcode in byte 0 and the device handle in bytes 4..7. The
  /// first four bytes of the reply are the J2534 status, and any nonzero status becomes an
  /// IOException that starts with the stage text.
  /// </summary>
  private static byte[] CheckCall(Driver driver, byte op, uint device, string stage) {
    byte[] request = new byte[24];
    request[0] = op;
    Buffer.BlockCopy(BitConverter.GetBytes(device), 0, request, 4, 4);
    byte[] response = driver.Execute(request, "app");
    int rc = BitConverter.ToInt32(response, 0);
    if (rc != 0) throw new IOException(stage + ". Код J2534 " + rc + ". Проверьте драйвер и убедитесь, что адаптер свободен.");
    return response;
  }

  /// <summary>
  /// Takes at most 80 bytes from offset, stopping at the first zero byte; with no zero inside the
  /// window all 80 are used. Control characters become spaces before trimming. The 80-byte window
  /// must fit in the array, which the 256-byte check in Inspect ensures for offsets 16, 96 and 176.
  /// </summary>
  private static string Field(byte[] value, int offset) {
    int end = Array.IndexOf(value, (byte)0, offset, 80);
    string text = System.Text.Encoding.Default.GetString(value, offset,
      end < 0 ? 80 : end - offset);
    return Regex.Replace(text, "[\\x00-\\x1F\\x7F]", " ").Trim();
  }

  /// <summary>
  /// Opcode 1 opens the device, and its handle is read from bytes 4..7 of the reply. Opcode 11
  /// reads the version. Opcode 2 closes the device in finally, so the adapter is released even if
  /// the version call throws.
  /// </summary>
  internal static string Inspect(Driver driver) {
    uint device = BitConverter.ToUInt32(CheckCall(driver, 1, 0, "Не удалось открыть адаптер"), 4);
    byte[] version;
    try { version = CheckCall(driver, 11, device, "Не удалось получить версию"); }
    finally { CheckCall(driver, 2, device, "Не удалось закрыть адаптер"); }
    // The version reply holds three 80-byte text fields at 16, 96 and 176, so anything other than
    // 256 bytes is rejected.
    if (version.Length != 256) throw new IOException("Ответ драйвера имеет неверную длину.");
    return "Адаптер отвечает. API " + Field(version, 176) + " • Версии от драйвера: " +
           Field(version, 16) + " / " + Field(version, 96);
  }

  /// <summary>
  /// Returns 0 after printing the version line, or 1 after printing the exception message; the
  /// driver is disposed on both paths.
  /// </summary>
  public static int CheckAdapter() {
    try {
      Adapter adapter = Selected();
      using (Driver driver = new Driver(adapter.Library)) Console.WriteLine(Inspect(driver));
      return 0;
    } catch (System.Exception exception) {
      Console.WriteLine(exception.Message);
      return 1;
    }
  }

  /// <summary>
  /// Tracing is stopped in finally, so it ends on every exit path, including exceptions escaping
  /// RunSession.
  /// </summary>
  public static int Run() {
    LaptopTrace.Start();
    try {
      return RunSession();
    } finally {
      LaptopTrace.Stop();
    }
  }

  private static int RunSession() {
    // Any console line, or end of input, sets stopping; as a background thread it does not keep
    // the process alive.
    Thread commandLine = new Thread(() => { Console.ReadLine(); stopping = true; });
    commandLine.IsBackground = true;
    commandLine.Start();
    try {
      Adapter adapter = Selected();
      OperatorCode code = OperatorCode.Parse(
        Environment.GetEnvironmentVariable("J2534_PAIR_CODE"));
      using (Driver driver = new Driver(adapter.Library)) {
        // Vendor settings and the programming-voltage permission are applied before pairing, so
        // every relayed request runs with them.
        driver.ConfigureVendor(adapter.Key, Path.GetFileName(adapter.Library),
          Environment.GetEnvironmentVariable("DRARIDOR_NALTEC") == "1");
        driver.AllowProgrammingVoltage =
          Environment.GetEnvironmentVariable("DRARIDOR_SESSION_VOLTAGE") == "1";
        bool buffered, fast;
        string token = Pair(code, out buffered, out fast);
        // A stop requested while pairing was in progress ends the session with 0 before any
        // request is relayed.
        if (stopping) return 0;
        if (Environment.GetEnvironmentVariable("DRARIDOR_SHARE_TRACE") == "1") {
          if (Http.SupportsTrace) LaptopTrace.Share(code.Origin, token);
          else Console.WriteLine("TRACE:У оператора нет поддержки журнала");
        }
        RunPaired(driver, adapter.Label, code.Origin, token, buffered, fast,
                  Http.SupportsStream);
      }
      return 0;
    } catch (WebException exception) {
      LaptopTrace.Event("network_error");
      HttpWebResponse response = exception.Response as HttpWebResponse;
      using (response) Console.WriteLine(response == null
        ? "Связь с оператором прервалась. Начните новый сеанс."
        : "Сеанс завершён или код недействителен. HTTP " + (int)response.StatusCode + ".");
    } catch (System.Exception exception) {
      Console.WriteLine(exception.Message);
    }
    return 1;
  }

  /// <summary>
  /// Each job is a 16-byte id followed by a request. Ids are kept in a set, so a repeated id, or
  /// reaching one million jobs, aborts the session. Each reply carries the same id, plus a 4-byte
  /// battery sample in compact mode. It goes back over the link, or is posted to an exchange route
  /// whose answer doubles as the next job.
  /// </summary>
  internal static void RunPaired(Driver driver, string label, string origin,
                                 string token, bool buffered, bool fast,
                                 bool advertised) {
    // The persistent channel is tried only in compact mode when pairing advertised it and
    // DRARIDOR_NO_STREAM is not 1.
    bool binary = fast && advertised != false &&
                  Environment.GetEnvironmentVariable("DRARIDOR_NO_STREAM") != "1";
    try {
    using (StreamLink link = binary ? StreamLink.TryOpen(origin, token) : null)
    using (UiMetrics metrics = UiMetrics.Start()) {
    string transport = link != null ? "Постоянный канал WebSocket"
      : fast ? "Компактный обмен HTTPS"
      : buffered ? "Буферизация ISO 15765" : "Обычный режим";
    Console.WriteLine("Подключено. " + label + " • " + transport);
    LaptopTrace.Event(link != null ? "stream_ready" : binary ? "stream_fallback" : "http_ready");
    HashSet<Guid> seen = new HashSet<Guid>();
    Func<uint> quietLevel = null;
    // Remember a split write so that the next request can be checked as its receive continuation.
    byte[] followId = null;
    uint followDevice = 0;
    bool followBuffered = false;
    // Holds the next job's bytes; empty means none is queued, so HTTP mode must poll.
    byte[] cached = new byte[0];
    // Carries an idle battery reading into the next /v2/poll and is reset after that poll;
    // uint.MaxValue means no reading.
    uint lastPower = uint.MaxValue;
    // Returns uint.MaxValue when stopping, when battery support was not advertised, when the
    // driver is busy, or when the read fails or exceeds 16 bits. Otherwise it records the reading
    // in metrics and returns it.
    quietLevel = () => {
      uint reading;
      if (stopping || !Http.SupportsBattery || !driver.BatteryIdle ||
          !driver.TryBattery(out reading) || reading > 65535) return uint.MaxValue;
      if (metrics != null) metrics.IdleBattery(reading);
      return reading;
    };
    while (!stopping) {
      if (link != null) {
        // Next may return null when nothing arrived; the loop then rechecks stopping.
        cached = link.Next(quietLevel);
        if (cached == null) continue;
      } else if (cached.Length == 0) {
        bool pollBuffered, pollFast;
        cached = Http.Request(origin, fast ? "/v2/poll" : "/v1/poll", token, null,
                               -1L, out pollBuffered, out pollFast, lastPower);
        lastPower = uint.MaxValue;
      }
      // An empty job is an idle poll; in compact mode an idle battery sample is taken to ride on
      // the next poll.
      if (cached.Length == 0) {
        if (fast) lastPower = quietLevel();
        continue;
      }
      // Forty bytes is the minimum: a 16-byte id plus a 24-byte request header.
      if (cached.Length < 40) throw new InvalidDataException("Повреждён запрос J2534.");
      if (stopping) break;
      byte[] id = new byte[16];
      Buffer.BlockCopy(cached, 0, id, 0, 16);
      if (seen.Count >= 1000000 || !seen.Add(new Guid(id)))
        throw new InvalidDataException("Повторный запрос или исчерпан лимит сеанса. Операция остановлена.");
      byte[] request = new byte[cached.Length - 16];
      Buffer.BlockCopy(cached, 16, request, 0, request.Length);
      // Input without the compact magic comes back unchanged, so plain requests pass through.
      if (fast) request = CompactWire.UnpackRequest(request);
      // On a split link, a 40-byte opcode-5 request must continue the previous split write. It
      // needs the same device, 1 at offset 8, at most 8000 at offset 12, 0 at offset 16, the fixed
      // constant at offset 20, and bytes 24..39 equal to the remembered job id.
      if (link != null && link.Split && request.Length == 40 &&
          BitConverter.ToUInt32(request, 0) == 5) {
        if (followId == null || BitConverter.ToUInt32(request, 4) != followDevice ||
            BitConverter.ToUInt32(request, 8) != 1 ||
            BitConverter.ToUInt32(request, 12) > 8000 ||
            BitConverter.ToUInt32(request, 16) != 0 ||
            BitConverter.ToUInt32(request, 20) != 909138002u)
          throw new InvalidDataException("Invalid conditional read.");
        for (int i = 0; i < 16; ++i)
          if (request[24 + i] != followId[i])
            throw new InvalidDataException("Wrong receive continuation ID.");
        followId = null;
        // If the split write's full reply reported a nonzero count, the continuation is consumed
        // without executing it. Otherwise it is trimmed to a 24-byte read with its last field
        // zeroed and run normally.
        if (followBuffered) continue;
        Array.Resize(ref request, 24);
        Array.Clear(request, 20, 4);
      }
      // Cleared for every job, so a continuation is accepted only immediately after its split
      // write.
      followId = null;
      LaptopTrace.BeginJob(cached.Length);
      System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
      {
      uint sample = uint.MaxValue;
      bool split = false;
      Action<byte[]> firstResult = null;
      // Applies only to a one-message write: 24-byte header plus one 4152-byte slot, with at least
      // 100 at offset 20. The callback sends the first result early: packed, prefixed with the id
      // and four 0xff bytes, as a partial result. It sets split so the full reply goes through
      // Follow instead.
      if (link != null && link.Split &&
          request.Length == 4176 &&
          BitConverter.ToUInt32(request, 0) == 6 &&
          BitConverter.ToUInt32(request, 20) >= 100)
        firstResult = delegate(byte[] first) {
          long driverUs = timer.Elapsed.Ticks / 10;
          byte[] payload = CompactWire.PackReply(first);
          byte[] parent = new byte[20 + payload.Length];
          Buffer.BlockCopy(id, 0, parent, 0, 16);
          for (int i = 16; i < 20; ++i) parent[i] = 0xff;
          Buffer.BlockCopy(payload, 0, parent, 20, payload.Length);
          link.Result(parent, driverUs, true);
          if (metrics != null)
            metrics.Observe(request, first, uint.MaxValue);
          split = true;
          LaptopTrace.Event("write_result_sent");
        };
      // ExecuteFast also reports a battery sample through sample; the other paths leave it at
      // uint.MaxValue.
      byte[] response = fast ? driver.ExecuteFast(request, out sample, firstResult)
        : buffered ? driver.ExecuteBuffered(request) : driver.Execute(request, "app");
      timer.Stop();
      if (metrics != null) metrics.Observe(request, response, sample, split);
      // After an early partial result, the full response goes out through Follow. The id and
      // device are kept so the next request can be checked as its continuation.
      if (split) {
        link.Follow(id, response);
        followId = id;
        followDevice = BitConverter.ToUInt32(request, 4);
        followBuffered = BitConverter.ToUInt32(response, 4) != 0;
        LaptopTrace.Event("rx_follow_sent");
        if (metrics == null)
          Console.WriteLine("Отправлено кадров: 1. Дополнительно принято: {0}.",
                            BitConverter.ToUInt32(response, 4));
        continue;
      }
      if (metrics == null && BitConverter.ToUInt32(request, 0) == 6)
        Console.WriteLine("Отправлено кадров: {0}. Код драйвера: {1}. В буфере: {2}.",
                          BitConverter.ToUInt32(response, 4),
                          BitConverter.ToInt32(response, 0),
                          (response.Length - 16 - BitConverter.ToInt32(response, 8) -
                           BitConverter.ToInt32(response, 12)) / 4152);
      // Subtracts the 16-byte header and the byte counts at offsets 8 and 12, then divides by
      // 4152. Example: a 12472-byte reply with 4152 at offset 8 and 0 at offset 12 gives
      // (12472-16-4152)/4152 = 2.
      int messages = (response.Length - 16 - BitConverter.ToInt32(response, 8) -
                      BitConverter.ToInt32(response, 12)) / 4152;
      if (fast) response = CompactWire.PackReply(response);
      // Reply layout: 16-byte id, then a 4-byte sample in compact mode, then the possibly packed
      // driver response.
      int fastPrefix = fast ? 20 : 16;
      byte[] result = new byte[fastPrefix + response.Length];
      Buffer.BlockCopy(id, 0, result, 0, 16);
      if (fast) Buffer.BlockCopy(BitConverter.GetBytes(sample), 0, result, 16, 4);
      Buffer.BlockCopy(response, 0, result, fastPrefix, response.Length);
      LaptopTrace.Sent(result.Length, messages);
      if (link != null) {
        long driverUs = timer.Elapsed.Ticks / 10;
        link.Result(result, driverUs);
        LaptopTrace.Event("stream_sent");
      } else {
        // The posted result is answered with the next job, so no separate poll is needed while
        // work keeps coming.
        cached = Http.Request(origin, fast ? "/v2/exchange" : buffered ? "/v1/exchange" : "/v1/result", token,
                              result, timer.Elapsed.Ticks / 10);
        if (fast && cached.Length == 0) lastPower = quietLevel();
        LaptopTrace.Event("exchange_return");
      }
      }
    }
    }
    } catch (System.Exception exception) {
      // Network and data errors, and every error when no stream was attempted, propagate
      // unchanged. Other failures in stream mode become an IOException saying requests were not
      // retried.
      if (!binary || exception is WebException || exception is InvalidDataException) throw;
      LaptopTrace.Event("network_error");
      throw new IOException("Канал прерван. Начните новый сеанс. Запросы не повторялись.", exception);
    }
  }

  /// <summary>
  /// Sends 16 random bytes to /v2/pair under the operator key and checks the returned proof with
  /// Trust.Accept. It also requires compact mode and a 64-character lowercase hex route token.
  /// Connection failures and 5xx answers are retried after 1.25 s, for at most five attempts,
  /// unless stopping is set. Other errors propagate at once.
  /// </summary>
  private static string Pair(OperatorCode code, out bool buffered, out bool fast) {
    byte[] tab = new byte[16];
    using (RandomNumberGenerator random = RandomNumberGenerator.Create())
      random.GetBytes(tab);
    for (int attempt = 0;; ++attempt) try {
      string proof = Encoding.ASCII.GetString(
        Http.Request(code.Origin, "/v2/pair", code.Key, tab, -1L, out buffered,
                     out fast, uint.MaxValue));
      string route = Trust.Accept(proof, code.Origin, code.Key, Trust.Now());
      if (!fast) throw new InvalidDataException(
        "Для подключения необходим оператор DrariDor 0.4.");
      if (!Regex.IsMatch(route, "\\A[a-f0-9]{64}\\z"))
        throw new InvalidDataException("Сервер отклонил код сеанса.");
      return route;
    } catch (WebException exception) {
      HttpWebResponse response = exception.Response as HttpWebResponse;
      bool retryable;
      retryable = !stopping && attempt < 4 &&
        (response == null || (int)response.StatusCode >= 500);
      if (!retryable) throw;
      // Releases the failed response before waiting and retrying.
      if (response != null) response.Dispose();
      Thread.Sleep(1250);
    }
  }
}
