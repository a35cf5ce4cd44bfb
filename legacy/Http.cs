/*
 * Sends one HTTP request to the operator per call and returns the whole response body. A given
 * payload is sent as an octet-stream POST; otherwise a GET is made. The response headers set the
 * buffered and compact outputs. A /v2/pair response also sets the static capability flags the
 * agent reads afterwards. The shorter overloads discard those outputs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;

static class Http {
  /// <summary>
  /// Set only from /v2/pair responses; they keep their values until the next pairing.
  /// </summary>
  internal static bool SupportsStream;
  internal static bool SupportsFollow;
  internal static bool SupportsBattery;
  internal static bool SupportsTrace;
  public static byte[] Request(string root, string route, string token, byte[] payload) {
    return Request(root, route, token, payload, -1L);
  }

  public static byte[] Request(string root, string route, string token, byte[] payload,
                               long driverUs) {
    bool buffered;
    return Request(root, route, token, payload, driverUs, out buffered);
  }

  public static byte[] Request(string root, string route, string token, byte[] payload,
                               long driverUs, out bool buffered) {
    bool fast;
    return Request(root, route, token, payload, driverUs, out buffered, out fast, uint.MaxValue);
  }

  public static byte[] Request(string root, string route, string token, byte[] payload,
                               long driverUs, out bool buffered, out bool fast,
                               uint idleMv = uint.MaxValue) {
    buffered = false;
    fast = false;
    Uri uri = new Uri(root + route);
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
    // Loopback calls skip the proxy and keep-alive; redirects are never followed.
    if (uri.IsLoopback) request.Proxy = null;
    request.AllowAutoRedirect = false;
    request.KeepAlive = !uri.IsLoopback;
    request.ServicePoint.Expect100Continue = false;
    request.ServicePoint.UseNagleAlgorithm = false;
    // Eleven seconds for the response and for each stream read or write.
    request.Timeout = 11000;
    request.ReadWriteTimeout = 11000;
    request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(
      System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
    if (route == "/v2/pair")
      request.Headers["X-DrariDor-J2534"] = "1";
    if (route == "/v2/pair")
      request.Headers["X-DrariDor-IdleBattery"] = "1";
    // An idle reading is sent only when it fits 16 bits; uint.MaxValue means none.
    if (route == "/v2/poll" && idleMv <= 0xffff)
      request.Headers["X-DrariDor-Idle-Mv"] = idleMv.ToString(
        CultureInfo.InvariantCulture);
    request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
    // Driver time is sent only with posted results, and only from 0 to 120,000,000 microseconds
    // (two minutes).
    if ((route == "/v1/result" || route == "/v1/exchange" || route == "/v2/exchange") &&
        payload != null && driverUs >= 0 &&
        driverUs <= 120000000L)
      request.Headers["X-J2534-Driver-Us"] = driverUs.ToString(CultureInfo.InvariantCulture);
    if (payload != null) {
      request.Method = "POST";
      request.ContentType = "application/octet-stream";
      request.ContentLength = payload.Length;
      using (Stream body = request.GetRequestStream())
        body.Write(payload, 0, payload.Length);
    }
    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
    using (Stream stream = response.GetResponseStream())
    using (MemoryStream output = new MemoryStream()) {
      buffered = response.Headers["X-J2534-Buffer"] == "1";
      // Compact mode counts only when buffering is also announced.
      fast = buffered && response.Headers["X-J2534-Compact"] == "1";
      if (route == "/v2/pair")
        SupportsBattery = response.Headers["X-DrariDor-IdleBattery"] == "1";
      if (route == "/v2/pair")
        SupportsStream = response.Headers["X-DrariDor-Stream"] == "1";
      if (route == "/v2/pair")
        SupportsFollow = response.Headers["X-DrariDor-Follow"] == "1";
      if (route == "/v2/pair")
        SupportsTrace = response.Headers["X-DrariDor-Trace"] == "1";
      byte[] bytes = new byte[8192];
      int count;
      while ((count = stream.Read(bytes, 0, bytes.Length)) > 0) {
        // The cap is CompactWire.Limit (4251776) plus 16, leaving room for a job id in front.
        if (output.Length + count > 4251792L)
          throw new System.IO.IOException("Oversize relay response.");
        output.Write(bytes, 0, count);
      }
      return output.ToArray();
    }
    }
  }

}
