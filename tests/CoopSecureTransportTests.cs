/*
 * Drives the CoopSecureTransport helper through Game over its named pipe and checks the frames it
 * reports as "TYPE TEXT" lines. Next and Exit wrap Game's blocking calls in a task with a 20 s
 * limit, so a silent helper fails the test instead of hanging it. Host reads the invitation (101)
 * and the waiting status (100). Join starts a second Game with a "J|ip|port|code" configuration,
 * and Connect chains the two and waits for 102 on the joiner first, then on the host. Disposing
 * each Game kills any helper still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;
using Xunit;

// Each test starts the real helper through the stand-in game, as the game does. The tests share
// one class so that they run one at a time, and each uses its own loopback port.
public class CoopSecureTransportTests
{
    static string Next(Game game)
    {
        // Game.Next has no timeout of its own; if the wait fails, the task stays blocked in the
        // background.
        var next = Task.Run(game.Next);
        Assert.True(next.Wait(20000), "the helper sent no frame within 20 s");
        return next.Result;
    }

    static int Exit(Game game)
    {
        var exit = Task.Run(game.Exit);
        Assert.True(exit.Wait(20000), "the helper did not exit within 20 s");
        return exit.Result;
    }

    // Starts a host and returns its invitation code, once it waits for a friend.
    static string Host(Game host, int port)
    {
        string invitation = Next(host);
        Assert.StartsWith("101 ", invitation);
        Assert.Equal("100 Waiting for a friend on TCP port " + port, Next(host));
        // "101 " is four characters, so only the base64 invitation code remains.
        return invitation.Substring(4);
    }

    static Game Join(int port, string code)
    {
        var joiner = new Game("J|127.0.0.1|" + port + "|" + code, Environment.ProcessId);
        Assert.Equal("100 Connecting securely to 127.0.0.1:" + port, Next(joiner));
        return joiner;
    }

    // Joins a host and returns the joiner once both sides report the connection.
    static Game Connect(Game host, int port)
    {
        // Host must finish first, because the joiner's code comes from the host's invitation
        // frame.
        var joiner = Join(port, Host(host, port));
        Assert.StartsWith("102 ", Next(joiner));
        Assert.StartsWith("102 ", Next(host));
        return joiner;
    }

    [Fact]
    public void StartExitsTwoWithoutArgumentsAndOneOnAnInvalidPort()
    {
        using (var helper = Process.Start(Game.HelperPath))
        {
            Assert.True(helper.WaitForExit(20000));
            Assert.Equal(2, helper.ExitCode);
        }
        // An empty address and code with port 0 make the helper close the pipe without sending any
        // frame and exit with 1.
        using (var game = new Game("H||0|", Environment.ProcessId))
        {
            Assert.Null(Next(game));
            Assert.Equal(1, Exit(game));
        }
    }

    [Fact]
    public void HostSendsA64ByteInvitationAndReportsATakenPort()
    {
        using (var host = new Game("H||47101|", Environment.ProcessId))
            Assert.Equal(64, Convert.FromBase64String(Host(host, 47101)).Length);
        // Holding the port makes the helper's listen fail, which it reports as a frame before
        // exiting with 0.
        var taken = new TcpListener(IPAddress.Any, 47102);
        taken.Start();
        try
        {
            using (var host = new Game("H||47102|", Environment.ProcessId))
            {
                Assert.Contains("is already in use", Next(host));
                Assert.Equal(0, Exit(host));
            }
        }
        finally { taken.Stop(); }
    }

    [Fact]
    public void JoinConnectsAndRelaysBothWays()
    {
        using (var host = new Game("H||47103|", Environment.ProcessId))
        using (var joiner = Connect(host, 47103))
        {
            host.Send("3 hello");
            Assert.Equal("3 hello", Next(joiner));
            joiner.Send("2 hi");
            Assert.Equal("2 hi", Next(host));
        }
    }

    [Fact]
    public void RelayEndsOnAFrameOverItsRoleLimitOrOfAnUnknownLocalType()
    {
        using (var host = new Game("H||47104|", Environment.ProcessId))
        using (var joiner = Connect(host, 47104))
        {
            // The host relays type 3 in the other test, but from the joiner even a one-byte body
            // is over its role's limit, so both sides end with 103.
            joiner.Send("3 x");
            Assert.Equal("103 Secure connection failed: Co-op message exceeds role limit", Next(host));
            Assert.StartsWith("103 ", Next(joiner));
        }
        using (var host = new Game("H||47105|", Environment.ProcessId))
        using (var joiner = Connect(host, 47105))
        {
            // A bare "7" sends an empty body; the joiner's own helper refuses the type as a local
            // frame.
            joiner.Send("7");
            Assert.Equal("103 Secure connection failed: Invalid local co-op frame", Next(joiner));
        }
    }

    [Fact]
    public void JoinRejectsAnIncompleteCodeAndAHostName()
    {
        // "AAAA" decodes to 3 bytes rather than 64.
        using (var joiner = new Game("J|127.0.0.1|47106|AAAA", Environment.ProcessId))
            Assert.Equal("103 Secure connection failed: Invitation must be the complete host code", Next(joiner));
        // The code has the full 64-byte length, so only the host name "localhost" can cause the
        // rejection.
        using (var joiner = new Game("J|localhost|47106|" + Convert.ToBase64String(new byte[64]), Environment.ProcessId))
            Assert.Equal("103 Secure connection failed: Enter a valid host IPv4 address", Next(joiner));
    }

    [Fact]
    public void HostRejectsAWrongTokenAndAFifthAttemptAndReopensWhenTheWinnerDrops()
    {
        using (var host = new Game("H||47107|", Environment.ProcessId))
        {
            string code = Host(host, 47107);
            var wrong = Convert.FromBase64String(code);
            // Flipping the low bit of the last byte keeps the length but changes the token.
            wrong[63] ^= 1;
            for (int attempt = 1; attempt <= 4; attempt++)
                using (var joiner = Join(47107, Convert.ToBase64String(wrong)))
                {
                    Assert.Equal("103 Secure connection failed: Host did not accept invitation", Next(joiner));
                    Assert.Equal("100 Rejected join: Invalid invitation", Next(host));
                }
            // After four rejected attempts, a fifth fails even with the correct code.
            using (var joiner = Join(47107, code))
                Assert.StartsWith("103 Secure connection failed: ", Next(joiner));
        }
        // A friend with the right token that drops at once. Its reset beats the acknowledgement on
        // most tries, and then the host must still admit the next friend.
        for (int port = 47110; port < 47120; port++)
            using (var host = new Game("H||" + port + "|", Environment.ProcessId))
            {
                string code = Host(host, port);
                using (var dropped = new TcpClient("127.0.0.1", port))
                using (var tls = new SslStream(dropped.GetStream(), false, delegate { return true; }))
                {
                    // The validation callback accepts any host certificate, so the test only needs
                    // TLS 1.2 and the server name to match.
                    tls.AuthenticateAsClient("AlienTrilogyCoop", null, SslProtocols.Tls12, false);
                    // Lingering on with zero time makes Close send a TCP reset instead of a normal
                    // close.
                    dropped.LingerState = new LingerOption(true, 0);
                    tls.Write(Convert.FromBase64String(code), 32, 32);
                    dropped.Client.Close();
                }
                // A 102 means the host accepted the friend before the reset arrived, so the loop
                // retries with a fresh host on the next port.
                if (Next(host).StartsWith("102 ")) continue;
                using (var joiner = Join(port, code))
                    Assert.StartsWith("102 ", Next(joiner));
                // One round where the reset won is enough.
                return;
            }
        // This is reached only when all ten ports, 47110 to 47119, ended with the host reporting
        // 102.
        Assert.Fail("every dropped friend was accepted before its reset arrived");
    }

    [Fact]
    public void HelperExitsWhenItsParentHasEnded()
    {
        // "sleep 3" ends after about 3 seconds, well inside Exit's 20 s limit, and the helper,
        // given that id, must then exit with 0.
        using (var parent = Process.Start("sleep", "3"))
        using (var host = new Game("H||47108|", parent.Id))
            Assert.Equal(0, Exit(host));
    }

    [Fact]
    public void TraceWritesALogBesideTheHelper()
    {
        string folder = Path.GetDirectoryName(Game.HelperPath);
        // Removing old logs lets Single find exactly the log from this run.
        foreach (string old in Directory.GetFiles(folder, "coop_transport_debug_*.log")) File.Delete(old);
        // Set before Game starts the helper so the child process inherits it, and cleared in
        // finally so other tests run without tracing.
        Environment.SetEnvironmentVariable("TRILOGY_COOP_TRACE", "1");
        try
        {
            using (var host = new Game("H||47109|", Environment.ProcessId)) Host(host, 47109);
        }
        finally { Environment.SetEnvironmentVariable("TRILOGY_COOP_TRACE", null); }
        string log = File.ReadAllText(Directory.GetFiles(folder, "coop_transport_debug_*.log").Single());
        // The log must record reading the configuration frame (200) and writing the invitation
        // (101).
        Assert.Contains("read done NamedPipeClientStream type=200", log);
        Assert.Contains("write done NamedPipeClientStream type=101", log);
    }
}
