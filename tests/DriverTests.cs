/*
 * Exercises Driver against the simulated adapter library and Agent against a local HTTP relay.
 * Each driver test first opens a device and channel through Open, then sends requests built with Q
 * and Msg through Execute or ExecuteBuffered and checks reply words read with U. A reply starts
 * with a 16-byte header whose first word is the status and whose second is a count, and 4152-byte
 * message slots follow it. The channel is always closed before the device that owns it, and the
 * paired-session test shares its reply list between the relay thread and the asserting thread.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;
using static Support;

public class DriverTests {
    /// <summary>
    /// Opens a device, connects a channel and installs a filter of three messages: an all-ones
    /// mask, 0x7E8 as the pattern and 0x7E0 as the ID paired with it, so only frames with ID 0x7E8
    /// pass. A nonzero filter status fails the calling test at once. The device ID comes back as
    /// the return value and the channel through the out parameter.
    /// </summary>
    static uint Open(Driver driver, out uint channel) {
        uint device = U(driver.Execute(Q(1, 0)), 4);
        channel = U(driver.Execute(Q(3, device, 6, 0, 500000)), 4);
        byte[] filter = Q(9, channel, 3, 1, 0, 3);
        Msg(filter, 0, 0xFFFFFFFF); Msg(filter, 1, 0x7E8); Msg(filter, 2, 0x7E0);
        Assert.Equal(0, BitConverter.ToInt32(driver.Execute(filter), 0));
        return device;
    }

    [Fact]
    public void IsoExchangeRunsThroughTheAdapter() {
        using (var driver = new Driver(Sim().Library)) {
            uint channel, device = Open(driver, out channel);
            // A buffered single write returns the write result, the transmit indication and the answer.
            byte[] reply = driver.ExecuteBuffered(Msg(Q(6, channel, 1, 1000, 0, 1), 0, 0x7E0, 0x22, 0xF1, 0x90));
            // Two slots follow the 16-byte header, so the reply is 16 + 2 * 4152 = 8320 bytes,
            // with status 0 and a write count of 1.
            Assert.Equal(new uint[] { 0, 1, 16 + 2 * 4152 }, new[] { U(reply, 0), U(reply, 4), (uint)reply.Length });
            // Bit 8 of the first slot's second word marks that slot as the transmit indication
            // rather than the answer.
            Assert.Equal(8u, U(reply, 16 + 4) & 8);
            // The answer slot's data begins 24 bytes in: the four-byte ID 0x7E8, then 0x62, the
            // positive reply to service 0x22, and the echoed F1 90.
            Assert.Equal(new byte[] { 0, 0, 7, 0xE8, 0x62, 0xF1, 0x90 }, new ArraySegment<byte>(reply, 16 + 4152 + 24, 7));
            // Plain write, then one read of both frames.
            Assert.Equal(1u, U(driver.Execute(Msg(Q(6, channel, 1, 0, 0, 1), 0, 0x7E0, 0x3E, 0x00)), 4));
            reply = driver.Execute(Q(5, channel, 2, 50));
            // Asking for two frames returns both, and the header's third word holds their total
            // slot bytes, 2 * 4152.
            Assert.Equal(new uint[] { 0, 2, 2 * 4152 }, new[] { U(reply, 0), U(reply, 4), U(reply, 8) });
            // Byte 28 of the second slot is its first service byte, 0x7E, the positive reply to
            // 0x3E.
            Assert.Equal(0x7Eu, reply[16 + 4152 + 28]);
            // The battery request answers with a 16-byte reply carrying the simulated value 12600
            // in its second word.
            byte[] battery = driver.Execute(Q(12, device, 3));
            Assert.Equal(16, battery.Length);
            Assert.Equal(12600u, U(battery, 4));
            Assert.Equal(0u, U(driver.Execute(Q(4, channel)), 0));
            Assert.Equal(0u, U(driver.Execute(Q(2, device)), 0));
        }
    }

    [Fact]
    public void RequestsOutsideTheRulesAreRefused() {
        using (var driver = new Driver(Sim().Library)) {
            uint channel, device = Open(driver, out channel);
            // Each refused request returns its own status: an unknown channel, an unknown device,
            // a read of 1025 frames, a write with no message, and request 12 given a channel
            // handle.
            Assert.Equal(2u, U(driver.Execute(Q(4, channel + 100)), 0));
            Assert.Equal(26u, U(driver.Execute(Q(3, device + 100, 6)), 0));
            Assert.Equal(12u, U(driver.Execute(Q(5, channel, 1025, 0)), 0));
            Assert.Equal(7u, U(driver.Execute(Q(6, channel, 1, 0)), 0));
            Assert.Equal(1u, U(driver.Execute(Q(12, channel, 0x20)), 0));
            // An empty buffer is an answer with no messages; a driver failure carries its own text.
            byte[] empty = driver.Execute(Q(5, channel, 1, 0));
            // The 16-byte length shows that no slot is appended when the count is zero.
            Assert.Equal(new uint[] { 16, 0, 16 }, new[] { U(empty, 0), U(empty, 4), (uint)empty.Length });
            // ID 0x7DF has no pairing in the filter from Open, so the write fails with status 23.
            byte[] noFlow = driver.Execute(Msg(Q(6, channel, 1, 0, 0, 1), 0, 0x7DF, 0x3E, 0x00));
            Assert.Equal(23u, U(noFlow, 0));
            // The driver's text starts at offset 16 and its length is the header's fourth word.
            Assert.Contains("flow control", Encoding.ASCII.GetString(noFlow, 16, (int)U(noFlow, 12)));
            // Programming voltage needs the client's consent and a valid pin.
            byte[] denied = driver.Execute(Q(13, device, 12, 12000));
            Assert.Equal(7u, U(denied, 0));
            // This refusal text is read with the default encoding, unlike the ASCII driver text
            // above.
            Assert.StartsWith("Programming voltage requires", Encoding.Default.GetString(denied, 16, (int)U(denied, 12)));
            driver.AllowProgrammingVoltage = true;
            // Consent alone is not enough: pin 1 is still refused with status 19, while pin 12 is
            // accepted.
            Assert.Equal(19u, U(driver.Execute(Q(13, device, 1, 12000)), 0));
            Assert.Equal(0u, U(driver.Execute(Q(13, device, 12, 12000)), 0));
            // SafeToWait stays false while the voltage is applied and turns true again once
            // 0xFFFFFFFF is sent to the same pin.
            Assert.False(driver.SafeToWait);
            Assert.Equal(0u, U(driver.Execute(Q(13, device, 12, 0xFFFFFFFF)), 0));
            Assert.True(driver.SafeToWait);
        }
    }

    [Fact]
    public void CheckAdapterReportsTheDriverVersions() {
        // Console output is captured and the adapter is chosen through J2534_ADAPTER_KEY;
        // Console.Out is restored in finally so a failed assertion does not leave later tests
        // writing into the StringWriter.
        var output = new StringWriter(); TextWriter console = Console.Out;
        Environment.SetEnvironmentVariable("J2534_ADAPTER_KEY", "j2534sim");
        try { Console.SetOut(output); Assert.Equal(0, Agent.CheckAdapter()); }
        finally { Console.SetOut(console); }
        // Both reported version strings of the simulated adapter must appear in the captured
        // output.
        Assert.Contains("04.04", output.ToString());
        Assert.Contains("SIM 1.0 / J2534 stand-in 1.0", output.ToString());
        // An unknown key makes CheckAdapter return 1; the variable is cleared afterwards so it
        // does not leak into other tests.
        Environment.SetEnvironmentVariable("J2534_ADAPTER_KEY", "absent");
        try { Console.SetOut(output); Assert.Equal(1, Agent.CheckAdapter()); }
        finally { Console.SetOut(console); Environment.SetEnvironmentVariable("J2534_ADAPTER_KEY", null); }
    }

    /// <summary>
    /// The paired session loop against a relay on 127.0.0.1: the operator sends Open, then Close of
    /// the device it got, and the replies come back under the request IDs.
    /// </summary>
    [Fact]
    public void PairedSessionRunsTheOperatorsRequests() {
        // A port in 47000 to 48999 is picked at random to lower the chance of a clash between
        // runs.
        var listener = new HttpListener(); int port = 47000 + new Random().Next(2000);
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
        var replies = new System.Collections.Generic.List<byte[]>();
        // Each loop serves one call: the first poll gets request 1, an Open; the first exchange
        // gets request 2, closing the device ID read from offset 24 of that reply; any later poll
        // or other path calls Agent.RequestStop so the paired loop ends.
        var relay = new Thread(() => {
            try {
                while (true) {
                    HttpListenerContext call = listener.GetContext();
                    var body = new MemoryStream(); call.Request.InputStream.CopyTo(body);
                    byte[] next = new byte[0];
                    if (call.Request.Url.AbsolutePath == "/v2/poll" && replies.Count == 0) next = Request(1, Q(1, 0));
                    else if (call.Request.Url.AbsolutePath == "/v2/exchange") {
                        replies.Add(body.ToArray());
                        if (replies.Count == 1) next = Request(2, Q(2, U(body.ToArray(), 24)));
                    } else Agent.RequestStop();
                    call.Response.ContentType = "application/octet-stream";
                    // An empty body is still sent, with an explicit length of zero.
                    call.Response.ContentLength64 = next.Length;
                    call.Response.OutputStream.Write(next, 0, next.Length); call.Response.Close();
                }
            } catch (Exception) when (!listener.IsListening) { }
        }) { IsBackground = true };
        relay.Start();
        using (var driver = new Driver(Sim().Library))
            Agent.RunPaired(driver, "Sim", "http://127.0.0.1:" + port, new string('a', 64), true, true, false);
        listener.Stop();
        // Both replies carry their request ID in byte 0 and status 0 at offset 20, and the Open
        // reply holds a nonzero device ID at offset 24.
        Assert.Equal(2, replies.Count);
        for (int i = 0; i < 2; i++) {
            Assert.Equal((byte)(i + 1), replies[i][0]);
            Assert.Equal(0u, U(replies[i], 20));
        }
        Assert.NotEqual(0u, U(replies[0], 24));
    }

    /// <summary>
    /// Frames a request the way the relay sends it: a 16-byte header with the ID in byte 0,
    /// followed by the request bytes.
    /// </summary>
    static byte[] Request(byte id, byte[] q) {
        var message = new byte[16 + q.Length]; message[0] = id;
        Buffer.BlockCopy(q, 0, message, 16, q.Length);
        return message;
    }
}
