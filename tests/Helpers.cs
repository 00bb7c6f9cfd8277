// The tests' helpers: the snapshot stand-in behind the test's own listener on 127.0.0.1, and the host example run in a
// game folder of its own, one action at a time.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BelreRix.Tests;

/// <summary>The snapshot stand-in, reached through the test's own listener: each request's query is recorded, and Odd
/// may answer a request itself (returning true) instead of the stand-in.</summary>
public sealed class Service : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly List<string> queries = new();

    public Service(SnapshotService map = null)
    {
        Map = map ?? new SnapshotService();
        // Port 0 lets the OS pick a free port. The probe is stopped at once so that the
        // HttpListener can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/valheim-snapshot.png";
        // The prefix is the root, so every path on the port reaches this listener, not only the
        // snapshot path in Url.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                // Each request runs on its own task, so an Odd that sleeps or disposes the service
                // never holds up accepting the next request.
                _ = Task.Run(() =>
                {
                    // The query is recorded before Odd runs, so requests that Odd answers itself
                    // are counted too.
                    lock (queries) queries.Add(context.Request.Url.Query);
                    if (!Odd(context)) Map.Respond(context);
                });
            }
        });
    }

    /// <summary>Replacing it is the service restarted with another map.</summary>
    public SnapshotService Map { get; set; }
    public Func<HttpListenerContext, bool> Odd { get; set; } = _ => false;
    public string Url { get; }

    public int Count(Func<string, bool> query)
    {
        lock (queries) return queries.Count(query);
    }

    /// <summary>
    /// Uri.Query is empty when the URL has none, so Overviews counts plain overview requests and
    /// Tiles counts requests naming a cell's x0.
    /// </summary>
    public int Overviews => Count(q => q == "");
    public int Tiles => Count(q => q.Contains("x0="));

    /// <summary>
    /// This always returns true, so an Odd can be written as "condition &amp;&amp; Reply(...)".
    /// Headers and status are set before the body is written.
    /// </summary>
    public static bool Reply(HttpListenerContext context, int status, byte[] body = null, params (string Name, string Value)[] headers)
    {
        foreach ((string name, string value) in headers) context.Response.AddHeader(name, value);
        context.Response.StatusCode = status;
        context.Response.OutputStream.Write(body ?? Array.Empty<byte>());
        context.Response.Close();
        return true;
    }

    public void Dispose() => listener.Close();
}

/// <summary>The host example in a game folder whose .cfg points Snapshot URL at the service (no download at startup
/// unless the settings say so).</summary>
public sealed class Game : IDisposable
{
    private readonly Process process;
    private readonly bool ownsFolder;

    public Game(string url, string settings = "", string folder = null)
    {
        // Only a folder made here is deleted on Dispose. A folder passed in is left to the caller,
        // so several sessions can share it.
        ownsFolder = folder == null;
        Folder = folder ?? Directory.CreateTempSubdirectory("belrerix-game").FullName;
        Directory.CreateDirectory(Path.GetDirectoryName(Config));
        // Extra settings follow the defaults. The tests repeat keys here and expect the later
        // value to take effect.
        File.WriteAllText(Config, $"[1 - General]\nSnapshot URL = {url}\nDownload Map Detail On Startup = false\n{settings}\n");
        // The folder above the test binaries names the build, e.g. bin/Debug/net10.0 gives Debug,
        // so the host is run from the same build.
        string build = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        string host = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../examples/Host/bin", build, "net10.0/Host.dll"));
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{host}\"")
        {
            WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        });
        Startup = ReadToPrompt();
    }

    public string Folder { get; }
    public string Config => Path.Combine(Folder, "BepInEx/config/com.landenex.cartographysnapshot.cfg");
    /// <summary>
    /// Single throws unless the cache holds exactly one folder.
    /// </summary>
    public string Cache => Directory.GetDirectories(Path.Combine(Folder, "BepInEx/cache/BelreRix")).Single();

    /// <summary>What the host printed up to its first prompt.</summary>
    public string Startup { get; }

    /// <summary>Runs one action; returns what the host printed for it.</summary>
    public string Do(string action)
    {
        process.StandardInput.WriteLine(action);
        return ReadToPrompt();
    }

    private string ReadToPrompt()
    {
        var text = new StringBuilder();
        var next = new char[1];
        // The prompt is "> " at the very start of the output or right after a newline. Reading one
        // character at a time never consumes anything past it.
        while (!(text.Length >= 2 && text[^2] == '>' && text[^1] == ' ' && (text.Length == 2 || text[^3] == '\n')))
        {
            Task<int> read = process.StandardOutput.ReadAsync(next, 0, 1);
            // The timeout is 60 s per character. A read of 0 means the host closed its output.
            if (!read.Wait(TimeSpan.FromSeconds(60)) || read.Result == 0) throw new Exception("The host stopped answering after:\n" + text);
            text.Append(next[0]);
        }
        return text.ToString();
    }

    public void Dispose()
    {
        process.StandardInput.WriteLine("quit");
        // The host gets 10 s to quit before it is killed, so the folder can still be deleted.
        if (!process.WaitForExit(10000)) process.Kill();
        if (ownsFolder) Directory.Delete(Folder, true);
    }
}
