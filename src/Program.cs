/*
 * Starts a desktop player through a Velopack-updated launcher and then watches over the player's
 * window. Main registers the crash and exit handlers, rotates the log and runs the Velopack
 * startup hooks. It then takes a named mutex so only one launcher runs, and checks the update feed
 * for at most 25 seconds; when an update is found it shows a progress dialog, then applies the
 * update and restarts, and in every other case it goes on to start the player executable. While
 * the player runs, the main thread polls every 50 ms: it reapplies the launcher's title and icon,
 * watches for Escape and pumps messages. A loopback TCP listener answers minimal HTTP requests
 * whose paths toggle borderless fullscreen on the player's window, and the static fullscreen
 * fields shared between those handler tasks and the main loop are guarded by FullscreenStateLock.
 * Brand values come once from a JSON file beside the player, and update progress is written as a
 * JSON snapshot for the player to read.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Velopack;
using Velopack.Exceptions;

namespace MelteRa.Player.Launcher;

internal static class Program
{
    /// <summary>
    /// Branding values for one build of the launcher; LoadBrandConfig fills them from
    /// desktop_launcher_config.json and falls back to defaults field by field.
    /// </summary>
    private sealed record LauncherBrandConfig(
        string ProductName,
        string UpdateFeed,
        string MutexId,
        string LogFolder,
        string PlayerExe,
        string Channel);

    /// <summary>
    /// Static initializers run in textual order, so Brand is loaded before LogDirectory and
    /// LogFile, which both read it.
    /// </summary>
    private static readonly LauncherBrandConfig Brand = LoadBrandConfig();
    private static string ProductName => Brand.ProductName;
    private static string UpdateFeed => Brand.UpdateFeed;
    /// <summary>
    /// Resolves to LocalApplicationData\&lt;LogFolder&gt;\Logs; LogFolder has been reduced by
    /// SanitizePathSegment to a single path segment.
    /// </summary>
    private static readonly string LogDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Brand.LogFolder,
        "Logs");
    private static readonly string LogFile = Path.Combine(LogDirectory, "velopack-launcher.log");
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes; RotateLogIfNeeded archives the log once it reaches this
    /// size.
    /// </summary>
    private const long MaxLogBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Cancelled by Ctrl+C or ApplicationExit; it limits the update check and ends the accept loop
    /// of the fullscreen bridge.
    /// </summary>
    private static readonly CancellationTokenSource Shutdown = new();
    /// <summary>
    /// Kept in a static field so the mutex stays owned for the whole life of the launcher.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    /// <summary>
    /// WinForms dialogs and message boxes shown from the main thread need a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Runs first because SetUnhandledExceptionMode must be called before any form exists, and
        // so that failures in the later steps get logged.
        ConfigureLifecycleGuards();
        RotateLogIfNeeded();

        // Velopack's startup handling runs before the mutex and the update check, so its own
        // startup work happens ahead of any launcher logic.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(true)
            .Run();

        // initiallyOwned is true, so the first launcher in the session owns the mutex; any later
        // launcher gets firstInstance = false.
        _singleInstanceMutex = new Mutex(true, Brand.MutexId, out var firstInstance);
        if (!firstInstance)
        {
            Log("Uma segunda instância do launcher foi bloqueada.");
            // A second launcher exits with 0 without checking for updates or starting the player.
            return 0;
        }

        try
        {
            // Blocks the STA thread until the whole run ends. No form exists before the first
            // await, so no synchronization context is captured and the continuations run on pool
            // threads instead of deadlocking here.
            return RunApplicationAsync(args, Shutdown.Token).GetAwaiter().GetResult();
        }
        finally
        {
            // Errors from releasing are swallowed so Dispose still runs.
            try { _singleInstanceMutex.ReleaseMutex(); } catch { }
            _singleInstanceMutex.Dispose();
        }
    }

    /// <summary>
    /// Returns the process exit code: 0 after an update restart, 1 for an unhandled failure, the
    /// codes from LaunchLegacyPlayer, or the player's own exit code.
    /// </summary>
    private static async Task<int> RunApplicationAsync(string[] args, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(LogDirectory);
        try
        {
            var currentVersion = CurrentVersion;
            Log($"Launcher {currentVersion} iniciado.");
            // The status snapshot is written before the check so the player sees the "checking"
            // state right away.
            WriteUpdateStatus("checking", "Verificando atualizações...", currentVersion);

            // The flag is matched case-insensitively, so "--SKIP-UPDATE" also bypasses the check.
            if (!args.Contains("--skip-update", StringComparer.OrdinalIgnoreCase))
                if (await TryUpdateAsync(cancellationToken))
                    return 0;

            // Reached when the check is skipped or TryUpdateAsync returned false for any reason,
            // including errors.
            return LaunchLegacyPlayer(args);
        }
        catch (Exception ex)
        {
            // TryUpdateAsync and WriteUpdateStatus catch their own errors, so failures from
            // starting or supervising the player are what reach this handler.
            Log("Falha não tratada: " + ex);
            MessageBox.Show(
                $"Não foi possível iniciar o {ProductName}. Consulte o log em:\n{LogFile}",
                ProductName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }

    // Devolve `true` somente quando uma atualização foi baixada e o aplicativo será reiniciado.
    // Timeout, erro transitório e ausência de internet devem continuar para o Player instalado.
    private static async Task<bool> TryUpdateAsync(CancellationToken cancellationToken)
    {
        // Stays null until an update is found, so the finally block only closes a form that was
        // actually created.
        UpdateProgressForm? progressForm = null;
        try
        {
            // On a run that is not a Velopack install, the manager's calls throw
            // NotInstalledException, which is treated below as portable mode.
            var updateManager = new UpdateManager(UpdateFeed);

            // Linked token: either Shutdown or the 25-second timer cancels the wait.
            using var checkCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            checkCancellation.CancelAfter(TimeSpan.FromSeconds(25));

            Log("Consultando atualizações em " + UpdateFeed);
            // WaitAsync ends only the wait, not the check itself. A timeout or a shutdown both
            // raise OperationCanceledException and land in the same catch.
            var update = await updateManager.CheckForUpdatesAsync()
                .WaitAsync(checkCancellation.Token);

            // A null result means the feed has nothing newer than the installed version.
            if (update is null)
            {
                Log("Nenhuma atualização disponível.");
                WriteUpdateStatus("updated", "Aplicativo atualizado", CurrentVersion);
                return false;
            }

            // The target release's version labels the dialog, the log lines and the snapshot.
            string versionText = update.TargetFullRelease.Version.ToString();
            Log("Atualização disponível: " + versionText);
            WriteUpdateStatus("available", "Nova versão " + versionText + " encontrada", CurrentVersion, versionText);

            // Created on whatever thread resumed after the await, which makes that thread the
            // owner of the form's handle.
            progressForm = new UpdateProgressForm(versionText);
            progressForm.Show();
            progressForm.Refresh();

            // Starting at -10 lets the first report pass the check, because 0 >= -10 + 10.
            int lastLoggedProgress = -10;
            // The form belongs to this thread, a pool thread since the first await, and no message
            // loop pumps it. The callback can run off it: SetProgress marshals itself through
            // BeginInvoke, and the loop below pumps the form's messages until the download ends.
            var download = updateManager.DownloadUpdatesAsync(update, progress =>
            {
                progressForm.SetProgress(progress);
                // Pumps the message queue of whichever thread runs the callback.
                Application.DoEvents();

                // Usa marcos serializados, nunca `Progress<int>`, para não publicar dois relatórios
                // no mesmo percentual (100, 100, 100...) entre o download paralelo e a thread de UI.
                if (progress >= lastLoggedProgress + 10 || progress == 100)
                {
                    // Example: reports of 0, 4, 10, 17 and 20 log 0, 10 and 20, since each later
                    // one must reach the last logged value plus 10; a report of 100 always logs.
                    lastLoggedProgress = progress;
                    Log($"Download: {progress}%");
                    WriteUpdateStatus("downloading", $"Baixando atualização... {progress}%", CurrentVersion, versionText, progress);
                }
            }, cancellationToken);
            // Blocks this pool thread and pumps the form's messages every 15 ms, which is where
            // the BeginInvoke calls posted by SetProgress actually run.
            while (!download.IsCompleted) { Application.DoEvents(); Thread.Sleep(15); }
            // The task has already finished; awaiting it rethrows its failure, for example
            // ChecksumFailedException, into the catches below.
            await download;

            // Called on the form's own thread, so it updates directly; the DoEvents after it
            // paints the new text.
            progressForm.SetApplying();
            Application.DoEvents();
            Log("Download concluído. Aplicando atualização e reiniciando.");
            WriteUpdateStatus("installing", "Instalando atualização e reiniciando...", CurrentVersion, versionText, 100);
            // Returning true stops RunApplicationAsync from starting the player, so only the
            // updated version gets launched.
            updateManager.ApplyUpdatesAndRestart(update.TargetFullRelease);
            return true;
        }
        catch (NotInstalledException)
        {
            // A portable or development copy skips updating and opens the installed player as
            // usual.
            Log("Execução portátil/desenvolvimento: atualização ignorada.");
            WriteUpdateStatus("portable", "Modo portátil: atualização automática indisponível", CurrentVersion);
            return false;
        }
        catch (ChecksumFailedException ex)
        {
            // The user is warned, but false is still returned, so the installed player opens
            // anyway.
            Log("Falha de integridade do pacote Velopack: " + ex.Message);
            WriteUpdateStatus("error", "Falha na verificação de integridade", CurrentVersion);
            MessageBox.Show(
                "A atualização foi baixada, mas falhou na verificação de integridade.",
                ProductName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }
        catch (OperationCanceledException)
        {
            // Also reached when Shutdown cancels the check, not only after the 25 seconds run out.
            Log("A consulta do feed excedeu 25 segundos; abrindo o Player sem atualizar.");
            WriteUpdateStatus("timeout", "Servidor demorou para responder; nova tentativa na próxima abertura", CurrentVersion);
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure, such as a network error, is logged in full and does not block the
            // player.
            Log("Atualização indisponível; abrindo o Player. Detalhe: " + ex);
            WriteUpdateStatus("error", "Não foi possível verificar atualizações", CurrentVersion);
            return false;
        }
        finally
        {
            // Close errors are swallowed so that Dispose still runs.
            try { progressForm?.Close(); } catch { }
            progressForm?.Dispose();
        }
    }

    /// <summary>
    /// Writes update_status.json under player\app beside the launcher. The status values used are
    /// checking, updated, available, downloading, installing, portable, timeout and error;
    /// availableVersion and progress are serialized as JSON null when they are not given.
    /// </summary>
    private static void WriteUpdateStatus(string status, string message, string currentVersion, string? availableVersion = null, int? progress = null)
    {
        // O painel de diagnóstico do Windows pode executar uma cópia somente leitura de `Program Files`.
        // O Player continua abrindo normalmente nesse cenário; apenas o snapshot temporário de update é omitido.
        try
        {
            string statusDirectory = Path.Combine(AppContext.BaseDirectory, "player", "app");
            Directory.CreateDirectory(statusDirectory);
            string statusPath = Path.Combine(statusDirectory, "update_status.json");
            // Property names of the anonymous type become the JSON keys exactly as written.
            var snapshot = new
            {
                status,
                message,
                currentVersion,
                availableVersion,
                progress,
                updatedAt = DateTimeOffset.Now.ToString("O"),
                channel = Brand.Channel,
                feed = UpdateFeed
            };
            // Writes to a .tmp file and then moves it over the target, so update_status.json is
            // replaced in one rename instead of being rewritten in place.
            string tempPath = statusPath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            File.Move(tempPath, statusPath, overwrite: true);
        }
        catch (Exception ex)
        {
            Log("Não foi possível gravar o status da atualização: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns 2 when the executable is missing, 3 when no process comes back, 4 when the player
    /// exits during the 12-second start window, and otherwise the player's exit code.
    /// </summary>
    private static int LaunchLegacyPlayer(string[] args)
    {
        // PlayerExe is only a file name (LoadBrandConfig applies Path.GetFileName), so the
        // executable always sits directly in the player folder.
        string exePath = Path.Combine(AppContext.BaseDirectory, "player", Brand.PlayerExe);
        if (!File.Exists(exePath))
        {
            Log("Executável legado não encontrado: " + exePath);
            MessageBox.Show(
                $"O arquivo principal do {ProductName} não foi encontrado.",
                ProductName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 2;
        }

        // Mantém a inicialização nativa do player. O `--skip-update` é consumido apenas pelo launcher.
        var playerArgs = args.Where(static a => !a.Equals("--skip-update", StringComparison.OrdinalIgnoreCase));
        // With UseShellExecute false the executable starts directly and ArgumentList quotes each
        // argument on its own; the working directory is the player folder.
        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = Path.GetDirectoryName(exePath)!,
            UseShellExecute = false
        };

        foreach (var arg in playerArgs)
            startInfo.ArgumentList.Add(arg);

        var process = Process.Start(startInfo);
        // Shared with the bridge handlers and PlayerTopLevelWindows, which read it from other
        // threads.
        _playerProcess = process;
        StartFullscreenBridge();
        // Process.Start returns null when no new process was started.
        if (process is null)
        {
            Log("O Windows não retornou um processo válido ao iniciar o Player.");
            return 3;
        }

        Log($"Player iniciado. PID={process.Id}. Mantendo inicialização original WR Vision.");

        try
        {
            // ApplyNativeWindowBrand waits up to about 8 s for a main window; when it returns
            // IntPtr.Zero, FitInitialWindowToWorkingArea does nothing.
            FitInitialWindowToWorkingArea(ApplyNativeWindowBrand(process));
            // The 12-second window starts after the branding wait, so a player that exits within
            // up to about 20 s of launch counts as a failed start.
            if (process.WaitForExit(12000))
            {
                int exitCode = process.ExitCode;
                Log($"FALHA DE INICIALIZAÇÃO: o Player encerrou antes de 12 segundos. ExitCode={exitCode}.");
                MessageBox.Show(
                    $"O {ProductName} fechou durante a inicialização.\n\n" +
                    $"Código de saída: {exitCode}\n" +
                    $"Log: {LogFile}",
                    ProductName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 4;
            }

            Log("Player permaneceu ativo após a janela de segurança inicial. Mantendo identidade nativa WR Vision.");
            // Each pass waits up to 50 ms, so Escape and the window branding are checked about 20
            // times a second until the player exits.
            while (!process.WaitForExit(50))
            {
                PollNativeFullscreenEscape();
                EnsureNativeWindowBrand(process);
                Application.DoEvents();
            }
            int code = process.ExitCode;
            Log($"Player encerrado normalmente. ExitCode={code}.");
            return code;
        }
        finally
        {
            // Runs on both the early return 4 and the normal exit.
            process.Dispose();
        }
    }

    /// <summary>
    /// SW_RESTORE first leaves any minimized or maximized state, then the window is sized to the
    /// monitor's working area, which leaves out the taskbar. It is not made topmost and not
    /// activated, and SWP_FRAMECHANGED makes the frame recalculate.
    /// </summary>
    private static void FitInitialWindowToWorkingArea(IntPtr handle)
    {
        if (handle == IntPtr.Zero) return;
        try
        {
            Rectangle workingArea = Screen.FromHandle(handle).WorkingArea;
            ShowWindow(handle, SW_RESTORE);
            SetWindowPos(handle, HWND_NOTOPMOST, workingArea.Left, workingArea.Top, workingArea.Width, workingArea.Height, SWP_FRAMECHANGED | SWP_NOACTIVATE);
            Log($"Janela inicial ajustada a area util do monitor: {workingArea.Left},{workingArea.Top},{workingArea.Width}x{workingArea.Height}.");
        }
        catch (Exception ex)
        {
            Log("Nao foi possivel ajustar a janela inicial ao monitor: " + ex.Message);
        }
    }

    /// <summary>
    /// The icon comes from the launcher's own executable and is cached in _windowBrandIcon. The
    /// method returns the window it branded, or IntPtr.Zero when no window appeared or a call
    /// failed.
    /// </summary>
    private static IntPtr ApplyNativeWindowBrand(Process process, bool hideDuringStartup = false)
    {
        try
        {
            _windowBrandIcon ??= Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            IntPtr handle = IntPtr.Zero;
            // Up to 80 tries 100 ms apart, about 8 s, and it stops early if the player exits.
            for (int attempt = 0; attempt < 80 && !process.HasExited; attempt++)
            {
                // Refresh is needed because Process caches MainWindowHandle after the first read.
                process.Refresh();
                handle = process.MainWindowHandle;
                if (handle != IntPtr.Zero) break;
                Thread.Sleep(100);
            }
            if (handle == IntPtr.Zero)
            {
                Log("Janela principal ainda não disponível para aplicar a identidade nativa.");
                return IntPtr.Zero;
            }

            if (hideDuringStartup)
                ShowWindow(handle, SW_HIDE);

            SetWindowText(handle, ProductName);
            if (_windowBrandIcon is not null)
            {
                // WM_SETICON is sent for both the large and the small icon, so the caption and the
                // taskbar both show the launcher's icon.
                SendMessage(handle, WM_SETICON, ICON_BIG, _windowBrandIcon.Handle);
                SendMessage(handle, WM_SETICON, ICON_SMALL, _windowBrandIcon.Handle);
            }

            Log($"Identidade nativa aplicada à janela: {ProductName}.");
            return handle;
        }
        catch (Exception ex)
        {
            Log("Não foi possível aplicar a identidade nativa da janela: " + ex.Message);
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Lists the visible top-level windows whose owning PID is the player's; the list is empty when
    /// there is no player or it has exited. Windows of other processes started by the player are
    /// not included.
    /// </summary>
    private static List<IntPtr> PlayerTopLevelWindows()
    {
        var result = new List<IntPtr>();
        var process = _playerProcess;
        if (process is null || process.HasExited) return result;
        uint pid = (uint)process.Id;
        // EnumWindows calls the lambda synchronously and returning true keeps the enumeration
        // going, so the list is complete when the call returns.
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out uint windowPid);
            if (windowPid == pid && IsWindowVisible(h)) result.Add(h);
            return true;
        }, IntPtr.Zero);
        return result;
    }

    /// <summary>
    /// Prefers the foreground window if it belongs to the player; otherwise it picks the largest by
    /// area. Example: 800x600 (480,000) against 1920x1080 (2,073,600) picks the second.
    /// </summary>
    private static IntPtr BestPlayerWindow()
    {
        var windows = PlayerTopLevelWindows();
        if (windows.Count == 0) return IntPtr.Zero;
        IntPtr foreground = GetForegroundWindow();
        if (windows.Contains(foreground)) return foreground;
        // Starting at -1 lets even a zero-area window win, and windows[0] is used if GetWindowRect
        // fails for all of them.
        long best = -1;
        IntPtr bestHandle = windows[0];
        foreach (var h in windows)
        {
            if (GetWindowRect(h, out RECT r))
            {
                // Negative sizes are clamped to 0 and the product is taken in long, so large
                // rectangles cannot overflow int.
                long area = (long)Math.Max(0, r.Right - r.Left) * Math.Max(0, r.Bottom - r.Top);
                if (area > best) { best = area; bestHandle = h; }
            }
        }
        return bestHandle;
    }

    /// <summary>
    /// Listens on the loopback address at port 18765. If binding fails, for example because the
    /// port is taken, the failure is only logged and the player runs without the bridge.
    /// </summary>
    private static void StartFullscreenBridge()
    {
        try
        {
            _fullscreenBridge = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 18765);
            _fullscreenBridge.Start();
            _ = Task.Run(async () =>
            {
                while (!Shutdown.IsCancellationRequested)
                {
                    System.Net.Sockets.TcpClient client;
                    // WaitAsync makes a pending accept end when Shutdown is cancelled; that
                    // exception, like any accept failure, ends the loop.
                    try { client = await _fullscreenBridge.AcceptTcpClientAsync().WaitAsync(Shutdown.Token); }
                    catch { break; }
                    // Each connection is handled on its own task, so a slow client does not hold
                    // up the accept loop.
                    _ = Task.Run(() => HandleFullscreenBridgeClient(client));
                }
            });
            Log("Bridge nativo de fullscreen ativo em loopback.");
        }
        catch (Exception ex)
        {
            Log("Não foi possível iniciar bridge de fullscreen: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads just enough HTTP/1.1 to get a method, a path and the headers, and never reads a body.
    /// Every request gets a reply and then the connection is closed.
    /// </summary>
    private static void HandleFullscreenBridgeClient(System.Net.Sockets.TcpClient client)
    {
        using (client)
        {
            try
            {
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                // Example: "POST /enter HTTP/1.1" gives method POST and path /enter. An empty
                // request line gives method "" and path "/", which falls through to a plain 200
                // with no action.
                string requestLine = reader.ReadLine() ?? "";
                string method = requestLine.Split(' ').FirstOrDefault() ?? "GET";
                string path = requestLine.Split(' ').Skip(1).FirstOrDefault() ?? "/";
                int contentLength = 0;
                string? line;
                // Headers are read until the blank line or the end of the stream.
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(line.Split(':', 2)[1].Trim(), out contentLength);
                }
                // A CORS preflight is answered with 204 and permissive headers, including
                // Private-Network, and changes no window.
                if (method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    byte[] noContent = Encoding.ASCII.GetBytes(
                        "HTTP/1.1 204 No Content\r\n" +
                        "Access-Control-Allow-Origin: *\r\n" +
                        "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                        "Access-Control-Allow-Headers: Content-Type, Accept\r\n" +
                        "Access-Control-Allow-Private-Network: true\r\n" +
                        "Content-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(noContent);
                    return;
                }
                // Any other method acts on the path prefix alone, so "/enter?x" also enters; an
                // unknown path or a missing player still gets "200 ok".
                var process = _playerProcess;
                if (process is not null && !process.HasExited)
                {
                    process.Refresh();
                    IntPtr hwnd = BestPlayerWindow();
                    if (hwnd != IntPtr.Zero)
                    {
                        // Serializes enter and exit with the Escape poll on the main thread.
                        // Checking _nativeFullscreen inside the lock stops a repeated /enter from
                        // saving the window state again.
                        lock (FullscreenStateLock)
                        {
                            if (path.StartsWith("/enter", StringComparison.OrdinalIgnoreCase))
                            { if (!_nativeFullscreen) EnterNativeFullscreen(hwnd); }
                            else if (path.StartsWith("/exit", StringComparison.OrdinalIgnoreCase))
                            { if (_nativeFullscreen) ExitNativeFullscreen(hwnd); }
                        }
                    }
                }
                // The body "ok" is 2 bytes, which matches the Content-Length: 2 header.
                byte[] body = Encoding.UTF8.GetBytes("ok");
                byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nAccess-Control-Allow-Origin: *\r\nAccess-Control-Allow-Private-Network: true\r\nCache-Control: no-store\r\nContent-Length: 2\r\nConnection: close\r\n\r\n");
                stream.Write(response);
                stream.Write(body);
            }
            catch { }
        }
    }


    /// <summary>
    /// Turns the window into a borderless popup that covers the whole monitor, taskbar included,
    /// and keeps it topmost. EnsureNativeWindowBrand calls this again on every poll while
    /// fullscreen is on.
    /// </summary>
    private static void ForceNativeFullscreen(IntPtr handle)
    {
        if (handle == IntPtr.Zero) return;
        // Troca explícita do modo normal para fullscreen. Nunca retorna sem esta troca.
        ShowWindow(handle, SW_RESTORE);
        long style = GetWindowLongPtr(handle, GWL_STYLE).ToInt64();
        // Example: a style of WS_CAPTION | WS_SYSMENU | WS_THICKFRAME (0x00CC0000) clears to 0,
        // and OR-ing WS_POPUP gives 0x80000000.
        style &= ~(WS_CAPTION | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU);
        style |= WS_POPUP;
        SetWindowLongPtr(handle, GWL_STYLE, new IntPtr(style));
        int disableTransitions = 1;
        // Passes a 4-byte int of 1 through disableTransitions; any failure of the DWM call is
        // ignored.
        try { DwmSetWindowAttribute(handle, 3, ref disableTransitions, 4); } catch { }
        // Screen.FromHandle picks the monitor holding most of the window; Bounds is the full
        // monitor area, unlike WorkingArea.
        Rectangle monitor = Screen.FromHandle(handle).Bounds;
        // SWP_FRAMECHANGED makes Windows apply the style change that was just written.
        SetWindowPos(handle, HWND_TOPMOST, monitor.Left, monitor.Top, monitor.Width, monitor.Height, SWP_FRAMECHANGED);
        MoveWindow(handle, monitor.Left, monitor.Top, monitor.Width, monitor.Height, true);
        SetWindowPos(handle, HWND_TOPMOST, monitor.Left, monitor.Top, monitor.Width, monitor.Height, SWP_FRAMECHANGED);
        Log($"Fullscreen aplicado HWND={handle} monitor={monitor.Left},{monitor.Top},{monitor.Width}x{monitor.Height}.");
    }

    /// <summary>
    /// Records the window and its style only while fullscreen is off, so the stored style still has
    /// its frame. A zero style, which is what a failed read returns, does not replace an earlier
    /// capture.
    /// </summary>
    private static void CaptureNormalWindow(IntPtr handle)
    {
        if (handle == IntPtr.Zero || _nativeFullscreen) return;
        _mainWindowHandle = handle;
        IntPtr style = GetWindowLongPtr(handle, GWL_STYLE);
        if (style != IntPtr.Zero) _normalWindowStyle = style;
    }

    /// <summary>
    /// Saves the style, bounds and placement only on the switch into fullscreen, then forces
    /// fullscreen on the captured main window, or on the given handle when none was captured.
    /// </summary>
    private static void EnterNativeFullscreen(IntPtr handle)
    {
        try
        {
            if (_mainWindowHandle == IntPtr.Zero) CaptureNormalWindow(handle);
            IntPtr target = _mainWindowHandle != IntPtr.Zero ? _mainWindowHandle : handle;
            if (!_nativeFullscreen)
            {
                _fullscreenHandle = target;
                _savedStyle = _normalWindowStyle != IntPtr.Zero ? _normalWindowStyle : GetWindowLongPtr(target, GWL_STYLE);
                if (GetWindowRect(target, out RECT r)) _savedBounds = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
                // GetWindowPlacement requires length to be set to the structure size before the
                // call.
                _savedPlacement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
                _hasSavedPlacement = GetWindowPlacement(target, ref _savedPlacement);
                _nativeFullscreen = true;
                Log("Fullscreen nativo ativado na janela principal.");
            }
            ForceNativeFullscreen(target);
        }
        catch (Exception ex) { Log("Falha ao ativar fullscreen nativo: " + ex.Message); }
    }

    /// <summary>
    /// Target order: the captured main window, then the fullscreen window, then the argument. The
    /// flag is cleared first, the framed style is rebuilt and the window is sized to the working
    /// area without topmost.
    /// </summary>
    private static void ExitNativeFullscreen(IntPtr handle)
    {
        try
        {
            IntPtr target = _mainWindowHandle != IntPtr.Zero ? _mainWindowHandle : (_fullscreenHandle != IntPtr.Zero ? _fullscreenHandle : handle);
            if (target == IntPtr.Zero) return;
            _nativeFullscreen = false;
            // Prefers the style captured in normal mode and uses the style saved on entry only
            // when no normal style was captured.
            long style = (_normalWindowStyle != IntPtr.Zero ? _normalWindowStyle : _savedStyle).ToInt64();
            style &= ~WS_POPUP;
            style |= (WS_CAPTION | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU);
            SetWindowLongPtr(target, GWL_STYLE, new IntPtr(style));
            Rectangle workingArea = Screen.FromHandle(target).WorkingArea;
            // Não usa WindowState = normal: isso restaura o tamanho salvo antigo (800x600).
            SetWindowPos(target, HWND_NOTOPMOST, workingArea.Left, workingArea.Top, workingArea.Width, workingArea.Height, SWP_FRAMECHANGED);
            MoveWindow(target, workingArea.Left, workingArea.Top, workingArea.Width, workingArea.Height, true);
            SetWindowPos(target, HWND_NOTOPMOST, workingArea.Left, workingArea.Top, workingArea.Width, workingArea.Height, SWP_FRAMECHANGED);
            // The title is set again because EnsureNativeWindowBrand leaves it alone while
            // fullscreen is on.
            SetWindowText(target, ProductName);
            _fullscreenHandle = IntPtr.Zero;
            _hasSavedPlacement = false;
            Log($"Fullscreen encerrado; janela normal fixada na area util {workingArea.Left},{workingArea.Top},{workingArea.Width}x{workingArea.Height} sem transicao de WindowState.");
        }
        catch (Exception ex) { Log("Falha ao restaurar fullscreen nativo: " + ex.Message); }
    }

    private static void PollNativeFullscreenEscape()
    {
        // Escape going down (high bit of GetAsyncKeyState) while native fullscreen is on leaves it
        // as /exit does. Holding the key acts once.
        bool wasDown = _escapeWasDown;
        // Bit 0x8000 of the result means the key is down now. GetAsyncKeyState reads it whatever
        // window has the focus, so the comparison with the previous poll catches only the
        // up-to-down edge.
        _escapeWasDown = (GetAsyncKeyState(VK_ESCAPE) & 0x8000) != 0;
        if (_escapeWasDown && !wasDown)
            lock (FullscreenStateLock) { if (_nativeFullscreen) ExitNativeFullscreen(_fullscreenHandle); }
    }

    /// <summary>
    /// Runs on each 50 ms tick. While fullscreen is off it follows the player's best window and its
    /// style and sets the title; while fullscreen is on it forces fullscreen again. The icon is set
    /// on every tick.
    /// </summary>
    private static void EnsureNativeWindowBrand(Process process)
    {
        try
        {
            if (process.HasExited) return;
            process.Refresh();
            IntPtr playerWindow = BestPlayerWindow();
            if (playerWindow == IntPtr.Zero) return;
            if (!_nativeFullscreen)
                CaptureNormalWindow(playerWindow);
            // Reforça o fullscreen caso o estilo da janela seja reescrito após a troca.
            if (_nativeFullscreen) ForceNativeFullscreen(_mainWindowHandle != IntPtr.Zero ? _mainWindowHandle : playerWindow);
            IntPtr handle = _mainWindowHandle != IntPtr.Zero ? _mainWindowHandle : playerWindow;
            if (!_nativeFullscreen) SetWindowText(handle, ProductName);
            _windowBrandIcon ??= Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            if (_windowBrandIcon is not null)
            {
                SendMessage(handle, WM_SETICON, ICON_BIG, _windowBrandIcon.Handle);
                SendMessage(handle, WM_SETICON, ICON_SMALL, _windowBrandIcon.Handle);
            }
        }
        catch (Exception ex)
        {
            Log("Falha ao manter identidade nativa da janela: " + ex.Message);
        }
    }

    /// <summary>
    /// Win32 message, show-command, style and SetWindowPos values passed to the user32 calls below.
    /// </summary>
    private const uint WM_SETICON = 0x0080;
    private const int ICON_SMALL = 0, ICON_BIG = 1;
    private const int SW_HIDE = 0, SW_SHOW = 5, SW_MAXIMIZE = 3, SW_RESTORE = 9;
    private const uint WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101;
    private const int VK_ESCAPE = 0x1B;
    private const int GWL_STYLE = -16;
    /// <summary>
    /// Declared as long so that WS_POPUP (0x80000000) stays positive in the 64-bit style
    /// arithmetic.
    /// </summary>
    private const long WS_CAPTION = 0x00C00000L, WS_THICKFRAME = 0x00040000L, WS_MINIMIZEBOX = 0x00020000L, WS_MAXIMIZEBOX = 0x00010000L, WS_SYSMENU = 0x00080000L, WS_POPUP = 0x80000000L;
    private const uint SWP_FRAMECHANGED = 0x0020, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
    /// <summary>
    /// -1 and -2 are the special insert-after handles SetWindowPos uses for the topmost and
    /// not-topmost bands.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new(-1), HWND_NOTOPMOST = new(-2);
    private const string FullscreenMarker = "__WR_VISION_FULLSCREEN__";
    private static Icon? _windowBrandIcon;
    /// <summary>
    /// The window placed into fullscreen; ExitNativeFullscreen clears it.
    /// </summary>
    private static IntPtr _fullscreenHandle = IntPtr.Zero;
    /// <summary>
    /// The player window last captured while fullscreen was off; both enter and exit target it
    /// first.
    /// </summary>
    private static IntPtr _mainWindowHandle = IntPtr.Zero;
    /// <summary>
    /// The style captured in normal mode; ExitNativeFullscreen rebuilds the framed style from it.
    /// </summary>
    private static IntPtr _normalWindowStyle = IntPtr.Zero;
    /// <summary>
    /// True from EnterNativeFullscreen until ExitNativeFullscreen; the bridge and the Escape poll
    /// test it under FullscreenStateLock.
    /// </summary>
    private static bool _nativeFullscreen;
    private static IntPtr _savedStyle;
    private static Rectangle _savedBounds;
    private static WINDOWPLACEMENT _savedPlacement;
    private static bool _hasSavedPlacement;
    private static DateTime _ignoreFullscreenMarkerUntil = DateTime.MinValue;
    private static DateTime _restoreNormalUntil = DateTime.MinValue;
    /// <summary>
    /// Serializes fullscreen changes between the bridge handler tasks and the main thread.
    /// </summary>
    private static readonly object FullscreenStateLock = new();
    private static Process? _playerProcess;
    private static System.Net.Sockets.TcpListener? _fullscreenBridge;
    /// <summary>
    /// The Escape state from the previous poll, used for edge detection.
    /// </summary>
    private static bool _escapeWasDown;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetWindowText(IntPtr hWnd, string lpString);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, nint wParam, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
    /// <summary>
    /// 64-bit user32 exports GetWindowLongPtrW and SetWindowLongPtrW, while 32-bit only has
    /// GetWindowLong and SetWindowLong; the wrappers below choose one by IntPtr.Size.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)] private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "GetWindowLong")] private static extern IntPtr GetWindowLongPtr32(IntPtr hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)] private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int index, IntPtr value);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")] private static extern IntPtr SetWindowLongPtr32(IntPtr hWnd, int index, IntPtr value);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);
    [DllImport("dwmapi.dll", SetLastError = true)] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    /// <summary>
    /// The sequential layouts match the Win32 POINT and WINDOWPLACEMENT structures field for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct WINDOWPLACEMENT { public int length, flags, showCmd; public POINT ptMinPosition, ptMaxPosition; public RECT rcNormalPosition; }
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    /// <summary>
    /// An IntPtr.Size of 8 means a 64-bit process.
    /// </summary>
    private static IntPtr GetWindowLongPtr(IntPtr hWnd, int index) => IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, index) : GetWindowLongPtr32(hWnd, index);
    private static IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value) => IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, index, value) : SetWindowLongPtr32(hWnd, index, value);

    private static string CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "3.0.9";

    /// <summary>
    /// The field order Left, Top, Right, Bottom matches the Win32 RECT that GetWindowRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }


    /// <summary>
    /// Reads player\app\desktop_launcher_config.json and returns the defaults when it is missing.
    /// Any exception, including a rejected feed, throws away the whole file and returns all
    /// defaults, not just the bad field.
    /// </summary>
    private static LauncherBrandConfig LoadBrandConfig()
    {
        var defaultConfig = new LauncherBrandConfig(
            ProductName: "WR Vision Player",
            UpdateFeed: "https://updates.example/velopack/win",
            MutexId: @"Local\MelteRa.Player.VelopackLauncher",
            LogFolder: "MelteRa.Player",
            PlayerExe: "WR Vision Player.exe",
            Channel: "win");

        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "player", "app", "desktop_launcher_config.json");
            if (!File.Exists(path)) return defaultConfig;
            using var document = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
            var root = document.RootElement;
            // A property replaces the default only when it exists, is a JSON string and is not
            // blank; for example "productName": 42 or "" keeps the default.
            string Read(string name, string current) => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(element.GetString()) ? element.GetString()! : current;
            var feed = Read("updateFeed", defaultConfig.UpdateFeed);
            // Accepts an absolute https address, or any scheme on a loopback host; an http feed on
            // another host throws.
            if (!Uri.TryCreate(feed, UriKind.Absolute, out var feedUri) || (feedUri.Scheme != Uri.UriSchemeHttps && !feedUri.IsLoopback))
                throw new InvalidDataException("O feed de atualização deve usar HTTPS.");
            // GetFileName removes any directory part, so sub\p.exe becomes p.exe.
            var playerExe = Path.GetFileName(Read("playerExe", defaultConfig.PlayerExe));
            var logFolder = SanitizePathSegment(Read("logFolder", defaultConfig.LogFolder), defaultConfig.LogFolder);
            var mutexId = Read("mutexId", defaultConfig.MutexId);
            // A name without the Local\ prefix is replaced by the default, which keeps the mutex
            // in the session's namespace.
            if (!mutexId.StartsWith(@"Local\", StringComparison.OrdinalIgnoreCase)) mutexId = defaultConfig.MutexId;
            return defaultConfig with
            {
                ProductName = Read("productName", defaultConfig.ProductName).Trim(),
                UpdateFeed = feedUri.ToString().TrimEnd('/'),
                MutexId = mutexId,
                LogFolder = logFolder,
                PlayerExe = playerExe,
                Channel = SanitizePathSegment(Read("channel", defaultConfig.Channel), defaultConfig.Channel)
            };
        }
        catch (Exception ex)
        {
            try { Log("Configuração da marca inválida; usando padrão. " + ex.Message); } catch { }
            return defaultConfig;
        }
    }

    private static void ConfigureLifecycleGuards()
    {
        // CatchException sends exceptions from the UI thread to ThreadException instead of ending
        // the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += static (_, eventArgs) =>
            Log("Falha de UI capturada: " + eventArgs.Exception);
        AppDomain.CurrentDomain.UnhandledException += static (_, eventArgs) =>
            Log("Falha de processo capturada: " + eventArgs.ExceptionObject);
        TaskScheduler.UnobservedTaskException += static (_, eventArgs) =>
        {
            Log("Falha assíncrona observada: " + eventArgs.Exception);
            // Marking the exception observed stops the runtime from escalating it.
            eventArgs.SetObserved();
        };
        Console.CancelKeyPress += static (_, eventArgs) =>
        {
            // Setting Cancel keeps the process alive on Ctrl+C; cancelling Shutdown is what winds
            // things down instead.
            eventArgs.Cancel = true;
            Shutdown.Cancel();
            Log("Encerramento solicitado pelo sistema.");
        };
        Application.ApplicationExit += static (_, _) =>
        {
            if (!Shutdown.IsCancellationRequested)
                Shutdown.Cancel();
            Log("Ciclo de vida do launcher encerrado.");
        };
    }

    /// <summary>
    /// When the log reaches MaxLogBytes it is moved to ".1", replacing the previous archive, so at
    /// most one archive is kept. Example: 2,100,000 bytes is at least 2,097,152, so the log
    /// rotates.
    /// </summary>
    private static void RotateLogIfNeeded()
    {
        try
        {
            if (!File.Exists(LogFile) || new FileInfo(LogFile).Length < MaxLogBytes)
                return;

            string archive = LogFile + ".1";
            File.Move(LogFile, archive, overwrite: true);
        }
        catch
        {
            // O registro é auxiliar e nunca deve impedir abertura do aplicativo.
        }
    }

    /// <summary>
    /// Trims the value and removes invalid file-name characters, path separators among them, for
    /// example "My/Player" becomes "MyPlayer". When nothing is left, as with "///", the fallback is
    /// returned.
    /// </summary>
    private static string SanitizePathSegment(string value, string fallback)
    {
        string invalid = new(Path.GetInvalidFileNameChars());
        string safe = new(value.Trim().Where(ch => !invalid.Contains(ch)).ToArray());
        return string.IsNullOrWhiteSpace(safe) ? fallback : safe;
    }

    /// <summary>
    /// Returns the value unchanged unless it holds whitespace or a quote, and an empty value
    /// becomes "". Otherwise backslashes are doubled and quotes escaped, so a"b becomes "a\"b".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        if (string.IsNullOrEmpty(value)) return "\"\"";
        bool needsQuotes = value.Any(char.IsWhiteSpace) || value.Contains('"');
        if (!needsQuotes) return value;
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// A fixed 500x190 topmost dialog without a control box, so the user cannot close it while the
    /// download runs. Its methods post themselves to the owning thread when called from another
    /// one.
    /// </summary>
    private sealed class UpdateProgressForm : Form
    {
        private readonly Label _title;
        private readonly Label _status;
        private readonly ProgressBar _progress;

        public UpdateProgressForm(string targetVersion)
        {
            Text = "Atualização do " + Program.ProductName;
            Width = 500;
            Height = 190;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            TopMost = true;

            _title = new Label
            {
                Left = 24,
                Top = 22,
                Width = 435,
                Height = 28,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Text = "Baixando a versão " + targetVersion
            };

            _status = new Label
            {
                Left = 24,
                Top = 58,
                Width = 435,
                Height = 22,
                Font = new Font("Segoe UI", 9F),
                Text = "Preparando o download..."
            };

            // The range 0-100 matches the clamp in SetProgress.
            _progress = new ProgressBar
            {
                Left = 24,
                Top = 92,
                Width = 435,
                Height = 24,
                Minimum = 0,
                Maximum = 100,
                Style = ProgressBarStyle.Continuous
            };

            Controls.Add(_title);
            Controls.Add(_status);
            Controls.Add(_progress);
        }

        public void SetProgress(int value)
        {
            // BeginInvoke posts the call and returns at once; it runs when the owning thread pumps
            // messages, which is the loop in TryUpdateAsync.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetProgress(value)));
                return;
            }

            // Keeps Value inside Minimum and Maximum, which ProgressBar enforces; for example -5
            // becomes 0 and 130 becomes 100.
            int safeValue = Math.Clamp(value, 0, 100);
            _progress.Value = safeValue;
            _status.Text = $"Baixando atualização... {safeValue}%";
        }

        public void SetApplying()
        {
            if (InvokeRequired)
            {
                // The same marshaling as SetProgress.
                BeginInvoke(new Action(SetApplying));
                return;
            }

            _progress.Value = 100;
            _title.Text = "Atualização baixada";
            _status.Text = "Instalando e reiniciando o " + Program.ProductName + "...";
        }
    }

    /// <summary>
    /// Appends one line in the form "yyyy-MM-dd HH:mm:ss zzz | message" and creates the directory
    /// on each call. If the file is busy or any I/O fails, the line is silently dropped.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            File.AppendAllText(
                LogFile,
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} | {message}{Environment.NewLine}",
                Encoding.UTF8);
        }
        catch
        {
            // O registro nunca deve impedir a abertura do aplicativo.
        }
    }
}
