/*
 * Builds a throwaway copy of the launcher's installed layout for each test and drives the launcher
 * and the desktop from outside. A template built once per test process is copied into a fresh
 * folder under the temp directory. Tests then write a config, optionally serve a feed folder over
 * HTTP, start the launcher under the copy's mono, and read back the log, the status file and the
 * player run file. Desktop checks go through xdotool and xprop, and every external command goes
 * through Run. Stop and Dispose end processes by matching the copy's path in their command lines.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelteRa.Player.Launcher.Tests;

/// <summary>
/// A temporary copy of the installed layout that launch.sh lays out (root/Update.exe, root/current/),
/// with LocalApplicationData ($XDG_DATA_HOME) inside it. The launcher runs there as users start it, on
/// the Xvfb display of the test command. Dispose ends whatever still runs from the copy.
/// </summary>
internal sealed class Install : IDisposable
{
    /// <summary>
    /// Built at most once per test process, on first use. It walks up from the test binaries to the
    /// first folder holding launch.sh, then runs that script with LAYOUT_ONLY=1 to lay out the
    /// files in a folder named after the process id. Each Install copies this template instead of
    /// running the script again.
    /// </summary>
    private static readonly Lazy<string> Template = new(() =>
    {
        string repository = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, "launch.sh"))) repository = Path.GetDirectoryName(repository)!;
        string template = Path.Combine(Path.GetTempPath(), "launcher-layout-" + Environment.ProcessId);
        Run(Path.Combine(repository, "launch.sh"), [], true, ("LAYOUT_ONLY", "1"), ("LAUNCHER_ROOT", template));
        return template;
    });

    /// <summary>
    /// A random hex name gives each Install its own folder, so Stop can find this copy's processes
    /// by this path alone.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
    public string Current => Path.Combine(Root, "current");
    public string PlayerFolder => Path.Combine(Current, "player");
    public string PlayerRun => Path.Combine(PlayerFolder, "player-run.txt");
    public string UpdateCalls => Path.Combine(Root, "update-calls.txt");

    /// <summary>
    /// cp -r into a Root that does not exist yet makes Root itself the copy of the template. A
    /// config given here is written before any Start.
    /// </summary>
    public Install(object? config = null)
    {
        Run("cp", ["-r", Template.Value, Root]);
        if (config is not null) Config = config;
    }

    /// <summary>
    /// Write-only. It serializes the object with its property names as written, which the tests
    /// give in camelCase, over the launcher config in the player's app folder. Tests set it between
    /// runs to change the next Start's config.
    /// </summary>
    public object Config
    {
        set => File.WriteAllText(Path.Combine(PlayerFolder, "app", "desktop_launcher_config.json"), JsonSerializer.Serialize(value));
    }

    /// <summary>
    /// The path is under Root/data, which StartInMono exports as XDG_DATA_HOME. For example,
    /// LogPath("MarcaLogs") ends in data/MarcaLogs/Logs/velopack-launcher.log.
    /// </summary>
    public string LogPath(string logFolder = "MelteRa.Player") => Path.Combine(Root, "data", logFolder, "Logs", "velopack-launcher.log");

    /// <summary>
    /// Returns an empty string rather than throwing when no log was written, so a missing log fails
    /// a Contains check instead of crashing the test.
    /// </summary>
    public string Log(string logFolder = "MelteRa.Player") => File.Exists(LogPath(logFolder)) ? File.ReadAllText(LogPath(logFolder)) : "";

    /// <summary>
    /// Reparsed on each read, so it reflects the latest run. Reading it before the file exists
    /// throws.
    /// </summary>
    public JsonElement Status => JsonDocument.Parse(File.ReadAllText(Path.Combine(PlayerFolder, "app", "update_status.json"))).RootElement;

    public Process Start(params string[] args) => StartInMono("MelteRa.Player.Launcher.exe", args);

    /// <summary>Mono's named mutexes are per process: the mutex is held in the launcher's own mono process.</summary>
    public Process StartHoldingMutex(string mutexId)
    {
        // The helper takes the named mutex with initial ownership and then runs the launcher
        // assembly inside the same process, returning the launcher's exit code. The launcher
        // therefore finds its mutex already taken.
        File.WriteAllText(Path.Combine(Root, "hold.cs"),
            "class Hold { static int Main(string[] a) { using (new System.Threading.Mutex(true, a[0])) return System.AppDomain.CurrentDomain.ExecuteAssembly(a[1]); } }");
        // Compiled next to the launcher on each call, overwriting any earlier hold.exe.
        Run("mcs", ["-out:" + Path.Combine(Current, "hold.exe"), Path.Combine(Root, "hold.cs")]);
        return StartInMono("hold.exe", [mutexId, Path.Combine(Current, "MelteRa.Player.Launcher.exe")]);
    }

    private Process StartInMono(string program, string[] args)
    {
        // UseShellExecute must be false for the Environment change below to apply.
        var info = new ProcessStartInfo(Path.Combine(Current, "mono")) { UseShellExecute = false };
        // ArgumentList passes each entry as one argument, so "dois três" reaches the launcher with
        // its space intact.
        info.ArgumentList.Add(Path.Combine(Current, program));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        info.Environment["XDG_DATA_HOME"] = Path.Combine(Root, "data");
        return Process.Start(info)!;
    }

    /// <summary>Serves a feed folder on 127.0.0.1 with python3's http.server and returns its address.</summary>
    public string ServeFeed(params (string Name, byte[] Data)[] files)
    {
        // The feed lives under Root, so the server's --directory argument contains Root and Stop
        // ends the server with the rest.
        string folder = Directory.CreateDirectory(Path.Combine(Root, "feed")).FullName;
        foreach (var (name, data) in files) File.WriteAllBytes(Path.Combine(folder, name), data);
        int port = FreePort();
        Process.Start("python3", ["-m", "http.server", "--bind", "127.0.0.1", port.ToString(), "--directory", folder]);
        // Polls a TCP connect for up to 10 s until the server accepts connections.
        WaitFor(() => { try { using var client = new TcpClient("127.0.0.1", port); return true; } catch { return false; } }, 10);
        return $"http://127.0.0.1:{port}";
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port; it is read and released at once, so
        // nothing listens there afterwards. UpdateCheckWritesItsStatus relies on this to get a
        // refused connection.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A full Velopack package of MelteRa.Player and the releases file that offers it.</summary>
    public static (string Name, byte[] Data)[] Release(string version, bool wrongChecksum = false)
    {
        // leaveOpen keeps the MemoryStream usable. The archive must be disposed, by ending the
        // using block, before ToArray, so that the zip is complete.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var nuspec = new StreamWriter(archive.CreateEntry("MelteRa.Player.nuspec").Open()))
            nuspec.Write($"<package><metadata><id>MelteRa.Player</id><version>{version}</version><channel>win</channel><mainExe>MelteRa.Player.Launcher.exe</mainExe></metadata></package>");
        byte[] package = zip.ToArray();
        string name = $"MelteRa.Player-{version}-full.nupkg";
        // With wrongChecksum, the SHA256 is taken of the single byte 1 instead of the package.
        // Only that hash then disagrees with the file, while SHA1 and Size still match.
        string sha256 = Convert.ToHexString(SHA256.HashData(wrongChecksum ? [1] : package));
        // Lists one Full asset. The "win" in the file name returned below matches the channel
        // written in the nuspec.
        string releases = JsonSerializer.Serialize(new { Assets = new[] { new {
            PackageId = "MelteRa.Player", Version = version, Type = "Full", FileName = name,
            SHA1 = Convert.ToHexString(SHA1.HashData(package)), SHA256 = sha256, Size = package.Length } } });
        return [(name, package), ("releases.win.json", Encoding.UTF8.GetBytes(releases))];
    }

    /// <summary>Waits for the launcher's dialog, found by its title, and presses Return on it until it is gone.</summary>
    public static void DismissDialog(string title)
    {
        // ^title$ makes xdotool match the whole window name. check is false because xdotool search
        // exits non-zero when nothing matches.
        string[] Dialogs() => Run("xdotool", ["search", "--name", $"^{title}$"], false).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.True(WaitFor(() => Dialogs().Length > 0, 60), "nenhum diálogo " + title);
        // Each round presses Return on every matching window and then searches again, every 200 ms
        // for up to 20 s, so dialogs that stay or reappear get pressed again.
        Assert.True(WaitFor(() =>
        {
            foreach (string dialog in Dialogs()) Run("xdotool", ["windowfocus", dialog, "key", "Return"], false);
            return Dialogs().Length == 0;
        }, 20));
    }

    /// <summary>The player's top-level window once the launcher has given it the product name.</summary>
    public static string PlayerWindow(string productName)
    {
        string window = "";
        // The lambda stores xdotool's trimmed output in window on each poll, so after the wait
        // window holds the last id found.
        Assert.True(WaitFor(() => (window = Run("xdotool", ["search", "--name", $"^{productName}$"], false).Trim()) != "", 60));
        return window;
    }

    /// <summary>The window's position and size, and whether it keeps its decorations (_MOTIF_WM_HINTS).</summary>
    public static (string Bounds, bool Decorated) Frame(string window)
    {
        // getwindowgeometry --shell prints KEY=VALUE lines. X, Y, WIDTH and HEIGHT become a string
        // such as "0,0 1024x768", the form the tests compare with the screen.
        var geometry = Run("xdotool", ["getwindowgeometry", "--shell", window]).Split('\n').Where(line => line.Contains('=')).ToDictionary(line => line.Split('=')[0], line => line.Split('=')[1]);
        string hints = Run("xprop", ["-id", window, "_MOTIF_WM_HINTS"]);
        // xprop prints the hint values after " = ", separated by ", ", and index 2 is the third
        // value, the Motif decorations field. For example, "... = 0x2, 0x0, 0x0, 0x0, 0x0" gives
        // Decorated false.
        return ($"{geometry["X"]},{geometry["Y"]} {geometry["WIDTH"]}x{geometry["HEIGHT"]}", hints.Split(", ")[2] != "0x0");
    }

    public static int ExitCode(Process launcher)
    {
        // Fails the test after 60 s instead of hanging on a launcher that does not exit.
        Assert.True(launcher.WaitForExit(60000), "o launcher não terminou");
        return launcher.ExitCode;
    }

    /// <summary>A feed that accepts connections and never answers; Pending tells whether it was asked.</summary>
    public static TcpListener SilentFeed(out string address)
    {
        // Accept is not called here. The OS still completes connections into the backlog, so a
        // client connects and then waits for a reply, and Pending turns true once such a
        // connection is queued.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        return listener;
    }

    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        // The condition is checked once more after the deadline, so the result is its state at the
        // end. The condition is called repeatedly, which DismissDialog relies on to press keys
        // each round.
        var limit = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < limit) Thread.Sleep(200);
        return condition();
    }

    public static string Run(string file, string[] args, bool check = true, params (string Name, string Value)[] environment)
    {
        var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in environment) info.Environment[name] = value;
        using var process = Process.Start(info)!;
        // stderr is read asynchronously while stdout is read to the end, so a child that fills one
        // pipe cannot block while the other is being drained.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // check is false for commands whose non-zero exit is expected, such as pkill, pgrep, or an
        // xdotool search that finds nothing.
        if (check && process.ExitCode != 0) throw new InvalidOperationException($"{file} falhou: {error.Result}{output}");
        return output;
    }

    /// <summary>Ends the launcher, the player and the feed server started from this copy.</summary>
    public void Stop()
    {
        // pkill -f matches full command lines, so it ends every process started with a path under
        // Root. That covers the launcher and the hold helper through Current, and the feed server
        // through its --directory.
        Run("pkill", ["-f", Root], false);
        // pgrep prints nothing once no such process is left; the wait lasts up to 10 s.
        WaitFor(() => Run("pgrep", ["-f", Root], false) == "", 10);
    }

    public void Dispose()
    {
        // Processes are ended first, so none still runs out of the folder being deleted.
        Stop();
        Directory.Delete(Root, true);
    }
}
