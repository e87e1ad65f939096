/*
 * Runs as a helper process that talks to its parent over a named pipe and relays framed messages
 * between that pipe and one remote player over TLS on TCP. Main reads a configuration frame, then
 * either Host or Join builds an authenticated Peer, and Relay pumps frames both ways until one
 * direction fails. The host makes a fresh self-signed certificate and random token and sends them
 * to the parent as a base64 invitation; the joiner pins the certificate by hash and proves the
 * token. The static pipe is shared by several threads, so every write to it goes through
 * pipeWriteLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal class CoopSecureTransport
{
    /// <summary>
    /// Every frame header starts with this value, and ReadFrame rejects any other.
    /// </summary>
    const uint Magic = 0x504f4341;
    /// <summary>
    /// Payload ceiling of 8 MiB, checked against the header before the payload buffer is allocated.
    /// </summary>
    const int MaximumFrameSize = 8 * 1024 * 1024;
    /// <summary>
    /// Tracing is on only when the variable equals "1"; otherwise the path is empty and Trace
    /// returns at once. The process id in the file name gives each helper its own log.
    /// </summary>
    static readonly string tracePath = Environment.GetEnvironmentVariable("TRILOGY_COOP_TRACE") == "1" ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "coop_transport_debug_" + System.Diagnostics.Process.GetCurrentProcess().Id + ".log") : "";
    static readonly object traceLock = new object();
    /// <summary>
    /// Keeps whole frames from interleaving on the pipe, because Notify and the remote-to-pipe loop
    /// in Relay write from different threads.
    /// </summary>
    static readonly object pipeWriteLock = new object();
    /// <summary>
    /// Set once in Main after the pipe connects; Notify, Host, Join and Relay all depend on it
    /// being set.
    /// </summary>
    static Stream pipe;

    static void Trace(string text)
    {
        if (tracePath.Length == 0) return;
        lock (traceLock)
        {
            // Logging failures are swallowed, so tracing cannot break the transport.
            try { File.AppendAllText(tracePath, Environment.TickCount + " " + text + "\n"); }
            catch {}
        }
    }

    /// <summary>
    /// LongRunning gives each loop its own thread, so the blocking accept and read loops do not
    /// hold pool threads.
    /// </summary>
    static Task Background(Action action)
    {
        return Task.Factory.StartNew(action, CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    class Frame
    {
        public uint Type;
        public byte[] Bytes;
    }

    class Peer
    {
        public TcpClient Client;
        public SslStream Stream;
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so it loops until count bytes arrive; a 0
    /// return means the stream ended mid-frame. A count of 0 returns an empty array without
    /// reading.
    /// </summary>
    static byte[] ReadExact(Stream stream, int count)
    {
        var value = new byte[count]; int done = 0;
        while (done < count)
        {
            int read = stream.Read(value, done, count - done);
            if (read == 0) throw new EndOfStreamException();
            done += read;
        }
        return value;
    }

    /// <summary>
    /// remote marks frames from the network peer; host says which side this process is, and
    /// together they pick the per-type size limit.
    /// </summary>
    static Frame ReadFrame(Stream stream, bool remote, bool host)
    {
        Trace("read start " + stream.GetType().Name);
        var header = ReadExact(stream, 12);
        uint magic = BitConverter.ToUInt32(header, 0);
        uint type = BitConverter.ToUInt32(header, 4);
        uint size = BitConverter.ToUInt32(header, 8);
        if (magic != Magic || size > MaximumFrameSize) throw new IOException("Invalid co-op frame");
        if (remote)
        {
            if (type < 1 || type > 6) throw new IOException("Invalid co-op message type");
            // Limits by role: type 3 may reach MaximumFrameSize only when a joiner receives it,
            // type 2 may carry 64 bytes only at the host, type 1 may carry 128 and type 4 may
            // carry 32. Every other case must be empty; for example, a host receiving type 3 with
            // size 1 throws.
            uint limit = type == 3 && !host ? MaximumFrameSize : type == 2 && host ? 64U : type == 1 ? 128U :
                type == 4 ? 32U : 0U;
            if (size > limit) throw new IOException("Co-op message exceeds role limit");
        }
        Trace("read header " + stream.GetType().Name + " type=" + type + " size=" + size);
        // The cast cannot overflow because size is at most MaximumFrameSize here.
        var bytes = ReadExact(stream, (int)size);
        Trace("read done " + stream.GetType().Name + " type=" + type);
        return new Frame{Type = type, Bytes = bytes};
    }

    static void WriteFrame(Stream stream, uint type, byte[] bytes)
    {
        Trace("write start " + stream.GetType().Name + " type=" + type + " size=" + bytes.Length);
        // Header and payload go out in one Write and Flush. The header holds magic, type and
        // length in the byte order BitConverter uses.
        var data = new byte[12 + bytes.Length];
        Buffer.BlockCopy(BitConverter.GetBytes(Magic), 0, data, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(type), 0, data, 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(bytes.Length), 0, data, 8, 4);
        Buffer.BlockCopy(bytes, 0, data, 12, bytes.Length);
        stream.Write(data, 0, data.Length);
        stream.Flush();
        Trace("write done " + stream.GetType().Name + " type=" + type);
    }

    static void Notify(uint type, string text)
    {
        lock (pipeWriteLock) WriteFrame(pipe, type, Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// ORs the length difference with the XOR of each byte pair over the shorter length, so it
    /// scans the whole common prefix rather than stopping early; unequal lengths always give false.
    /// </summary>
    static bool Equal(byte[] a, byte[] b)
    {
        int diff = a.Length ^ b.Length;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    static byte[] Hash(byte[] data)
    {
        using (var sha = SHA256.Create()) return sha.ComputeHash(data);
    }

    /// <summary>
    /// Blocks until one client passes TLS and presents the token, then returns that connection.
    /// </summary>
    static Peer Host(int port)
    {
        byte[] pfx; byte[] token;
        // The host uses a new 2048-bit RSA key and a self-signed certificate valid from one minute
        // ago to one day ahead.
        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=AlienTrilogyCoop", key,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using (var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(1)))
            pfx = created.Export(X509ContentType.Pfx);
        var certificate = new X509Certificate2(pfx, "", X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
        // The PFX bytes are zeroed once the certificate has been imported from them.
        Array.Clear(pfx, 0, pfx.Length);
        token = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(token);
        // Invitation layout: 32 bytes of the certificate's SHA-256, then the 32-byte token. Join
        // splits it the same way.
        var invitationBytes = new byte[64];
        Buffer.BlockCopy(Hash(certificate.RawData), 0, invitationBytes, 0, 32);
        Buffer.BlockCopy(token, 0, invitationBytes, 32, 32);
        var listener = new TcpListener(IPAddress.Any, port);
        // Exclusive binding makes a port conflict fail here, where it becomes the readable
        // IOException below.
        listener.Server.ExclusiveAddressUse = true;
        try { listener.Start(4); }
        catch (SocketException error)
        {
            listener.Stop();
            if (error.SocketErrorCode == SocketError.AddressAlreadyInUse)
                throw new IOException("TCP port " + port + " is already in use. Choose another port in the co-op menu; your friend must use the same port.");
            throw;
        }
        // Sent only after the listener starts, so the invitation is never shown while the port is
        // closed.
        Notify(101, Convert.ToBase64String(invitationBytes));
        Notify(100, "Waiting for a friend on TCP port " + port);
        var completion = new TaskCompletionSource<Peer>();
        // At most two handshakes run at once. Wait(0) never blocks, and extra connections are
        // closed.
        var slots = new SemaphoreSlim(2);
        // Holds the window start and connection count for each IP. Example: a fifth connection
        // within a minute of the first sees a count of 4 and is closed. An expired or new IP
        // arriving while 128 entries exist clears the whole table.
        var attempts = new Dictionary<string, Tuple<DateTime, int>>();
        object gate = new object(); int winner = 0;
        Background(() =>
        {
            try
            {
                // The condition is checked only after an accept returns. Once listener.Stop runs,
                // AcceptTcpClient throws, and the outer catch ignores this because completion is
                // already set.
                while (!completion.Task.IsCompleted)
                {
                    var socket = listener.AcceptTcpClient();
                    string ip = ((IPEndPoint)socket.Client.RemoteEndPoint).Address.ToString();
                    bool allowed = false;
                    lock (gate)
                    {
                        Tuple<DateTime, int> record;
                        if (!attempts.TryGetValue(ip, out record) ||
                            DateTime.UtcNow - record.Item1 > TimeSpan.FromMinutes(1))
                        {
                            if (attempts.Count >= 128) attempts.Clear();
                            record = Tuple.Create(DateTime.UtcNow, 0);
                        }
                        allowed = record.Item2 < 4;
                        attempts[ip] = Tuple.Create(record.Item1, record.Item2 + 1);
                    }
                    if (!allowed || !slots.Wait(0))
                    {
                        socket.Close();
                        continue;
                    }
                    Background(() =>
                    {
                        SslStream handshake = null; Timer kill = null; bool ownsSocket = false, won = false;
                        try
                        {
                            socket.NoDelay = true;
                            socket.ReceiveTimeout = 5000; socket.SendTimeout = 5000;
                            // Closes the socket after 5 s whatever the progress, which bounds the
                            // TLS handshake and the token read. It is disposed only once this
                            // client wins.
                            kill = new Timer(_ => { try { socket.Close(); } catch {} }, null, 5000, Timeout.Infinite);
                            handshake = new SslStream(socket.GetStream(), false);
                            // TLS 1.2 only, with no client certificate; the 32-byte token
                            // authenticates the client instead.
                            handshake.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                            if (!Equal(token, ReadExact(handshake, 32))) throw new AuthenticationException("Invalid invitation");
                            // Only the first client with a valid token wins. Later valid ones are
                            // rejected as session full, unless the winner fails before handoff.
                            if (Interlocked.CompareExchange(ref winner, 1, 0) != 0) throw new IOException("Session full");
                            won = true;
                            // Join requires exactly this byte 1 as acceptance.
                            handshake.WriteByte(1); handshake.Flush();
                            kill.Dispose(); kill = null;
                            // The longer read timeout applies to Relay, so a peer silent for 15 s
                            // ends the session with a read error.
                            handshake.ReadTimeout = 15000; handshake.WriteTimeout = 5000;
                            // Set before the handoff so the finally block does not close the
                            // socket now owned by the Peer.
                            ownsSocket = true;
                            completion.TrySetResult(new Peer{Client = socket, Stream = handshake});
                            listener.Stop();
                        }
                        catch (Exception error) { Notify(100, "Rejected join: " + error.GetBaseException().Message); }
                        finally
                        {
                            if (kill != null) kill.Dispose();
                            // A failed attempt disposes its stream and socket. If it had claimed
                            // winner before failing, the flag resets so another valid client can
                            // win. The slot is always released.
                            if (!ownsSocket) { if (handshake != null) handshake.Dispose(); socket.Close(); }
                            if (won && !ownsSocket) Interlocked.Exchange(ref winner, 0);
                            slots.Release();
                        }
                    });
                }
            }
            catch (Exception error) { if (!completion.Task.IsCompleted) completion.TrySetException(error); }
        });
        // Errors from the accept loop surface here wrapped in AggregateException; Main reports
        // GetBaseException's message.
        return completion.Task.Result;
    }

    static Peer Join(string ip, int port, string code)
    {
        byte[] invitation = Convert.FromBase64String(code);
        // The code must decode to exactly 64 bytes: the certificate hash, then the token.
        if (invitation.Length != 64) throw new AuthenticationException("Invitation must be the complete host code");
        var expected = new byte[32]; var token = new byte[32];
        Buffer.BlockCopy(invitation, 0, expected, 0, 32);
        Buffer.BlockCopy(invitation, 32, token, 0, 32);
        IPAddress address;
        // Only IPv4 literals are accepted; host names are rejected.
        if (!IPAddress.TryParse(ip, out address) || address.AddressFamily != AddressFamily.InterNetwork)
            throw new IOException("Enter a valid host IPv4 address");
        var socket = new TcpClient(AddressFamily.InterNetwork);
        Notify(100, "Connecting securely to " + ip + ":" + port);
        Task connect = socket.ConnectAsync(address, port);
        if (!connect.Wait(10000)) { socket.Close(); throw new IOException("Host unreachable: check public IP, TCP port forwarding and CGNAT"); }
        socket.NoDelay = true; socket.ReceiveTimeout = 5000; socket.SendTimeout = 5000;
        var stream = new SslStream(socket.GetStream(), false,
            delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
            { return cert != null && Equal(expected, Hash(cert.GetRawCertData())); });
        // The 5 s timer covers the TLS handshake, the token write and the acknowledgement read by
        // closing the socket, which makes the pending call throw.
        var kill = new Timer(_ => { try { socket.Close(); } catch {} }, null, 5000, Timeout.Infinite);
        try
        {
            stream.AuthenticateAsClient("AlienTrilogyCoop", null, SslProtocols.Tls12, false);
            stream.Write(token, 0, token.Length); stream.Flush();
            // ReadByte returns -1 when the host closes, for example on a bad token or a full
            // session, so that also counts as refusal.
            if (stream.ReadByte() != 1) throw new AuthenticationException("Host did not accept invitation");
        }
        finally { kill.Dispose(); }
        stream.ReadTimeout = 15000; stream.WriteTimeout = 5000;
        return new Peer{Client = socket, Stream = stream};
    }

    static void Relay(Peer peer, bool host)
    {
        Notify(102, "Authenticated encrypted connection");
        // The remote loop applies role limits and forwards frames under the pipe lock, because
        // Notify may write at the same time.
        Task remote = Background(() =>
        {
            while (true)
            {
                Frame frame = ReadFrame(peer.Stream, true, host);
                lock (pipeWriteLock) WriteFrame(pipe, frame.Type, frame.Bytes);
            }
        });
        // Local frames get only the magic and overall size check in ReadFrame. The 1 to 6 range
        // keeps configuration and status types from reaching the peer. Only this loop writes to
        // peer.Stream, so it takes no lock.
        Task local = Background(() =>
        {
            while (true)
            {
                Frame frame = ReadFrame(pipe, false, host);
                if (frame.Type < 1 || frame.Type > 6) throw new IOException("Invalid local co-op frame");
                WriteFrame(peer.Stream, frame.Type, frame.Bytes);
            }
        });
        // Both loops end only by exception. GetResult rethrows the first one's error after the
        // finally closes the connection.
        int completed = Task.WaitAny(remote, local);
        try { (completed == 0 ? remote : local).GetAwaiter().GetResult(); }
        finally { peer.Client.Close(); peer.Stream.Dispose(); }
    }

    static int Main(string[] args)
    {
        ThreadPool.SetMinThreads(16, 16);
        try
        {
            // Arguments are the pipe name and the parent process id. A wrong count returns 2, and
            // any uncaught error returns 1.
            if (args.Length != 2) return 2;
            int pid = int.Parse(args[1]);
            // Polls every 500 ms and exits when the parent has exited or can no longer be found.
            Background(() =>
            {
                while (true)
                {
                    Thread.Sleep(500); try { if (System.Diagnostics.Process.GetProcessById(pid).HasExited) Environment.Exit(0); }
                    catch { Environment.Exit(0); }
                }
            });
            using (var client = new NamedPipeClientStream(".", args[0], PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                client.Connect(5000); pipe = client;
                Frame configuration = ReadFrame(pipe, false, false);
                // The first pipe frame must be type 200 and at most 512 bytes.
                if (configuration.Type != 200 || configuration.Bytes.Length > 512) throw new IOException("Invalid transport configuration");
                string[] values = Encoding.UTF8.GetString(configuration.Bytes).Split('|');
                // Configuration is role|ip|port|code with exactly four fields. "H" hosts and any
                // other role joins using fields 1 and 3. For example, "H||7777|" hosts on port
                // 7777.
                bool host = values[0] == "H"; int port; if (values.Length != 4 || !int.TryParse(values[2], out port) || port < 1 || port > 65535) throw new IOException("Invalid host port");
                // Failures in Host, Join or Relay are reported to the parent as type 103 with the
                // innermost exception message.
                try { Relay(host ? Host(port) : Join(values[1], port, values[3]), host); Notify(103, "The other player disconnected"); }
                catch (Exception error) { Notify(103, "Secure connection failed: " + error.GetBaseException().Message); Thread.Sleep(200); }
            }
            return 0;
        }
        catch { return 1; }
    }
}
