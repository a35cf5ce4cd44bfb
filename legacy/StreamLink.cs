/*
 * Keeps an authenticated WebSocket to an operator server and relays J2534 request and result
 * frames over it. TryOpen checks the address, connects, and completes a START/READY handshake in
 * either the D5 or the D6 variant. After that, the caller loops on Next, which answers ping frames
 * itself and returns null for them, and sends replies with Result or, on D6 links only, Follow.
 * Every Read reuses one shared receive buffer, so only one receive may run at a time.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Threading;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Net.WebSockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

[assembly: AssemblyVersion("0.8.6.0")]

sealed class StreamLink : IDisposable {
    /// <summary>
    /// The receive buffer is one byte larger than this limit. A message that would be too big
    /// therefore pushes the offset past MaxFrame and is rejected, rather than being cut off
    /// silently at the buffer's end.
    /// </summary>
    const int MaxFrame = 4251792;
    static readonly byte[] Start = Encoding.ASCII.GetBytes("D5START");
    static readonly byte[] Ready = Encoding.ASCII.GetBytes("D5READY");
    static readonly byte[] Ping = Encoding.ASCII.GetBytes("D5PING"), Pong = Encoding.ASCII.GetBytes("D5PONG");
    readonly ClientWebSocket socket;
    readonly byte[] buffer = new byte[MaxFrame + 1];
    StreamLink(ClientWebSocket socket) { this.socket = socket; }
    internal bool Split { get; private set; }

    internal static StreamLink TryOpen(string root, string token) {
        var uri = new Uri(root);
        if (uri.UserInfo.Length != 0 || uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            uri.Scheme != "https" && (!uri.IsLoopback || uri.Scheme != "http")) throw new InvalidDataException("Некорректный адрес оператора.");
        var builder = new UriBuilder(uri) {
            Scheme = uri.Scheme == "https" ? "wss" : "ws", Port = uri.Port, Path = "/v3/stream"
        };
        ClientWebSocket socket = null;
        try {
            socket = new ClientWebSocket();
            // Loopback connections skip any configured proxy.
            if (uri.IsLoopback) socket.Options.Proxy = null;
            socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
            using (var time = new CancellationTokenSource(5500))
                socket.ConnectAsync(builder.Uri, time.Token).GetAwaiter().GetResult();
        } catch (Exception) {
            if (socket != null) socket.Dispose();
            return null;
        }
        var link = new StreamLink(socket);
        try {
            // Split picks the D6 handshake and is also the flag that Follow requires.
            link.Split = Http.SupportsFollow;
            link.Send(link.Split ? Encoding.ASCII.GetBytes("D6START") : Start);
            if (!Same(link.Read(), link.Split ? Encoding.ASCII.GetBytes("D6READY") : Ready))
                throw new InvalidDataException("Оператор не подтвердил запуск канала.");
            return link;
        } catch {
            link.Dispose();
            throw;
        }
    }

    static bool Same(byte[] a, byte[] b) {
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }
    /// <summary>
    /// Collects message fragments into the shared buffer within one 12-second budget for the whole
    /// message. A close or text frame throws. The bytes are copied out because the next Read
    /// overwrites the buffer.
    /// </summary>
    byte[] Read() {
        var offset = 0;
        using (var time = new CancellationTokenSource(12000)) {
            WebSocketReceiveResult r;
            do {
                r = socket.ReceiveAsync(new ArraySegment<byte>(buffer, offset, buffer.Length - offset), time.Token).GetAwaiter().GetResult();
                offset += r.Count;
                if (r.MessageType != WebSocketMessageType.Binary || offset > MaxFrame) throw new InvalidDataException("Канал закрыт или получен неверный пакет.");
            } while (!r.EndOfMessage);
        }
        var data = new byte[offset];
        Buffer.BlockCopy(buffer, 0, data, 0, offset);
        return data;
    }
    void Send(byte[] bytes) {
        using (var time = new CancellationTokenSource(6500))
            socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, time.Token).GetAwaiter().GetResult();
    }
    /// <summary>
    /// Answers a ping with a pong and returns null, so the caller reads again. A measured value up
    /// to 0xffff is appended as 4 BitConverter bytes; on little-endian hardware, 300 gives 2C 01 00
    /// 00. Any other frame under 40 bytes is rejected.
    /// </summary>
    internal byte[] Next(Func<uint> measure) {
        var frame = Read();
        if (Same(frame, Ping)) {
            var value = measure();
            if (value > 0xffff) Send(Pong);
            else {
                var answer = new byte[Pong.Length + 4];
                Buffer.BlockCopy(Pong, 0, answer, 0, Pong.Length);
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, answer, Pong.Length, 4);
                Send(answer);
            }
            return null;
        }
        if (frame.Length < 40) throw new InvalidDataException("Неполный запрос J2534.");
        return frame;
    }
    /// <summary>
    /// Sends a 4-byte little-endian duration header before the result. Because of the 120,000,000
    /// µs cap, the top bit of byte 3 is never set by the value itself, so it can carry the "more"
    /// flag. For example, 1000 becomes E8 03 00 00, or E8 03 00 80 when more is set.
    /// </summary>
    internal void Result(byte[] result, long driverUs, bool more = false) {
        if (driverUs < 0 || driverUs > 120000000 || result.Length < 36 || result.Length > MaxFrame + 4)
            throw new InvalidDataException("Недопустимая длина или длительность ответа J2534.");
        var b = new byte[result.Length + 4];
        for (var i = 0; i < 4; i++) b[i] = (byte)(driverUs >> 8 * i);
        if (more) b[3] |= 0x80;
        Buffer.BlockCopy(result, 0, b, 4, result.Length);
        Send(b);
    }
    /// <summary>
    /// Starts with four 0xFF bytes, a header that Result can never produce because byte 3 there is
    /// at most 0x87. The 16-byte id and the packed records follow.
    /// </summary>
    internal void Follow(byte[] id, byte[] records) {
        if (!Split || id.Length != 16 || records.Length < 16 || records.Length > 29080)
            throw new InvalidDataException("Invalid receive continuation.");
        var packed = CompactWire.PackReply(records);
        var b = new byte[20 + packed.Length];
        for (var i = 0; i < 4; i++) b[i] = 0xff;
        Buffer.BlockCopy(id, 0, b, 4, 16);
        Buffer.BlockCopy(packed, 0, b, 20, packed.Length);
        Send(b);
    }
    public void Dispose() { socket.Dispose(); }
}
