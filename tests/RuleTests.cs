/*
 * Covers the rule classes behind sessions: short codes, the compact wire format, the latency
 * window, the CAN bench simulator, log summaries and the licence gate. Each test builds its inputs
 * by hand, so the byte offsets follow a fixed layout of a 16-byte reply header, 24-byte message
 * headers and 4152-byte slots. Lang.T picks the Russian or English text, so assertions on messages
 * hold in either language. The last test reads the connection log from LaptopTrace.Folder after
 * Operator.Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using Z32Codex;

public class RuleTests {
    /// <summary>
    /// A 32-character lowercase hex key shared by the code and licence tests.
    /// </summary>
    const string Pair = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void SessionCodeOpensOnlyWithItsOwnCode() {
        // Create returns the code and, through box, the data Open needs; Open is given the code in
        // lower case, so matching ignores case.
        string box, code = ShortCode.Create("quiet-river-42", Pair, out box);
        OperatorCode opened = ShortCode.Open(code.ToLowerInvariant(), box);
        Assert.Equal("https://quiet-river-42.trycloudflare.com", opened.Origin);
        Assert.Equal(Pair, opened.Key);
        Assert.False(opened.Direct);
        // Changing only the first character makes Open throw InvalidDataException, so a
        // one-character change is detected.
        string other = code[0] == 'A' ? "B" + code.Substring(1) : "A" + code.Substring(1);
        Assert.Throws<InvalidDataException>(() => ShortCode.Open(other, box));
        // Normalize rejects both a three-group code ending in 0 and a code with only two groups.
        Assert.Throws<InvalidOperationException>(() => ShortCode.Normalize("ABCD-EFGH-IJK0"));
        Assert.Throws<InvalidOperationException>(() => ShortCode.Normalize("ABCD-EFGH"));
    }

    [Fact]
    public void DirectCodeOpensToTheOriginTheOperatorSigns() {
        // A name of the form dm1- plus the key yields a direct code whose origin comes from
        // Activation.SessionOrigin rather than the plain name.
        string name = "dm1-" + Pair, box, code = ShortCode.Create(name, Pair, out box);
        OperatorCode opened = ShortCode.Open(code, box);
        Assert.True(opened.Direct);
        Assert.Equal(Activation.SessionOrigin(name), opened.Origin);
    }

    [Fact]
    public void CompactWireKeepsItsLimits() {
        // One read answer of 5 data bytes packs to the used bytes only and unpacks as a request.
        byte[] reply = new byte[16 + 4152];
        // A one-message reply: count 1 at offset 4, total 0x1038 = 4152 at offset 8, 6 in the
        // slot's first byte and data size 5 at slot offset 16.
        reply[4] = 1; reply[8] = 0x38; reply[9] = 0x10; reply[16] = 6; reply[16 + 16] = 5;
        byte[] packed = CompactWire.PackReply(reply);
        // 50 bytes: a 5-byte prefix, the 16-byte header, the 24-byte slot header and the 5 used
        // data bytes, with the unused slot tail dropped.
        Assert.Equal(5 + 16 + 24 + 5, packed.Length);
        // The request is the 5-byte prefix, a 24-byte request header, one 24-byte message header
        // and 7 data bytes; byte 13 holds the count and byte 45 the data size.
        byte[] request = new byte[5 + 24 + 24 + 7];
        Buffer.BlockCopy(packed, 0, request, 0, 5); request[4] = 1; request[5] = 6; request[13] = 1;
        request[5 + 24 + 16] = 7;
        byte[] expanded = CompactWire.UnpackRequest(request);
        // Unpacking restores the full 4152-byte slot behind the 24-byte header, with the data size
        // still 7.
        Assert.Equal(24 + 4152, expanded.Length);
        Assert.Equal(7, expanded[24 + 16]);
        // A count that disagrees with the header, a data size past the wire and a trailing byte fail.
        request[13] = 2;
        Assert.Throws<InvalidDataException>(() => CompactWire.UnpackRequest(request));
        request[13] = 1; request[5 + 24 + 16] = 8;
        Assert.Throws<InvalidDataException>(() => CompactWire.UnpackRequest(request));
        // Two bytes past the 7 data bytes are refused even though the size field is correct again.
        Array.Resize(ref request, request.Length + 2); request[5 + 24 + 16] = 7;
        Assert.Throws<InvalidDataException>(() => CompactWire.UnpackRequest(request));
        // A reply without message slots stays fixed-width.
        byte[] bare = new byte[16];
        // The same array instance comes back, not a copy.
        Assert.Same(bare, CompactWire.PackReply(bare));
    }

    [Fact]
    public void ChannelWindowGradesTwelveSamples() {
        // All samples share one timestamp, so only their count and values decide the grade.
        var window = new ChannelWindow(); long now = 1000;
        // Eleven samples are not enough for a grade and read as level 0; the twelfth gives level
        // 1.
        for (int i = 0; i < 11; i++) window.Add("direct", 40, now);
        Assert.Equal(0, window.Read("direct", now).Level);
        window.Add("direct", 40, now);
        Assert.Equal(1, window.Read("direct", now).Level);
        // Ten newer samples of 90 and two of 300 give median 90, peak 300 and level 3, so the
        // earlier 40s no longer count.
        for (int i = 0; i < 12; i++) window.Add("direct", i < 2 ? 300 : 90, now);
        ChannelReport delayed = window.Read("direct", now);
        Assert.Equal(new[] { 3, 90, 300 }, new[] { delayed.Level, delayed.Median, delayed.Peak });
        // Channels are kept apart: vps has no samples yet.
        Assert.Equal(0, window.Read("vps", now).Count);
        // Three seconds of Stopwatch ticks without a new sample raise the direct channel to level
        // 4.
        Assert.Equal(4, window.Read("direct", now + Stopwatch.Frequency * 3).Level);
        window.Add("vps", 40, now + 1);
        Assert.Equal(1, window.Read("vps", now + 1).Count);
    }

    [Fact]
    public void BenchSimulatorCompletesAndStopsOnFaults() {
        var events = new List<CanEvent>();
        // With 0 as the second argument the whole script runs: ten exchanges, a closed session and
        // a 132-byte event to the tablet.
        var bench = new CanBench(new CanRoute("7E0", "7E8", false, true), 0, false, events.Add, CancellationToken.None);
        bench.Run();
        Assert.Equal(10, bench.Exchanges);
        Assert.True(bench.Closed);
        Assert.Contains(events, e => e.Kind == CanEvent.ToTablet && e.Size == 132);
        // Values 4 and 5 end in IOException and TimeoutException.
        Assert.Throws<IOException>(() => new CanBench(new CanRoute("7E0", "7E8", false, true), 4, false, delegate { }, CancellationToken.None).Run());
        Assert.Throws<TimeoutException>(() => new CanBench(new CanRoute("7E0", "7E8", false, false), 5, false, delegate { }, CancellationToken.None).Run());
        // Value 6 on the 18DA10F1 route fails with InvalidDataException after two exchanges and
        // three writes, while the same value on the 7E0 route with a false last flag is refused by
        // the constructor.
        var broken = new CanBench(new CanRoute("18DA10F1", "18DAF110", true, true), 6, false, delegate { }, CancellationToken.None);
        Assert.Throws<InvalidDataException>(() => broken.Run());
        Assert.Equal(new[] { 2, 3 }, new[] { broken.Exchanges, broken.Writes });
        Assert.Throws<ArgumentException>(() => new CanBench(new CanRoute("7E0", "7E8", false, false), 6, false, delegate { }, CancellationToken.None));
        // A route whose two IDs are equal is rejected.
        Assert.Throws<ArgumentException>(() => new CanRoute("7E0", "7E0", false, true));
    }

    [Fact]
    public void EventSummaryReadsConfirmedTxAndRejections() {
        // A unique temp file keeps concurrent runs from sharing the log.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
        // Lines pair BEGIN and END by their # number, and the write and the read both use handle
        // 2.
        File.WriteAllLines(path, new[] {
            " pid=7 tid=1 #1 BEGIN PassThruWriteMsgs local=10:00:00.000 app=tool handle=2 | TX proto=6 CAN=000007E0 data=22 F1 90",
            " pid=7 tid=1 #1 END PassThruWriteMsgs local=10:00:00.010 rc=0 STATUS_NOERROR source=driver count=1/1 elapsed_ms=10",
            " pid=7 tid=1 #2 BEGIN PassThruReadMsgs local=10:00:00.020 app=tool handle=2 ",
            " pid=7 tid=1 #2 END PassThruReadMsgs local=10:00:00.030 rc=0 STATUS_NOERROR source=driver NEGATIVE service=0x22 NRC=0x31 requestOutOfRange elapsed_ms=10 driver_ms=4",
        });
        string text = LogReview.Read(path);
        // The confirmed write appears with the END time, the app name, its number, the CAN ID and
        // the data bytes.
        Assert.Contains("10:00:00.010  tool  #1  CAN 000007E0   22 F1 90", text);
        // The negative answer is shown as 7F 22 31 with its name and linked back to #1, the
        // earlier write on the same channel.
        Assert.Contains(Lang.T("Отказ ЭБУ", "ECU rejection") + "   7F 22 31   requestOutOfRange", text);
        Assert.Contains(Lang.T("Предыдущий TX на канале   ", "Previous TX on this channel   ") + "#1", text);
    }

    [Fact]
    public void OperatorStopsAtTheLicence() {
        // Without a licence Start faults its task, which Wait surfaces as an AggregateException.
        var started = new Operator().Start(true);
        var refused = Assert.Throws<AggregateException>(() => started.Wait()).InnerException;
        Assert.Equal(Lang.T("Требуется лицензия оператора.", "An operator license is required."), refused.Message);
        // A malformed key is refused with a message mentioning 32.
        Assert.Contains("32", Assert.Throws<AggregateException>(() => Activation.ActivateAsync("12-34").Wait()).InnerException.Message);
        // A well-formed key is refused too: this machine has no identity to bind a licence to.
        Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => Activation.ActivateAsync(Pair.ToUpperInvariant()).Wait()).InnerException);
        // None of the attempts leaves a licence active.
        Assert.False(Activation.IsActive);
    }

    [Fact]
    public void ConnectionLogLandsWhereTheWindowLooks() {
        // Operator.Dispose logs "close"; MainForm opens Logs\Connection.log in the same DiagMost folder.
        new Operator().Dispose();
        Assert.Contains(" close", File.ReadAllText(Path.Combine(LaptopTrace.Folder, "Connection.log")));
    }
}
