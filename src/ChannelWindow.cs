/*
 * Keeps the last 12 round-trip times for one route, "direct" or "vps", and turns them into a
 * ChannelReport with a quality level and text. Add restarts the window on a route change, a
 * backwards clock or a gap of 3 s or more. Read reports progress until 12 samples exist, then
 * statistics cached until the next Add or Reset. One lock guards all state, so the methods can be
 * called from different threads.
 */
using System;
using System.Diagnostics;

/// <summary>
/// Level is -1 with no route, 0 while testing, 1 good, 2 delayed, 3 poor and 4 stale.
/// </summary>
internal sealed class ChannelReport {
    internal readonly string Route, Label, Text;
    internal readonly int Level, Count, Current, Median, High, Peak;
    internal ChannelReport(string route, int level, int count, string label, string text,
                           int current = 0, int median = 0, int high = 0, int peak = 0) {
        Route = route; Level = level; Count = count; Label = label; Text = text;
        Current = current; Median = median; High = high; Peak = peak;
    }
}

internal sealed class ChannelWindow {
    internal const int Size = 12;
    /// <summary>
    /// Three seconds in Stopwatch ticks.
    /// </summary>
    private static readonly long StaleTicks = Stopwatch.Frequency * 3;
    private readonly int[] ring = new int[Size];
    private readonly object gate = new object();
    private string path = "offline";
    private int count, next;
    private long latest;
    private ChannelReport report;

    internal void Reset(string route, long now) {
        lock (gate) Begin(route, now);
    }

    private void Begin(string route, long now) {
        path = route; count = next = 0; latest = now; report = null;
    }

    internal void Add(string route, int ms, long now) {
        // Non-positive samples and unknown routes are ignored.
        if (ms <= 0 || (route != "direct" && route != "vps")) return;
        lock (gate) {
            // now < latest means the clock moved backwards, so the window restarts.
            if (path != route || now < latest || now - latest >= StaleTicks) Begin(route, now);
            ring[next] = ms;
            next = (next + 1) % Size;
            count = Math.Min(count + 1, Size);
            latest = now;
            report = null;
        }
    }

    internal ChannelReport Read(string route, long now) {
        lock (gate) {
            if (route != "direct" && route != "vps")
                return new ChannelReport(route, -1, 0, Lang.T("Нет оценки", "No rating"), Lang.T("Ждём подключения", "Waiting for connection"));
            if (path != route) return Progress(route, 0, 0);
            // Checked before the cache, so a cached report never outlives 3 s without samples.
            if (now >= latest && now - latest >= StaleTicks)
                return new ChannelReport(route, 4, 0, Lang.T("Нет свежих замеров", "No recent samples"),
                                         Lang.T("Нет отклика канала более 3 с", "No response for over 3 s"));
            if (report != null) return report;
            // The newest sample sits in the slot just before next.
            int current = count == 0 ? 0 : ring[(next + Size - 1) % Size];
            if (count < Size) return report = Progress(route, count, current);
            int[] sorted = (int[])ring.Clone();
            // Median averages the 6th and 7th sorted values without overflow, rounding down: 40
            // and 45 give 42. High is the 11th value, peak the largest.
            Array.Sort(sorted); int median = sorted[5] + (sorted[6] - sorted[5]) / 2, high = sorted[10], peak = sorted[11];
            int spread = high - median;
            // For example, median 90 alone gives level 2, and high 250 alone gives level 3.
            int level = median >= 180 || high >= 250 || spread >= 150 || peak >= 400 ? 3 :
                        median > 80 || high > 120 || spread > 60 || peak > 180 ? 2 : 1;
            string status = level == 1 ? Lang.T("Связь хорошая", "Good connection") :
                            level == 2 ? Lang.T("Есть задержки", "Some delays") :
                            median < 180 ? Lang.T("Связь нестабильна", "Unstable connection") :
                            Lang.T("Высокая задержка", "High latency");
            string text = string.Format(Lang.T("{0}   ·   медиана {1} мс   ·   пик {2} мс", "{0}   ·   median {1} ms   ·   peak {2} ms"), status, median, peak);
            return report = new ChannelReport(route, level, count, status, text, current, median, high, peak);
        }
    }

    private static ChannelReport Progress(string route, int n, int value) {
        return new ChannelReport(route, 0, n, Lang.T("Проверка ", "Testing ") + n + "/" + Size,
            string.Format(Lang.T("Проверяем связь   ·   {0} из {1} замеров", "Testing connection   ·   {0} of {1} samples"), n, Size),
            value);
    }
}
