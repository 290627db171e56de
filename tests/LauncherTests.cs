/*
 * Runs the launcher end to end, with one fresh Install per test, and checks it from outside
 * through the player run file, exit codes, dialogs, the log and update_status.json. The tests
 * cover argument passing, missing or short-lived players, rule-by-rule config reading,
 * update-check outcomes, the single-instance mutex and log rotation. They also cover the player
 * window's title, icon and fullscreen over the local bridge, and the download and handover of
 * updates to Update.exe.
 */
using System.Net;
using System.Text.RegularExpressions;
using static MelteRa.Player.Launcher.Tests.Install;

// The bridge's port 18765 is fixed and dialogs are found by their titles: one launcher at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelteRa.Player.Launcher.Tests;

public sealed class LauncherTests
{
    /// <summary>
    /// Expected both as the title of the launcher's dialogs and, with .exe added, as the player
    /// file name when the config leaves them unchanged.
    /// </summary>
    private const string DefaultProductName = "WR Vision Player";
    /// <summary>
    /// The tests hold this mutex through StartHoldingMutex so that the launcher sees a second
    /// instance.
    /// </summary>
    private const string DefaultMutexId = @"Local\MelteRa.Player.VelopackLauncher";

    [Fact]
    public void SkipUpdateStartsThePlayerWithTheOtherArgumentsInItsFolder()
    {
        // Any update request would show up as a pending connection, so the feed proves that
        // --skip-update skips the check.
        using var feed = SilentFeed(out string address);
        using var install = new Install(new { updateFeed = address });
        install.Start("um", "--skip-update", "dois três");
        Assert.True(WaitFor(() => File.Exists(install.PlayerRun), 30));
        // The player writes its working folder first and then its arguments. This checks the
        // folder, that --skip-update was removed, and that "dois três" stayed one argument.
        Assert.Equal([install.PlayerFolder, "um", "dois três"], File.ReadAllLines(install.PlayerRun));
        Assert.False(feed.Pending());
    }

    [Fact]
    public void MissingPlayerShowsAnErrorAndExitsWith2()
    {
        using var install = new Install();
        // Without the default player file, the launcher shows an error dialog titled with the
        // product name and exits with 2 once the dialog is dismissed.
        File.Delete(Path.Combine(install.PlayerFolder, DefaultProductName + ".exe"));
        var launcher = install.Start("--skip-update");
        DismissDialog(DefaultProductName);
        Assert.Equal(2, ExitCode(launcher));
        Assert.Contains("Executável legado não encontrado", install.Log());
    }

    [Fact]
    public void PlayerThatEndsWithin12SecondsIsAStartupFailure()
    {
        using var install = new Install();
        // The player exits after 1 s with code 3, inside the 12 s window. The launcher reports a
        // startup failure, exits with 4 and logs the player's code.
        var launcher = install.Start("--skip-update", "--exit-after=1", "--exit-code=3");
        DismissDialog(DefaultProductName);
        Assert.Equal(4, ExitCode(launcher));
        Assert.Contains("FALHA DE INICIALIZAÇÃO: o Player encerrou antes de 12 segundos. ExitCode=3.", install.Log());
    }

    [Fact]
    public void BrandConfigIsReadRuleByRule()
    {
        // Each value is malformed in its own way. The asserts show the rule for each: productName
        // is trimmed, the feed loses its trailing slash, playerExe keeps only its file name under
        // the player folder, logFolder and channel lose the slash, and the Global\ mutex falls
        // back to the default.
        using var install = new Install(new
        {
            productName = " Marca Teste ",
            updateFeed = "http://127.0.0.1:9/feed/",
            playerExe = "../outro/Outro Player.exe",
            logFolder = "Marca/Logs",
            channel = "be/ta",
            mutexId = @"Global\Outro"
        });
        var launcher = install.Start("--skip-update");
        DismissDialog("Marca Teste");
        Assert.Equal(2, ExitCode(launcher));
        Assert.Contains("Executável legado não encontrado: " + Path.Combine(install.PlayerFolder, "Outro Player.exe"), install.Log("MarcaLogs"));
        // update_status.json is written even by a --skip-update run that ends in the
        // missing-player error.
        Assert.Equal("http://127.0.0.1:9/feed", install.Status.GetProperty("feed").GetString());
        Assert.Equal("beta", install.Status.GetProperty("channel").GetString());

        // The mutexId outside Local\ gave way to the default one, which another launcher holds.
        Assert.Equal(0, ExitCode(install.StartHoldingMutex(DefaultMutexId)));
        Assert.Contains("Uma segunda instância do launcher foi bloqueada.", install.Log("MarcaLogs"));

        // An http feed off loopback sends the whole file back to the defaults.
        install.Config = new { productName = "Marca Teste", updateFeed = "http://updates.example/feed", logFolder = "Outra" };
        install.Start("--skip-update");
        Assert.True(WaitFor(() => File.Exists(install.PlayerRun), 30));
        // No folder is passed to Log, so the default log folder is read: logFolder "Outra" was
        // dropped with the rest of the file.
        Assert.Contains("Player iniciado", install.Log());
        Assert.Equal("https://updates.example/velopack/win", install.Status.GetProperty("feed").GetString());
    }

