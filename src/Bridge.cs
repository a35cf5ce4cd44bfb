/*
 * Sends authenticated HTTP requests to an operator endpoint, and optionally prints connection
 * statistics to the console. The Http.Request overloads all lead to one method. It adds headers
 * that depend on the route, posts an optional payload, checks the reply strictly on some routes,
 * and records the capability flags from a /v2/pair reply. UiMetrics decodes each request and
 * response pair passed to Observe into running counters, and keeps only the newest snapshot. A 250
 * ms timer prints that snapshot as a STATS line and, at most once a second, a QUALITY line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Z32Codex;

static class Http {
    /// <summary>
    /// Set only from a /v2/pair response and shared by every caller, so the most recent pairing
    /// decides them.
    /// </summary>
    internal static bool SupportsStream;
    internal static bool SupportsResume;
    internal static bool SupportsFollow;
    internal static bool SupportsBattery;
    internal static bool SupportsTrace;
    /// <summary>
    /// Passing -1 keeps the driver-time header off, because the unsigned cast below turns it into a
    /// huge value.
    /// </summary>
    static        public byte[] Request(string root, string route, string token, byte[] payload) {
        return Request(root, route, token, payload, -1);
    }

    static public byte[] Request(string root, string route, string token,
					byte[] payload, long driverUs) {
		bool ignored; return Request(root, route, token, payload, driverUs, out ignored);
	}

        static public byte[] Request(string root, string route, string token,
					byte[] payload, long driverUs, out bool buffered) {
		bool ignored;
		return Request(root, route, token, payload, driverUs, out buffered,
			out ignored);
	}

     /// <summary>
     /// The fast flag can be true only when buffered is true. The lifecycle routes /v2/resume and
     /// /v2/close need HTTPS unless the host is loopback, use their own connection group without
     /// keep-alive, and must return an empty body.
     /// </summary>
     static        public byte[] Request(string root, string route, string token,
     		byte[] payload, long driverUs, out bool buffered, out bool fast,
     		uint idleMv = uint.MaxValue, int epoch = 0, CancellationToken cancel = default(CancellationToken),
     		int timeoutMs = 11000, bool activeOutputs = false) {
		fast = buffered = false;
		Uri uri = new Uri(root + route);
		HttpWebRequest web = (HttpWebRequest)WebRequest.Create(uri);
		if (uri.IsLoopback) web.Proxy = null;
		if (route == "/local/can/call") web.Headers["X-DiagMost-Call"] = Guid.NewGuid().ToString("N");
		// Redirects are not followed, so on the strictly checked routes any non-200 status is
		// rejected.
		web.AllowAutoRedirect = false;
		web.KeepAlive = !uri.IsLoopback; web.ServicePoint.Expect100Continue = false;
		web.ServicePoint.UseNagleAlgorithm = false;
		web.Timeout = web.ReadWriteTimeout = timeoutMs;
		bool resume = route == "/v2/resume";
		bool lifecycle = resume || route == "/v2/close";
		if (lifecycle) {
			if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
				throw new InvalidDataException(Lang.T(
					"Для управления сеансом требуется HTTPS.",
					"HTTPS is required for session management."));
			web.ConnectionGroupName = "DiagMostSession";
			web.KeepAlive = false;
		}
		if (route == "/v2/pair") web.Headers["X-DiagMost-Resume"] = "1";
		if (route == "/v2/close" && activeOutputs) web.Headers["X-DiagMost-Stop"] = "outputs";
		// An epoch of zero or less sends no header. A resume with epoch 0 still expects the reply
		// to echo "0".
		if (epoch > 0) web.Headers["X-DiagMost-Epoch"] = epoch.ToString(CultureInfo.InvariantCulture);
		web.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(
			System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
		if (route == "/v2/pair") web.Headers["X-DiagMost-J2534"] = "1";
		if (route == "/v2/pair") web.Headers["X-DiagMost-IdleBattery"] = "1";
		// The default idleMv of uint.MaxValue is above 65535, so the header is left out.
		if (route == "/v2/poll" && idleMv <= 65535)
			web.Headers["X-DiagMost-Idle-Mv"] = idleMv.ToString(CultureInfo.InvariantCulture);
		web.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
		// The ulong cast folds negative values into the rejected range, so only 0 to 120000000
		// microseconds are sent.
		if ((route == "/v1/result" || route == "/v1/exchange" || route == "/v2/exchange") &&
			payload != null && (ulong)driverUs <= 120000000) {
			web.Headers["X-J2534-Driver-Us"] =
				driverUs.ToString(CultureInfo.InvariantCulture);
		}

		// A linked source exists only for lifecycle routes or timeouts below the 11000 default. It
		// aborts the request once timeoutMs has passed in total, including time spent reading the
		// body.
		CancellationTokenSource lifecycleTimeout = lifecycle || timeoutMs < 11000 ?
			CancellationTokenSource.CreateLinkedTokenSource(cancel) : null;
		try {
			if (lifecycleTimeout != null) lifecycleTimeout.CancelAfter(timeoutMs);
			// On cancellation the registration calls Abort. Disposing it at the end of the block
			// stops a late abort after the method returns.
			using (CancellationTokenRegistration abort = (lifecycleTimeout == null ? cancel : lifecycleTimeout.Token).Register(
				web.Abort)) {
		if (payload != null) {
			web.Method = "POST"; web.ContentType = "application/octet-stream";
			web.ContentLength = payload.Length;
			using (Stream req = web.GetRequestStream())
				req.Write(payload, 0, payload.Length);
			// Recorded after the whole payload is written and before the response is awaited.
			if (route == "/v1/result" || route == "/v1/exchange" || route == "/v2/exchange")
				LaptopTrace.ResultSent();
		}
		using (HttpWebResponse res = (HttpWebResponse)web.GetResponse())
		using (Stream raw = res.GetResponseStream())
		using (MemoryStream ms = new MemoryStream()) {
			// These routes must answer 200 with an octet-stream content type. Anything else, such
			// as an error page, is rejected.
			if (lifecycle || route == "/v2/poll" || route == "/v2/exchange") {
				if (res.StatusCode != HttpStatusCode.OK ||
					!string.Equals(res.ContentType, "application/octet-stream", StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException(Lang.T(
						"Получен неверный ответ от оператора.",
						"Invalid response from the operator."));
				// A lifecycle reply may declare no body. A resume must echo exactly the epoch that
				// was sent.
				if ((lifecycle && res.ContentLength > 0) ||
					(resume && res.Headers["X-DiagMost-Epoch"] != epoch.ToString(CultureInfo.InvariantCulture)))
					throw new InvalidDataException(Lang.T(
						"Оператор не подтвердил восстановление сеанса.",
						"The operator did not confirm session recovery."));
			}
			if (route == "/v2/pair") SupportsResume = res.Headers["X-DiagMost-Resume"] == "1";
			buffered = res.Headers["X-J2534-Buffer"] == "1";
			fast = buffered && res.Headers["X-J2534-Compact"] == "1";
			if (route == "/v2/pair")
				SupportsBattery = res.Headers["X-DiagMost-IdleBattery"] == "1";
			if (route == "/v2/pair")
				SupportsStream = res.Headers["X-DiagMost-Stream"] == "1";
			if (route == "/v2/pair")
				SupportsFollow = res.Headers["X-DiagMost-Follow"] == "1";
			if (route == "/v2/pair")
				SupportsTrace = res.Headers["X-DiagMost-Trace"] == "1";
			byte[] tmp = new byte[8192]; int n;
			while ((n = raw.Read(tmp, 0, tmp.Length)) > 0) {
				// Any body byte on a lifecycle route throws, which also catches bodies sent
				// without a Content-Length. Other routes stop at 4251792 bytes in total.
				if (lifecycle || ms.Length + n > 4251792)
					throw new InvalidDataException("Oversize relay response.");
				ms.Write(tmp, 0, n);
			}
			// A ContentLength of -1 means the length is unknown, and then no length check is made.
			if (res.ContentLength >= 0 && ms.Length != res.ContentLength)
				throw new EndOfStreamException(Lang.T(
					"Ответ оператора получен не полностью.",
					"Incomplete response from the operator."));
			return ms.ToArray();
		}
			}
		} finally {
			if (lifecycleTimeout != null) lifecycleTimeout.Dispose();
		}
	}
}

/// <summary>
/// Holds an origin, a key and a direct flag. Parse hands the input to ShortCode.Resolve.
/// </summary>
sealed class OperatorCode {
	public string Origin, Key; public bool Direct;

	public static OperatorCode Parse(string input) {
		return ShortCode.Resolve(input);
	}
}

sealed class UiMetrics : IDisposable {
	/// <summary>
	/// Indexed by request op code. Out-of-range codes fall back to entry 0.
	/// </summary>
	private static readonly string[] Ops = { "Unknown", "Open", "Close", "Connect", "Disconnect", "ReadMsgs",
		"WriteMsgs", "StartPeriodicMsg", "StopPeriodicMsg", "StartMsgFilter", "StopMsgFilter",
		"ReadVersion", "Ioctl", "SetProgrammingVoltage" };
	private readonly System.Threading.Timer timer;
	private readonly DirectLink channel;
	private volatile bool showQuality;
	/// <summary>
	/// Runs at most once per second, timed by nextQuality. showQuality becomes true only in
	/// Connected, which returns first when channel is null, so channel is never null here. The
	/// check is repeated after reading Quality so that a ResetConnection during the read prints
	/// nothing.
	/// </summary>
	void FlushQuality() {
		if (!showQuality || stopped) return;
		long now = Stopwatch.GetTimestamp();
		if (now < nextQuality) return;
		nextQuality = now + Stopwatch.Frequency;
		ChannelReport q = channel.Quality;
		string route = q.Route == "direct" && channel.Overlay ? "overlay" : q.Route;
		if (!showQuality || stopped) return;
		Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
			"QUALITY:{0}|{1}|{2}|{3}", now, q.Level, route,
			q.Text + (q.Route != "direct" ? "" : (channel.NoStandby ? Lang.T(" · без резерва", " · no backup") :
			(channel.Legacy ? Lang.T(" · старый режим", " · legacy mode") : (channel.StandbyReady ? Lang.T(" · резерв VPS", " · VPS backup") : ""))))));
	}
	private long nextQuality;
	private Snapshot pending; private int busy; private volatile bool stopped;
	private long tx, rx, errors, measured;
	/// <summary>
	/// -1 means no battery reading, and Flush then reports an age of -1.
	/// </summary>
	private int mv = -1;
	/// <summary>
	/// Adds the handle returned by op 1 and removes the handle that op 2 names in its request.
	/// </summary>
	private readonly HashSet<uint> open = new HashSet<uint>();

	UiMetrics(DirectLink link) {
		channel = link;
		timer = new System.Threading.Timer(Flush, null, 250, 250);
	}

	/// <summary>
	/// Returns null unless DIAGMOST_UI_STATS is "1", so callers must allow for null.
	/// </summary>
	internal static UiMetrics Start(DirectLink link = null) {
		if (Environment.GetEnvironmentVariable("DIAGMOST_UI_STATS") != "1") return null;
		return new UiMetrics(link);
	}

	/// <summary>
	/// Clears the battery reading and drops any snapshot not yet printed. The counters keep
	/// running.
	/// </summary>
	internal void ResetConnection() {
		showQuality = false;
		mv = -1; measured = 0;
		Interlocked.Exchange(ref pending, null);
	}

	internal void Connected(bool resumed) {
		if (channel == null) return;
		if (resumed) channel.ResetQuality();
		showQuality = true;
	}

	/// <summary>
	/// An idle reading is taken only while no handle is open, and a value above 65535 is ignored.
	/// </summary>
	internal void IdleBattery(uint reading) {
		if (reading > 65535 || open.Count != 0) return;
		mv = (int)reading; measured = Stopwatch.GetTimestamp();
		Interlocked.Exchange(ref pending, new Snapshot { Tx = tx,
			Rx = rx, Mv = mv, Measured = measured, Errors = errors,
			Op = "АКБ"
		});
	}

	/// <summary>
	/// The request holds op, handle and arg as 32-bit values at offsets 0, 4 and 8. The response
	/// holds rc, value and an extra length n at 0, 4 and 12, then n bytes, then 4152-byte records.
	/// </summary>
	internal void Observe(byte[] request, byte[] response, uint sample,
			bool follow = false) {
		if (stopped || request.Length < 24 || response.Length < 16) return;
		uint op = BitConverter.ToUInt32(request, 0);
		uint handle = BitConverter.ToUInt32(request, 4);
		uint arg = BitConverter.ToUInt32(request, 8);
		int rc = BitConverter.ToInt32(response, 0);
		uint value = BitConverter.ToUInt32(response, 4);
		uint n = BitConverter.ToUInt32(response, 12);
		// A bad n drops the whole sample, and no counter changes.
		if (n > 79 || 16UL + n > (uint)response.Length) return;
		bool battery = op == 12 && arg == 3;
		// Op 5 with rc 9 or rc 16 is not counted as an error.
		if (rc != 0 && !(op == 5 && (rc == 9 || rc == 16))) errors++;
		// Sent messages count only when the request holds exactly arg records of 4152 bytes.
		// For example, arg 2 needs 24 + 8304 = 8328 bytes.
		if (op == 6 && !follow && rc == 0 && value <= arg && arg <= 1024 &&
			request.Length == 24 + arg * 4152)
			tx += value;
		// Records start after the 16+n header. For example, with n=0 and a response of 8320 bytes,
		// records are read at offsets 16 and 4168.
		if (op == 5 || op == 6) for (int p = 16 + (int)n; p + 4152 <= response.Length; p += 4152) {
			uint protocol = BitConverter.ToUInt32(response, p), flags = BitConverter.ToUInt32(response, p + 4);
			uint length = BitConverter.ToUInt32(response, p + 16), offset = BitConverter.ToUInt32(response, p + 20);
			uint metaLen = (uint)(protocol == 5 || protocol == 6 ? 4 : 0);
			// A record counts only when flag bits 0, 1 and 3 are clear and its length is within
			// 4128. For protocols 5 and 6 the length must also exceed 4 and the offset must not
			// equal 4.
			if ((flags & 11) == 0 && length <= 4128 && length > metaLen &&
				(metaLen == 0 || offset != metaLen))
				rx++;
		}
		if (rc == 0) {
			if (op == 1) open.Add(value);
			if (op == 2) open.Remove(handle);
			// Battery reads are op 12 with arg 3, and a value is kept only from a bare 16-byte
			// response.
			if (battery && response.Length == 16 && value <= 65535) {
				mv = (int)value; measured = Stopwatch.GetTimestamp();
			}
		}
		// Replaces any unprinted snapshot, so the timer prints only the newest state. Paused is 0
		// when no handle is open.
		Interlocked.Exchange(ref pending, new Snapshot { Tx = tx,
			Rx = rx, Mv = mv, Measured = measured, Rc = rc,
			Errors = errors, Paused = open.Count == 0 ? 0 : 1,
			Op = battery ? "ReadVBatt" : (op < (uint)Ops.Length ? Ops[op] : Ops[0])
		});
	}

	private void Flush(object state) {
		// The busy flag stops timer callbacks from overlapping.
		if (stopped || Interlocked.Exchange(ref busy, 1) != 0) return;
		try {
			FlushQuality();
			Snapshot s = Interlocked.Exchange(ref pending, null);
			if (s == null || stopped) return;
			// Whole seconds by integer division, so 1.9 s shows as 1.
			long age = s.Mv < 0 ? -1 : (Stopwatch.GetTimestamp() - s.Measured) /
				Stopwatch.Frequency;
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
				"STATS:{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}", s.Tx, s.Rx,
				s.Mv, age, s.Rc, s.Op, s.Errors, s.Paused));
		} catch (IOException) { stopped = true;
		} catch (ObjectDisposedException) { stopped = true;
		} finally { Interlocked.Exchange(ref busy, 0); }
	}

	/// <summary>
	/// Setting stopped first makes any callback already running leave at its next check.
	/// </summary>
	public void Dispose() { stopped = true; timer.Dispose(); }

	private sealed class Snapshot { public long Tx, Rx, Errors, Measured; public int Mv, Rc, Paused; public string Op; }
}
