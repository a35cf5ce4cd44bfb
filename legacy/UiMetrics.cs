/*
 * Collects session counters from relayed J2534 calls and prints the latest snapshot as a
 * pipe-separated STATS line every 250 ms. Observe and IdleBattery run on the relay thread and
 * publish an immutable Snapshot by atomic exchange. The timer callback takes and clears that
 * snapshot, so each one prints at most once and idle periods print nothing. Start returns null
 * unless enabled, and Dispose stops further printing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

sealed class UiMetrics : IDisposable {
  private readonly Timer timer;
  /// <summary>
  /// Device handles opened and not yet closed; while any is open, idle battery readings are ignored
  /// and snapshots report Paused as 1.
  /// </summary>
  private readonly HashSet<uint> open = new HashSet<uint>();
  private Snapshot pending;
  private int mv = -1;
  private int busy;
  private volatile bool stopped;
  private long tx, rx, errors, measured;

  internal void IdleBattery(uint reading) {
    if (reading > 65535 || open.Count != 0) return;
    mv = (int)reading;
    measured = Stopwatch.GetTimestamp();
    Interlocked.Exchange(ref pending, new Snapshot {
      Tx = tx, Rx = rx, Mv = mv, Measured = measured,
      Errors = errors, Op = "АКБ"
    });
  }
  private UiMetrics() {
    timer = new Timer(Flush, null, 250, 250);
  }

  /// <summary>
  /// Returns null unless DRARIDOR_UI_STATS is 1; callers must null-check.
  /// </summary>
  internal static UiMetrics Start() {
    return Environment.GetEnvironmentVariable("DRARIDOR_UI_STATS") == "1"
      ? new UiMetrics() : null;
  }

  /// <summary>
  /// An error is counted for any nonzero status, except opcode 5 returning 9 or 16. Sent messages
  /// are counted only for a well-formed opcode-6 reply that is not a follow. A received slot counts
  /// when none of flag bits 0, 1 or 3 is set and its data exceeds the 4-byte prefix used by
  /// protocols 5 and 6.
  /// </summary>
  internal void Observe(byte[] request, byte[] response, uint sample,
                        bool follow = false) {
    if (stopped || request.Length < 24 || response.Length < 16) return;
    uint op = BitConverter.ToUInt32(request, 0);
    uint device = BitConverter.ToUInt32(request, 4);
    uint requested = BitConverter.ToUInt32(request, 8);
    int rc = BitConverter.ToInt32(response, 0);
    uint returned = BitConverter.ToUInt32(response, 4);
    uint size = BitConverter.ToUInt32(response, 12);
    if (size > 79 || 16u + size > (uint)response.Length) return;
    // Opcode 12 with 3 at offset 8 is a battery read; a 16-byte successful reply carries the
    // millivolts at offset 4.
    bool battery = op == 12 && requested == 3;
    if (rc != 0 && (op != 5 || (rc != 9 && rc != 16))) ++errors;
    if (op == 6 && !follow && rc == 0 && returned <= requested &&
        requested <= 1024 &&
        request.Length == 24 + requested * 4152)
      tx += returned;
    if (op == 5 || op == 6) {
      for (int offset = 16 + (int)size;
           offset + 4152 <= response.Length; offset += 4152) {
        uint protocol = BitConverter.ToUInt32(response, offset);
        uint flags = BitConverter.ToUInt32(response, offset + 4);
        uint dataSize = BitConverter.ToUInt32(response, offset + 16);
        uint extraData = BitConverter.ToUInt32(response, offset + 20);
        uint prefix = protocol == 5 || protocol == 6 ? 4u : 0u;
        if ((flags & 11) == 0 && dataSize <= 4128 && dataSize > prefix &&
            (prefix == 0 || extraData != prefix))
          ++rx;
      }
    }
    if (rc == 0) {
      if (op == 1) open.Add(returned);
      if (op == 2) open.Remove(device);
      if (battery && response.Length == 16 && returned <= 65535) {
        mv = (int)returned;
        measured = Stopwatch.GetTimestamp();
      }
    }
    Interlocked.Exchange(ref pending, new Snapshot {
      Tx = tx, Rx = rx, Mv = mv, Measured = measured, Rc = rc,
      Errors = errors, Paused = open.Count == 0 ? 0 : 1,
      Op = battery ? "ReadVBatt" : op < Ops.Length ? Ops[op] : Ops[0]
    });
  }

  private void Flush(object state) {
    // The busy flag stops overlapping timer callbacks from printing at the same time.
    if (stopped || Interlocked.Exchange(ref busy, 1) != 0) return;
    try {
      Snapshot snapshot = Interlocked.Exchange(ref pending, null);
      if (snapshot == null || stopped) return;
      // Age is whole seconds since the reading, or -1 when none exists.
      long age = snapshot.Mv < 0 ? -1 : (Stopwatch.GetTimestamp() - snapshot.Measured) /
                                        Stopwatch.Frequency;
      Console.WriteLine(
        string.Format(CultureInfo.InvariantCulture,
          "STATS:{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}", snapshot.Tx, snapshot.Rx,
          snapshot.Mv, age, snapshot.Rc, snapshot.Op, snapshot.Errors,
          snapshot.Paused));
    } catch (IOException) {
      // A failed console write stops all later output.
      stopped = true;
    } catch (ObjectDisposedException) {
      stopped = true;
    } finally {
      Interlocked.Exchange(ref busy, 0);
    }
  }

  public void Dispose() {
    stopped = true;
    timer.Dispose();
  }

  private sealed class Snapshot {
    public long Tx, Rx, Errors, Measured;
    public int Mv, Rc, Paused;
    public string Op;
  }
  private static readonly string[] Ops = { "Unknown", "Open", "Close",
    "Connect", "Disconnect", "ReadMsgs", "WriteMsgs", "StartPeriodicMsg",
    "StopPeriodicMsg", "StartMsgFilter", "StopMsgFilter", "ReadVersion",
    "Ioctl", "SetProgrammingVoltage" };
}
