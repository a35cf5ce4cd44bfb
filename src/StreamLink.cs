/*
 * TryOpen checks the operator address, opens a WebSocket to its /v3/stream path with a bearer
 * token, and completes a start/ready handshake, using the D6 form when Http.SupportsFollow is set.
 * The caller then loops on Next for requests and answers with Result, plus Follow for continuation
 * records in split mode. Read and Send block on the async socket calls with timeouts. Every
 * message is reassembled in one shared buffer, so reads must not overlap.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Z32Codex;

// Binary WebSocket link to the Operator PC. D5START/D5READY (D6START/D6READY when receive continuations are
// supported) opens it; then J2534 requests arrive and results go back prefixed with a 4-byte driver duration.
// D5PING is answered with D5PONG, which carries the measured duration when it fits in 16 bits.
sealed class StreamLink : IDisposable {
  private const int MaxFrame = 4251792;
  private readonly ClientWebSocket socket;
  internal bool Split { get; private set; }
  /// <summary>
  /// The extra byte lets an oversized message be detected by count exceeding MaxFrame rather than
  /// cut short.
  /// </summary>
  private readonly byte[] buffer = new byte[MaxFrame + 1];
  private StreamLink(ClientWebSocket socket) { this.socket = socket; }
  internal static StreamLink TryOpen(string root, string token) {
    var deployed = new Uri(root);
    // The address must be a bare origin with no user info, path, query or fragment, using https,
    // or http only on a loopback host.
    if (deployed.UserInfo.Length != 0 || deployed.AbsolutePath != "/" || deployed.Query.Length != 0 ||
      deployed.Fragment.Length != 0 || deployed.Scheme != "https" && (!deployed.IsLoopback || deployed.Scheme != "http"))
      throw new InvalidDataException(Lang.T("Некорректный адрес оператора.", "Invalid Operator address."));
    var address = new UriBuilder(deployed) {
      Scheme = deployed.Scheme == "https" ? "wss" : "ws", Port = deployed.Port, Path = "/v3/stream"
    }.Uri;
    ClientWebSocket socket = null;
    try {
      socket = new ClientWebSocket();
      if (deployed.IsLoopback) socket.Options.Proxy = null;
      socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
      // A failed connect within 5.5 s returns null, while a failed handshake after connecting
      // throws.
      using (var connect = new CancellationTokenSource(5500)) socket.ConnectAsync(address, connect.Token).GetAwaiter().GetResult();
    } catch (Exception) {
      if (socket != null) socket.Dispose();
      return null;
    }
    var link = new StreamLink(socket);
    try {
      link.Split = Http.SupportsFollow;
      link.Send(link.Split ? Encoding.ASCII.GetBytes("D6START") : Start);
      if (!Same(link.Read(), link.Split ? Encoding.ASCII.GetBytes("D6READY") : Ready)) throw new InvalidDataException(Lang.T("Оператор не подтвердил запуск канала.", "The operator did not confirm the connection."));
      return link;
    } catch { link.Dispose(); throw; }
  }
  private static readonly byte[] Start = Encoding.ASCII.GetBytes("D5START");
  private static readonly byte[] Ready = Encoding.ASCII.GetBytes("D5READY");
  private static readonly byte[] Ping = Encoding.ASCII.GetBytes("D5PING");
  private static readonly byte[] Pong = Encoding.ASCII.GetBytes("D5PONG");

  private static bool Same(byte[] a, byte[] b) {
    if (a.Length != b.Length) return false;
    for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
    return true;
  }
  private byte[] Read(CancellationToken cancel = default(CancellationToken)) {
    int count = 0;
    using (var guard = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
      // The 12 s limit covers all fragments of one message and also ends early if the caller
      // cancels.
      guard.CancelAfter(12000);
      WebSocketReceiveResult part;
      do {
        part = socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), guard.Token)
          .GetAwaiter().GetResult();
        count += part.Count;
        // This check comes first because an operator-ended session is also a NormalClosure; other
        // close states listed below become IOException, and anything else that is not binary fails
        // as an invalid packet.
        if (part.MessageType == WebSocketMessageType.Close && part.CloseStatus == WebSocketCloseStatus.NormalClosure && part.CloseStatusDescription == "operator")
          throw new InvalidDataException(Lang.T("Оператор завершил сеанс.", "The operator ended the session."));
        if (part.MessageType == WebSocketMessageType.Close && (!part.CloseStatus.HasValue ||
          part.CloseStatus == WebSocketCloseStatus.NormalClosure || part.CloseStatus == WebSocketCloseStatus.EndpointUnavailable ||
          part.CloseStatus == WebSocketCloseStatus.Empty || (int)part.CloseStatus.Value >= 1011 && (int)part.CloseStatus.Value <= 1014))
          throw new IOException(Lang.T("Поток закрыт.", "The stream is closed."));
        if (part.MessageType != WebSocketMessageType.Binary || count > MaxFrame) throw new InvalidDataException(Lang.T("Канал закрыт или получен неверный пакет.", "The connection closed or an invalid packet was received."));
      } while (!part.EndOfMessage);
    }
    var bytes = new byte[count];
    Buffer.BlockCopy(buffer, 0, bytes, 0, count);
    return bytes;
  }
  private void Send(byte[] bytes) {
    using (var guard = new CancellationTokenSource(6500))
      socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, guard.Token).GetAwaiter().GetResult();
  }
  // A ping is answered at once, with the measured duration when it fits in 16 bits, and yields no request.
  internal byte[] Next(Func<uint> measure, CancellationToken cancel = default(CancellationToken)) {
    var bytes = Read(cancel);
    if (Same(bytes, Ping)) {
      var us = measure();
      if (us > 0xFFFFu) Send(Pong);
      else {
        var longer = new byte[Pong.Length + 4];
        Buffer.BlockCopy(Pong, 0, longer, 0, Pong.Length);
        Buffer.BlockCopy(BitConverter.GetBytes(us), 0, longer, Pong.Length, 4);
        Send(longer);
      }
      return null;
    }
    // Requests shorter than 40 bytes are rejected.
    if (bytes.Length < 40) throw new InvalidDataException(Lang.T("Неполный запрос J2534.", "Incomplete J2534 request."));
    return bytes;
  }
  internal void Result(byte[] result, long driverUs, bool more = false) {
    // Durations are limited to 0 through 120,000,000 µs, which is 120 s.
    if (driverUs < 0 || driverUs > 120000000 || result.Length < 36 || result.Length > MaxFrame + 4)
      throw new InvalidDataException(Lang.T("Недопустимая длина или длительность ответа J2534.", "Invalid J2534 response length or duration."));
    var tagged = new byte[result.Length + 4];
    // The duration is written least significant byte first. Since 120,000,000 is below 2^27, the
    // top bit of byte 3 is always free for the flag.
    for (int i = 0; i < 4; i++) tagged[i] = (byte)(driverUs >> (8 * i));
    // The top bit of the duration's high byte flags the continuation of one multi-message ReadMsgs.
    if (more) tagged[3] |= 0x80;
    Buffer.BlockCopy(result, 0, tagged, 4, result.Length);
    Send(tagged);
  }
  /// <summary>
  /// Four 255 bytes mark a continuation; a Result header can never start that way, because its
  /// fourth byte is at most 0x87. The 16-byte id follows, then the packed records.
  /// </summary>
  internal void Follow(byte[] id, byte[] records) {
    if (!Split || id.Length != 16 || records.Length < 16 || records.Length > 29080)
      throw new InvalidDataException("Invalid receive continuation.");
    var packed = CompactWire.PackReply(records);
    var sent = new byte[20 + packed.Length];
    for (int i = 0; i < 4; i++) sent[i] = 255;
    Buffer.BlockCopy(id, 0, sent, 4, 16);
    Buffer.BlockCopy(packed, 0, sent, 20, packed.Length);
    Send(sent);
  }
  public void Dispose() { socket.Dispose(); }
}
// Update release descriptor: role, version, size, SHA-256 and signature.
sealed class UpdateRelease {
  internal readonly string Role, Version, Sha256, Signature;
  internal readonly long Size;
  /// <summary>
  /// Stores the values as given, without validation.
  /// </summary>
  internal UpdateRelease(string role, string version, long size, string sha256, string signature) {
    Role = role; Version = version; Size = size; Sha256 = sha256; Signature = signature;
  }
}