    [Fact]
    public void UpdateCheckWritesItsStatus()
    {
        using var install = new Install();
        // Each round rewrites the config, runs until the player starts, then ends the launcher and
        // player and deletes the run file. The player moves its temp file onto player-run.txt,
        // which fails if that file is still there, and the next wait would otherwise pass at once.
        string StatusUntilThePlayerStarts(string feed)
        {
            install.Config = new { updateFeed = feed };
            install.Start();
            Assert.True(WaitFor(() => File.Exists(install.PlayerRun), 60));
            install.Stop();
            File.Delete(install.PlayerRun);
            // The copied layout reports version 3.0.9 in every round, whatever the feed answered.
            Assert.Equal("3.0.9", install.Status.GetProperty("currentVersion").GetString());
            return install.Status.GetProperty("status").GetString()!;
        }

        // An empty Assets list offers nothing newer, which gives "updated".
        Assert.Equal("updated", StatusUntilThePlayerStarts(install.ServeFeed(("releases.win.json", "{\"Assets\":[]}"u8.ToArray()))));
        // Nothing listens on FreePort's port, so the connection is refused and the status is
        // "error".
        Assert.Equal("error", StatusUntilThePlayerStarts($"http://127.0.0.1:{FreePort()}"));
        using var silentFeed = SilentFeed(out string address);
        // The silent feed never answers, so the status is "timeout", and the player still starts
        // within 60 s.
        Assert.Equal("timeout", StatusUntilThePlayerStarts(address));
        // Without Update.exe in Root, the same silent feed gives "portable" instead of "timeout".
        File.Delete(Path.Combine(install.Root, "Update.exe"));
        Assert.Equal("portable", StatusUntilThePlayerStarts(address));
    }

    [Fact]
    public void SecondInstanceIsBlocked()
    {
        using var install = new Install();
        // The launcher inside the hold process finds the mutex taken, logs the block and exits 0
        // without starting the player.
        Assert.Equal(0, ExitCode(install.StartHoldingMutex(DefaultMutexId)));
        Assert.Contains("Uma segunda instância do launcher foi bloqueada.", install.Log());
        Assert.False(File.Exists(install.PlayerRun));
    }

    [Fact]
    public void LogOf2MiBIsMovedAsideAtStart()
    {
        using var install = new Install();
        Directory.CreateDirectory(Path.GetDirectoryName(install.LogPath())!);
        // 2 MiB is 2,097,152 bytes, all of them 'x'.
        File.WriteAllText(install.LogPath(), new string('x', 2 * 1024 * 1024));
        // A blocked run ends right after logging, which is enough to show the rotation that
        // happens at start.
        Assert.Equal(0, ExitCode(install.StartHoldingMutex(DefaultMutexId)));
        // The old log moves whole to .1, and the new log holds only this run's lines, with no x
        // among them.
        Assert.Equal(2 * 1024 * 1024, new FileInfo(install.LogPath() + ".1").Length);
        Assert.DoesNotContain("x", install.Log());
    }

    [Fact]
    public void PlayerThatStaysIsAwaitedAndItsExitCodeReturned()
    {
        using var install = new Install();
        // Under Mono the launcher waits about 8 s for a main window before its 12 s window starts.
        var launcher = install.Start("--skip-update", "--exit-after=24", "--exit-code=7");
        Assert.Equal(7, ExitCode(launcher));
        Assert.Contains("Player encerrado normalmente. ExitCode=7.", install.Log());
    }

    [Fact]
    public void PlayerWindowTakesTheProductNameAndTheIcon()
    {
        using var install = new Install(new { productName = "Marca Teste" });
        install.Start("--skip-update");
        string window = PlayerWindow("Marca Teste");
        // The title is read again a second after it first matched, so it must stay the product
        // name rather than only pass through it.
        Thread.Sleep(1000);
        Assert.Equal("Marca Teste", Run("xdotool", ["getwindowname", window]).Trim());
        // xprop lists each icon in _NET_WM_ICON with its size, and a 32 x 32 entry must be among
        // them.
        Assert.Contains("Icon (32 x 32)", Run("xprop", ["-id", window, "_NET_WM_ICON"]));
    }

