// A stand-in for the game, not the game itself: it does only the game's part for the helper. It
// serves a named pipe, starts CoopSecureTransport (built beside it) with the pipe's name and a
// process id, sends the configuration frame, prints each frame that the helper sends as one line
// "TYPE TEXT" and sends each line typed on standard input, "TYPE TEXT", as one frame.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

public class Game : IDisposable
{
    const uint Magic = 0x504f4341;
    public static readonly string HelperPath = Path.Combine(AppContext.BaseDirectory, "CoopSecureTransport");
    readonly NamedPipeServerStream pipe;
    readonly Process helper;

    public Game(string configuration, int parent)
    {
        string name = "coop-" + Guid.NewGuid().ToString("N");
        pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        helper = Process.Start(HelperPath, new[] { name, parent.ToString() });
        pipe.WaitForConnection();
        Send("200 " + configuration);
    }

    /// <summary>
    /// Sends "TYPE TEXT" as one frame with the helper's 12-byte header: magic, type and body
    /// length in machine byte order. "TYPE" alone sends an empty body.
    /// </summary>
    public void Send(string line)
    {
        int space = line.IndexOf(' ');
        uint type = uint.Parse(space < 0 ? line : line.Substring(0, space));
        var body = Encoding.UTF8.GetBytes(space < 0 ? "" : line.Substring(space + 1));
        var data = new byte[12 + body.Length];
        BitConverter.GetBytes(Magic).CopyTo(data, 0);
        BitConverter.GetBytes(type).CopyTo(data, 4);
        BitConverter.GetBytes(body.Length).CopyTo(data, 8);
        body.CopyTo(data, 12);
        pipe.Write(data, 0, data.Length);
        pipe.Flush();
    }

    /// <summary>
    /// Returns the helper's next frame as "TYPE TEXT", or null once the helper has closed the pipe.
    /// </summary>
    public string Next()
    {
        var header = new byte[12];
        if (!Fill(header)) return null;
        var body = new byte[BitConverter.ToUInt32(header, 8)];
        if (!Fill(body)) return null;
        return BitConverter.ToUInt32(header, 4) + " " + Encoding.UTF8.GetString(body);
    }

    bool Fill(byte[] buffer)
    {
        for (int done = 0, read; done < buffer.Length; done += read)
            if ((read = pipe.Read(buffer, done, buffer.Length - done)) == 0) return false;
        return true;
    }

    /// <summary>Waits for the helper to end and returns its exit code.</summary>
    public int Exit()
    {
        helper.WaitForExit();
        return helper.ExitCode;
    }

    public void Dispose()
    {
        if (!helper.HasExited) helper.Kill();
        helper.WaitForExit();
        pipe.Dispose();
    }

    static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: Game role|ip|port|code"); return 2; }
        using (var game = new Game(args[0], Environment.ProcessId))
        {
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    try { game.Send(line); }
                    catch (Exception error) { Console.Error.WriteLine(error.Message); }
                }
            }) { IsBackground = true }.Start();
            string frame;
            while ((frame = game.Next()) != null) Console.WriteLine(frame);
            Console.WriteLine("exit " + game.Exit());
        }
        return 0;
    }
}
