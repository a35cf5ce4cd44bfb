/*
 * Runs a loopback TCP listener that relays one local client at a time to a TLS relay on port 443.
 * Serve accepts a peer, and IsConnector admits it only if the system TCP table shows the other end
 * of that connection is owned by the process id given to Start. Bridge then connects out, Upgrade
 * sends the HTTP upgrade request with a bearer proof and checks the reply, and bytes are copied
 * both ways until either side ends. Dispose cancels the shared token, stops the listener and
 * closes the current peer, which ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed class EdgeLink : IDisposable
{
    const string Host = "edge-relay.example";
    const string Protocol = "diagmost-edge-v1";
    /// <summary>
    /// Port 0 lets the system pick a free loopback port, which callers read through Port after
    /// construction.
    /// </summary>
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly CancellationTokenSource stop = new CancellationTokenSource();
    readonly Action<string> log;
    volatile bool connected;
    volatile TcpClient currentPeer;
    /// <summary>
    /// Must be set before the worker runs, because IsConnector compares each table row's owning
    /// process id with it.
    /// </summary>
    int owner;
    Task worker;
    [DllImport("iphlpapi.dll")]
    static extern uint GetExtendedTcpTable(IntPtr table, ref int length, bool sort, int family, int kind, uint reserved);

    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
    public bool Connected { get { return connected; } }

    internal EdgeLink(Action<string> logger)
    {
        log = logger;
        listener.ExclusiveAddressUse = true;
        listener.Start(4);
    }

    internal void Start(int pid)
    {
        owner = pid;
        // The worker is started only after owner is assigned, so the first accepted peer is
        // already checked against the right process.
        worker = Task.Run(new Func<Task>(Serve));
    }

    bool IsConnector(TcpClient peer)
    {
        int length = 0;
        int remote = ((IPEndPoint)peer.Client.RemoteEndPoint).Port;
        int local = Port;
        // The first pass calls with a null buffer and length 0 so the call reports the needed
        // size. The next pass allocates that size. A table that keeps growing is retried at most
        // three times, then rejected.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            IntPtr table = length == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(length);
            try
            {
                uint status = GetExtendedTcpTable(table, ref length, false, 2, 4, 0);
                // A transient re-allocation race is retryable; any larger or inconsistent
                // shape is untrusted and fails closed without dereferencing it.
                if (status == 122 && length > 0 && length < 16777216) continue;
                if (status != 0 || table == IntPtr.Zero) return false;
                int count = Marshal.ReadInt32(table);
                // Each row is 24 bytes after a 4-byte count, so a length of 100 allows at most
                // (100 - 4) / 24 = 4 rows. A larger count would read past the buffer.
                if (count < 0 || count > (length - 4) / 24) return false;
                for (int index = 0; index < count; index++)
                {
                    // MIB_TCPROW_OWNER_PID, every field bounded by the checked length.
                    int row = 4 + index * 24;
                    // The row is the connector's side of the link. Its local port must equal the
                    // peer's remote port, and its remote port must equal our listening port. Both
                    // addresses must be the loopback constant, and the row must belong to owner.
                    if (Marshal.ReadInt32(table, row + 20) == owner &&
                        Marshal.ReadInt32(table, row + 4) == 0x0100007F &&
                        Marshal.ReadInt32(table, row + 12) == 0x0100007F &&
                        (ushort)IPAddress.NetworkToHostOrder(Marshal.ReadInt16(table, row + 8)) == remote &&
                        (ushort)IPAddress.NetworkToHostOrder(Marshal.ReadInt16(table, row + 16)) == local)
                    {
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                if (table != IntPtr.Zero) Marshal.FreeHGlobal(table);
            }
        }
        return false;
    }

    static void Upgrade(SslStream tls)
    {
        string request = "GET /v1/edge HTTP/1.1\r\nHost: " + Host + "\r\nConnection: Upgrade\r\nUpgrade: " + Protocol + "\r\nAuthorization: Bearer " + Activation.EdgeProof() + "\r\n\r\n";
        byte[] payload = Encoding.ASCII.GetBytes(request);
        tls.Write(payload, 0, payload.Length);
        StringBuilder header = new StringBuilder();
        int value;
        // Reads one byte at a time so nothing after the blank line that ends the headers is
        // consumed. Anything after it belongs to the tunnel. The 8192-byte cap stops an endless
        // header.
        do
        {
            value = tls.ReadByte();
            if (value < 0 || header.Length >= 8192) throw new IOException();
            header.Append((char)value);
        } while (header.Length < 4 || header[header.Length - 4] != '\r' || header[header.Length - 3] != '\n' || header[header.Length - 2] != '\r' || header[header.Length - 1] != '\n');
        string[] lines = header.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0 || !lines[0].StartsWith("HTTP/1.1 101 ", StringComparison.Ordinal))
        {
            // A 401 or 403 becomes UnauthorizedAccessException, which Serve logs as "license". Any
            // other non-101 status is logged by its exception type name.
            if (lines.Length > 0 && (lines[0].Contains(" 401 ") || lines[0].Contains(" 403 "))) throw new UnauthorizedAccessException();
            throw new IOException();
        }
        bool protocolOk = false;
        bool connectionOk = false;
        foreach (string line in lines)
        {
            // Each header must match as a whole line ignoring case. "Connection: Upgrade" passes,
            // but extra values or spacing do not.
            if (String.Equals(line, "Upgrade: " + Protocol, StringComparison.OrdinalIgnoreCase)) protocolOk = true;
            if (String.Equals(line, "Connection: upgrade", StringComparison.OrdinalIgnoreCase)) connectionOk = true;
        }
        if (!protocolOk || !connectionOk) throw new IOException();
    }

    async Task Bridge(TcpClient local, CancellationToken token)
    {
        TcpClient cloud = new TcpClient(AddressFamily.InterNetwork);
        CancellationTokenRegistration localRegistration = token.Register(new Action(cloud.Close));
        CancellationTokenRegistration ownerRegistration = token.Register(new Action(local.Close));
        // After 13.5 seconds this closes the outbound socket, so a stalled connect, handshake or
        // upgrade fails instead of hanging.
        CancellationTokenSource timeout = new CancellationTokenSource(13500);
        CancellationTokenRegistration timeoutRegistration = timeout.Token.Register(new Action(cloud.Close));
        SslStream tls = null;
        try
        {
            cloud.NoDelay = local.NoDelay = true;
            await cloud.ConnectAsync(Host, 443).ConfigureAwait(false);
            tls = new SslStream(cloud.GetStream(), false);
            await tls.AuthenticateAsClientAsync(Host, null, SslProtocols.Tls12, true).ConfigureAwait(false);
            Upgrade(tls);
            // Once the upgrade succeeds the timeout no longer applies, so a long-lived tunnel is
            // not cut at 13.5 seconds.
            timeoutRegistration.Dispose();
            token.ThrowIfCancellationRequested();
            connected = true;
            log("backup transport=443 state=connected");
            NetworkStream ownerStream = local.GetStream();
            Task up = ownerStream.CopyToAsync(tls, 32768, token);
            Task down = tls.CopyToAsync(ownerStream, 32768, token);
            await Task.WhenAny(up, down).ConfigureAwait(false);
            // When either direction finishes, both sockets are closed so the other copy also ends.
            // Its resulting exception is then swallowed.
            cloud.Close(); local.Close();
            try { await Task.WhenAll(up, down).ConfigureAwait(false); } catch (Exception) { }
        }
        finally
        {
            localRegistration.Dispose(); ownerRegistration.Dispose(); timeoutRegistration.Dispose(); timeout.Dispose();
            if (tls != null) tls.Dispose();
            cloud.Close();
        }
    }

    async Task Serve()
    {
        CancellationToken token = stop.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                using (TcpClient peer = await listener.AcceptTcpClientAsync().ConfigureAwait(false))
                {
                    if (!IsConnector(peer))
                    {
                        log("backup peer=rejected");
                        // The continue leaves the using block, so the rejected peer is disposed,
                        // and the finally below still runs.
                        continue;
                    }
                    currentPeer = peer;
                    await Bridge(peer, token).ConfigureAwait(false);
                }
            }
            catch (Exception error)
            {
                // Errors caused by Dispose are not logged, since cancellation is already requested
                // when the listener stops.
                if (!token.IsCancellationRequested) log("backup error=" + (error is UnauthorizedAccessException ? "license" : error is AuthenticationException ? "tls" : error.GetType().Name));
            }
            finally
            {
                currentPeer = null;
                // Logs "closed" only if a tunnel actually reached the connected state, and resets
                // the flag for the next peer.
                if (connected) { connected = false; log("backup transport=443 state=closed"); }
            }
        }
    }

    public void Dispose()
    {
        // A second call returns early because the token is already cancelled.
        if (stop.IsCancellationRequested) return;
        stop.Cancel();
        listener.Stop();
        TcpClient peer = currentPeer;
        if (peer != null) peer.Close();
        // stop is disposed only after Serve finishes, since Serve still reads its token while
        // unwinding.
        if (worker != null) worker.ContinueWith(delegate(Task task) { stop.Dispose(); }, TaskScheduler.Default);
        else stop.Dispose();
    }
}