    [Fact]
    public async Task FullscreenBridgeEntersAndLeavesNativeFullscreen()
    {
        using var install = new Install(new { productName = "Marca Teste" });
        install.Start("--skip-update");
        string window = PlayerWindow("Marca Teste");
        // getdisplaygeometry prints "WIDTH HEIGHT". For example, "1024 768" becomes "0,0
        // 1024x768", the Frame bounds of a window that fills the screen.
        string screen = "0,0 " + Run("xdotool", ["getdisplaygeometry"]).Trim().Replace(' ', 'x');
        using var bridge = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:18765") };

        // An OPTIONS preflight must get 204 with a wildcard origin and the private-network header
        // set to true.
        var preflight = await bridge.SendAsync(new HttpRequestMessage(HttpMethod.Options, "/enter"));
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        Assert.Equal("*", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("true", preflight.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
        // Before /enter the window is not yet full-screen and undecorated, so the later asserts
        // show a real change.
        Assert.NotEqual((screen, false), Frame(window));

        Assert.Equal("ok", await bridge.GetStringAsync("/enter"));
        Assert.Equal((screen, false), Frame(window));
        // A second /enter still answers ok but is not applied again: the activation line appears
        // only once in the log.
        Assert.Equal("ok", await bridge.GetStringAsync("/enter"));
        Assert.Single(Regex.Matches(install.Log(), "Fullscreen nativo ativado"));

        // Xvfb runs no window manager, so the working area is the whole screen.
        Assert.Equal("ok", await bridge.GetStringAsync("/exit"));
        Assert.Equal((screen, true), Frame(window));
        Assert.Equal("Marca Teste", Run("xdotool", ["getwindowname", window]).Trim());

        // An unknown path also answers ok and changes nothing. The frame stays as it was, and no
        // new activation is logged.
        Assert.Equal("ok", await bridge.GetStringAsync("/outro"));
        Assert.Equal((screen, true), Frame(window));
        Assert.Single(Regex.Matches(install.Log(), "Fullscreen nativo ativado"));
    }

    [Fact]
    public async Task EscapeLeavesNativeFullscreen()
    {
        using var install = new Install(new { productName = "Marca Teste" });
        install.Start("--skip-update");
        string window = PlayerWindow("Marca Teste");
        using var bridge = new HttpClient();
        await bridge.GetStringAsync("http://127.0.0.1:18765/enter");
        // Decorated false confirms that /enter took effect before the key is sent.
        Assert.False(Frame(window).Decorated);

        // Escape is held for 0.3 s between keydown and keyup. The frame is then polled for up to
        // 10 s until its decorations return.
        Run("xdotool", ["keydown", "Escape", "sleep", "0.3", "keyup", "Escape"]);
        Assert.True(WaitFor(() => Frame(window).Decorated, 10));
        Assert.Contains("Fullscreen encerrado", install.Log());
    }

    [Fact]
    public void AvailableUpdateIsDownloadedAndHandedToUpdateExe()
    {
        using var install = new Install();
        // 3.1.0 is newer than the layout's 3.0.9, so the launcher offers it, downloads it and
        // hands it over instead of starting the player.
        install.Config = new { updateFeed = install.ServeFeed(Release("3.1.0")) };
        var launcher = install.Start();
        Assert.Equal(0, ExitCode(launcher));
        // (.|\n)* lets each gap span lines, so the three log entries must appear in this order.
        Assert.Matches("Atualização disponível: 3.1.0(.|\n)*Download: 100%(.|\n)*Download concluído", install.Log());
        Assert.Equal("installing", install.Status.GetProperty("status").GetString());
        string package = Path.Combine(install.Root, "packages", "MelteRa.Player-3.1.0-full.nupkg");
        Assert.True(File.Exists(package));
        // update-calls.txt must begin with the apply command for the downloaded package, waiting
        // on the launcher's own process id.
        Assert.StartsWith($"apply --package {package} --waitPid {launcher.Id} ", File.ReadAllText(install.UpdateCalls));
        Assert.False(File.Exists(install.PlayerRun));
    }

    [Fact]
    public void ChecksumMismatchWarnsAndStartsThePlayer()
    {
        using var install = new Install();
        // Only the SHA256 in the releases file is wrong, so the download completes and then fails
        // verification.
        install.Config = new { updateFeed = install.ServeFeed(Release("3.1.0", wrongChecksum: true)) };
        install.Start();
        // A warning dialog comes first; once it is dismissed, the launcher still starts the
        // player.
        DismissDialog(DefaultProductName);
        Assert.True(WaitFor(() => File.Exists(install.PlayerRun), 30));
        Assert.Contains("Falha de integridade do pacote Velopack", install.Log());
        Assert.Equal("error", install.Status.GetProperty("status").GetString());
        Assert.Equal("Falha na verificação de integridade", install.Status.GetProperty("message").GetString());
    }

    [Fact]
    public void DownloadedPackageIsAppliedAtStart()
    {
        using var feed = SilentFeed(out string address);
        using var install = new Install(new { updateFeed = address });
        // Only the package is placed, in Root/packages, as if an earlier run had downloaded it.
        var (name, package) = Release("3.1.0")[0];
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(install.Root, "packages")).FullName, name), package);
        Assert.Equal(0, ExitCode(install.Start("um", "dois")));
        // The arguments given to the launcher, um and dois, follow the "--" at the end of the
        // apply command. Trim lets the $ anchor match the end.
        Assert.Matches($"^apply --package {Regex.Escape(Path.Combine(install.Root, "packages", name))} .* -- um dois$", File.ReadAllText(install.UpdateCalls).Trim());
        // While a downloaded package waits, the feed is not contacted and the player is not
        // started.
        Assert.False(feed.Pending());
        Assert.False(File.Exists(install.PlayerRun));
    }
}
