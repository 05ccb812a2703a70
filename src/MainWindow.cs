/*
 * Main launcher window: holds the state shared by the other partial files, loads settings and
 * player preferences, and drives install and update, launching, navigation and latency monitoring.
 * On load it starts a 60-second latency monitor and detects GPUs. It then updates the installed
 * clients, keeps a running one as is, or offers a download; with Remember set it can launch at
 * once. Updates pass through a one-at-a-time gate, with progress polled onto the UI, and a failure
 * turns Play into a retry. Each latency result feeds the chart, the history list, the home status
 * and the tray alert.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using BelraRex.Account;
using BelraRex.Core;
using BelraRex.Performance;

namespace BelraRex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Drives both the subserver and Counter-Strike refreshes every 30 seconds once LoadCommunity
    /// starts it.
    /// </summary>
    private readonly DispatcherTimer directoryTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private bool directoryStarted;
    private bool directoryBusy;
    private readonly TextBlock counterStrikeSidebar = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap };
    private bool queryingCounterStrike;
    private LauncherSession? accountSession;
    /// <summary>
    /// Shape of each entry in the /servers JSON array read by RefreshDirectory.
    /// </summary>
    private sealed record Subserver(int Id, string Name, bool Available, int[] Ports);
    private string performanceProfile = "Equilibrado";
    /// <summary>
    /// The progress poll interval for update runs, and the number of TCP samples per game-server
    /// measurement.
    /// </summary>
    private const int ProgressRefreshMilliseconds = 150, LatencySamples = 8;
    /// <summary>
    /// Cancelled when the window closes. MeasureServer treats null or cancelled as "stop
    /// measuring".
    /// </summary>
    private CancellationTokenSource? latencyCancellation;
    private DispatcherTimer? latencyTimer;
    /// <summary>
    /// Chart samples, capped at 120 by PlotLatency.
    /// </summary>
    private readonly Queue<double> latencyHistory = new();
    /// <summary>
    /// Prevents overlapping measurements and blocks target changes while one runs.
    /// </summary>
    private bool measuring;
    private GeneralPreferences general = GeneralPreferences.Load();
    private LauncherTray? tray;
    private bool exitRequested;
    private bool generalHooksRegistered;
    /// <summary>
    /// Null until the first game-server measurement, so the first result never raises an alert.
    /// </summary>
    private bool? lastServerOnline;
    private AccountProfile? profile;
    private Grid? headerOverlay;
    private DispatcherTimer? profileTimer;
    /// <summary>
    /// Null means the game server on its configured port; otherwise a public host measured on port
    /// 443.
    /// </summary>
    private string? networkHost;
    /// <summary>
    /// Measurement log lines, capped at 60 and shown newest first.
    /// </summary>
    private readonly Queue<string> networkRecords = new();
    private string root;
    private LauncherSettings settings;
    private readonly PlayerPreferences preferences;
    /// <summary>
    /// Used for update downloads. Redirects are off, the 20-minute timeout allows large files, and
    /// HTTP/2 is requested with fallback to lower versions.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(20), DefaultRequestVersion = HttpVersion.Version20, DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower };
    /// <summary>
    /// A count of 1 lets only one RefreshUpdates run at a time.
    /// </summary>
    private readonly SemaphoreSlim updateGate = new(1);
    private CancellationTokenSource? updateCancellation;
    private bool initialized;
    /// <summary>
    /// Set after a successful update or when a running client is found; PlayClick launches only
    /// when this is true.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Arguments of the last failed update, replayed by PlayClick; cleared after a success.
    /// </summary>
    private (bool Classic, bool Both)? failedUpdate;

    private void HomeSupport(object sender, RoutedEventArgs e) => OpenHelpLink(settings.SupportUrl);

    private void SelectClientClick(object sender, RoutedEventArgs e)
    {
        preferences.HasSelectedClient = true;
        RefreshPlayLabel();
    }

    /// <summary>
    /// True only when both the classic and the modern client pass the file check.
    /// </summary>
    private bool HasBothClients => IsClientInstalled(true) && IsClientInstalled(false);

    /// <summary>
    /// With both clients installed, this opens the library page. Otherwise it downloads both, first
    /// moving to the default folder when nothing is installed; if that move fails it stops.
    /// </summary>
    private async void HomePrimaryClick(object sender, RoutedEventArgs e)
    {
        if (HasBothClients)
        {
            NavClient.IsChecked = true;
            return;
        }
        if (!HasInstalledClient && !UseDefaultInstallation())
        {
            return;
        }
        await RefreshUpdates(both: true);
    }

    private bool HasInstalledClient => IsClientInstalled(true) || IsClientInstalled(false);
    /// <summary>
    /// A client counts as installed only when its configured executable and a Main.exe in the same
    /// folder both exist.
    /// </summary>
    private bool IsClientInstalled(bool classic)
    {
        string executable = settings.Executable(root, classic);
        return File.Exists(executable) && File.Exists(Path.Combine(Path.GetDirectoryName(executable)!, "Main.exe"));
    }
    private bool UseDefaultInstallation()
    {
        // If the launcher already runs from the default folder, nothing changes.
        if (InstallerLocation.IsDefaultDirectory(root))
        {
            return true;
        }
        try
        {
            // The default folder is prepared first. Then root and settings are switched to it, so
            // every later path resolves there.
            InstallerLocation.PrepareDefaultInstallation();
            root = InstallerLocation.DefaultDirectory;
            settings = LauncherSettings.Load(root);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            UpdateStatus.Text = "No se pudo preparar C:\\SYRIREN PROJECT. " + ex.Message;
        }
        return false;
    }
    private void ShowDownloadPrompt()
    {
        // Resets the bar and enables Play, so the next click starts the download.
        UpdateStatus.Text = "Instalación en C:\\SYRIREN PROJECT";
        UpdateBar.Value = 0;
        UpdatePercent.Text = "";
        Play.IsEnabled = true;
        RefreshPlayLabel(reset: true);
    }
    private void RefreshPlayLabel(bool reset = false)
    {
        HomePrimary.Content = HasBothClients ? "ELEGIR CLIENTE" : "DESCARGAR";
        // Tag holds the icon shown for each label.
        HomePrimary.Tag = HasBothClients ? "\uE82D" : "\uE896";
        // A pending retry or a running-client label survives routine refreshes; only a reset
        // replaces it.
        if (!reset && (Equals(Play.Content, "REINTENTAR") || Equals(Play.Content, "ABRIR OTRO CLIENTE"))) return;
        bool selectedInstalled = IsClientInstalled(Classic.IsChecked == true);

        // The order matters. Nothing installed gives DESCARGAR. No client chosen yet gives ELEGIR
        // CLIENTE. The chosen client installed gives JUGAR. Otherwise DESCARGAR, because only the
        // other client is present.
        Play.Content = !HasInstalledClient ? "DESCARGAR"
            : !preferences.HasSelectedClient ? "ELEGIR CLIENTE"
            : selectedInstalled ? "JUGAR" : "DESCARGAR";
    }

    private void Present(TextBlock label, Button action, bool classic)
    {
        bool installed = IsClientInstalled(classic);
        action.Content = installed ? "▶  JUGAR" : "DESCARGAR";
        label.Text = installed ? "✓  Instalado · archivos presentes" : "Pendiente de instalación";
        label.Foreground = new SolidColorBrush(installed ? Color.FromRgb(137, 203, 97) : Color.FromRgb(214, 171, 80));
    }

    private void NetworkTab(object sender, RoutedEventArgs e)
    {
        // The button Tag picks the section; a missing or unknown tag hides all three.
        string section = ((Button)sender).Tag as string ?? "";
        NetworkMonitorBody.Visibility = section == "monitor" ? Visibility.Visible : Visibility.Collapsed;
        NetworkDiagnosticBody.Visibility = section == "diagnostic" ? Visibility.Visible : Visibility.Collapsed;
        NetworkHistoryBody.Visibility = section == "history" ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void NetworkTarget(object sender, RoutedEventArgs e)
    {
        // Ignored while a measurement runs, so the target cannot change in the middle of one.
        if (measuring) return;
        // The google and cloudflare tags pick public hosts; any other tag returns to the game
        // server.
        networkHost = (((Button)sender).Tag as string) switch
        {
            "google" => "www.google.com",
            "cloudflare" => "www.cloudflare.com",
            _ => null
        };
        // The chart is cleared so samples from different targets are not mixed.
        latencyHistory.Clear();
        LatencyLine.Points.Clear();
        ServerAddress.Text = networkHost is null ? $"{settings.ServerHost}:{settings.ServerPort} · MU Syriren" : networkHost + ":443 · conexión HTTPS / TCP";
        await MeasureServer();
    }

    private void ToggleNetworkMonitor(object sender, RoutedEventArgs e)
    {
        // latencyTimer is null until StartLatencyMonitor has run.
        if (latencyTimer is null) return;
        if (latencyTimer.IsEnabled)
        {
            latencyTimer.Stop();
            MonitorToggle.Content = "Reanudar";
        }
        else
        {
            latencyTimer.Start();
            MonitorToggle.Content = "Pausar";
        }
    }

    private void RecordNetwork(LatencyResult result)
    {
        string host = networkHost ?? settings.ServerHost;
        // One line per measurement, with "—" for a missing median or jitter.
        networkRecords.Enqueue($"{DateTime.Now:HH:mm:ss} · {host} · TCP {result.MedianMs?.ToString("0.0") ?? "—"} ms · jitter {result.JitterMs?.ToString("0.0") ?? "—"} ms · {result.Received}/{result.Sent} respuestas");
        while (networkRecords.Count > 60) networkRecords.Dequeue();
        // The queue is reversed for display, so the newest entry appears first.
        NetworkHistory.Text = string.Join("\n\n", networkRecords.Reverse());
    }

    public MainWindow()
    {
        // Starts as the launcher's own folder; UseDefaultInstallation may change it later.
        root = AppContext.BaseDirectory;
        settings = LauncherSettings.Load(root);
        preferences = PlayerPreferences.Load();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SyrirenProjectLauncher/1.0");
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        InitializeComponent();
        // The XAML size is shrunk to fit the work area minus 30. The minimums are then lowered so
        // they never exceed that size.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 30);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 30);
        MinHeight = Math.Min(MinHeight, Height);
        MinWidth = Math.Min(MinWidth, Width);
        // These assignments can raise Checked events; ModeChanged ignores them because initialized
        // is still false.
        Classic.IsChecked = preferences.Classic;
        Modern.IsChecked = !preferences.Classic;
        Vulkan.IsChecked = preferences.Backend != "direct3d12";
        DirectX.IsChecked = preferences.Backend == "direct3d12";
        Remember.IsChecked = preferences.Remember;
        // From here on, mode changes count as the user choosing a client.
        initialized = true;
        ConfigureGeneralSettings();
        UpdateEngineState();
        RefreshPlayLabel();
        ShowPanel();
        ServerAddress.Text = $"Servidor: {settings.ServerHost}:{settings.ServerPort}";
        // The version shows three parts, with 1.0.0 used when none is available.
        LauncherVersion.Text = "Launcher v" + (typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
    }

    private async void WindowLoaded(object sender, RoutedEventArgs e)
    {
        // Creates the tray early when close-to-tray is on, so the first close can hide the window.
        if (general.CloseToTray) EnsureTray();
        StartLatencyMonitor();
        // GPU detection finishes before the client cards and updates are handled.
        await DetectGraphics();
        ShowInstalledClients();
        // A running client skips updating, because files in use cannot be replaced. The installed
        // client, or both when both are installed, is refreshed.
        if (HasInstalledClient && !UseRunningInstallation())
        {
            // The first argument picks classic when it is installed. When both clients are
            // installed, both are refreshed.
            await RefreshUpdates(IsClientInstalled(true), HasBothClients);
        }
        else if (!HasInstalledClient)
        {
            ShowDownloadPrompt();
        }
        ShowInstalledClients();
        // Auto-launch needs all of the following: a ready state, the chosen client installed,
        // Remember on, no --choose argument and Shift not held.
        if (ready && IsClientInstalled(Classic.IsChecked == true) && preferences.Remember && !Environment.GetCommandLineArgs().Contains("--choose") && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            LaunchSelected();
        }
    }

    private async Task DetectGraphics()
    {
        try
        {
            // Detection runs on a worker thread, so the UI stays responsive.
            var gpus = await Task.Run(GpuDetector.Detect);
            GpuName.Text = gpus.Count == 0 ? "No se pudo identificar la GPU" : string.Join(" / ", gpus.Select(gpu => gpu.Name));
            // The names list every GPU found; the memory line uses only the first one.
            GpuMemory.Text = gpus.Count == 0 ? "Selecciona el motor gráfico que prefieras." : gpus[0].MemoryLabel;
        }
        catch (Exception ex) when (ex is COMException or DllNotFoundException or EntryPointNotFoundException)
        {
            GpuName.Text = "GPU no identificada";
            GpuMemory.Text = "Puedes seleccionar el motor gráfico manualmente.";
        }
        // The home page copies whichever GPU text was set above.
        HomeGpu.Text = GpuName.Text;
    }

    private void ModeChanged(object sender, RoutedEventArgs e)
    {
        // Ignores events raised while the constructor sets the initial check states.
        if (!initialized) return;
        preferences.HasSelectedClient = true;
        RefreshPlayLabel();
        UpdateEngineState();
    }

    private void UpdateEngineState()
    {
        // The engine choice only matters for the modern client.
        Engines.IsEnabled = Classic.IsChecked != true;
        RefreshGraphicsAvailability();
        EngineNote.Text = Classic.IsChecked == true ? "Clásico utiliza OpenGL; no requiere elegir otro motor." : "Vulkan y DirectX 12 utilizan el mismo cliente Moderno.";
        HomeMode.Text = Classic.IsChecked == true ? "Clásico · OpenGL" : DirectX.IsChecked == true ? "Moderno · DirectX 12" : "Moderno · Vulkan";
    }

    private void EnsureClientClosed()
    {
        // Throws IOException so callers can show the message as status text. UpdateService
        // receives this method so it can run the same check before replacing files.
        if (ClientProcess.IsRunning(root, settings)) throw new IOException("Cierra el cliente abierto y pulsa REINTENTAR.");
    }

    private bool UseRunningInstallation()
    {
        // Returns false when no client is running. Otherwise it marks the launcher ready and shows
        // "open another client", skipping updates because files in use cannot be replaced.
        if (!ClientProcess.IsRunning(root, settings)) return false;
        ready = true;
        Play.IsEnabled = true;
        Play.Content = "ABRIR OTRO CLIENTE";
        UpdateStatus.Text = "Cliente abierto · Puedes abrir otra ventana. Las actualizaciones se aplicarán cuando cierres los clientes.";
        UpdateBar.IsIndeterminate = false;
        UpdateBar.Value = 100;
        UpdatePercent.Text = "";
        return true;
    }

    private void ApplyUpdateProgress(UpdateProgress progress)
    {
        UpdateStatus.Text = progress.Message;
        UpdateBar.IsIndeterminate = progress.Indeterminate;
        UpdateBar.Value = progress.Percent;
        // The percentage is hidden while the bar is indeterminate.
        UpdatePercent.Text = progress.Indeterminate ? "" : $"{progress.Percent:0}%";
    }

    /// <summary>
    /// A 404 gets its own manifest message, other HTTP failures get a generic retry message, and
    /// any other error shows its own text.
    /// </summary>
    private static string DescribeUpdateError(Exception error) => error is HttpRequestException request ? request.StatusCode == HttpStatusCode.NotFound ? "No se encontró el manifiesto de actualización (404)." : "No se pudo conectar al servidor de actualizaciones. Reintenta." : error.Message;

    /// <summary>
    /// One run at a time: a call while another runs returns at once. The service runs off the UI
    /// thread while a timer shows its newest progress; a failure turns Play into a retry with the
    /// same arguments, and a cancellation on close ends quietly.
    /// </summary>
    private async Task RefreshUpdates(bool? classic = null, bool both = false)
    {
        // WaitAsync(0) does not queue: it returns false at once when a run holds the gate.
        if (!await updateGate.WaitAsync(0)) return;
        // A null classic argument means the current selection.
        var selected = classic ?? Classic.IsChecked == true;
        // The source is stored in a field so WindowClosing can cancel this run.
        var cancellation = updateCancellation = new CancellationTokenSource();
        var progress = new LatestProgress();
        var poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ProgressRefreshMilliseconds) };
        // The service keeps only its latest report, and the UI pulls it every 150 ms. Updates
        // therefore appear about seven times a second however often the service reports, and a
        // tick with nothing new changes nothing.
        poll.Tick += (_, _) => { if (progress.Take() is { } latest) ApplyUpdateProgress(latest); };
        Play.IsEnabled = false;
        poll.Start();
        try
        {
            // Passing EnsureClientClosed lets the service refuse to replace files while the game
            // runs.
            var service = new UpdateService(http, root, EnsureClientClosed);
            string manifestUrl = settings.ManifestUrl;
            // The manifest URL is copied to a local before Task.Run, and the work runs off the UI
            // thread.
            var summary = await Task.Run(() => service.RunAsync(manifestUrl, selected, progress, cancellation.Token, both));
            // Success forces the bar to 100% with the service's summary as the message.
            ApplyUpdateProgress(new(summary, 100));
            ready = true;
            failedUpdate = null;
            ShowInstalledClients();
            RefreshPlayLabel(reset: true);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception error)
        {
            // Only cancellation of this run's own token is silent. A timeout raises
            // OperationCanceledException without that token being cancelled, so it lands here and
            // becomes a retry.
            failedUpdate = (selected, both);
            UpdateBar.IsIndeterminate = false;
            UpdateStatus.Text = DescribeUpdateError(error);
            Play.Content = "REINTENTAR";
        }
        finally
        {
            // Runs on every outcome: stops polling, re-enables Play and releases the gate for the
            // next run.
            poll.Stop();
            Play.IsEnabled = true;
            updateGate.Release();
        }
    }

    private async void PlayClick(object sender, RoutedEventArgs e)
    {
        // A pending retry takes priority over everything else Play would do.
        if (failedUpdate is (bool classic, bool both))
        {
            await RefreshUpdates(classic, both);
            return;
        }
        if (!preferences.HasSelectedClient)
        {
            NavClient.IsChecked = true;
            return;
        }
        // When not ready or the chosen client is missing, this updates instead of launching. It
        // first moves to the default folder when nothing is installed.
        if (!ready || !IsClientInstalled(Classic.IsChecked == true))
        {
            if (!HasInstalledClient && !UseDefaultInstallation())
            {
                return;
            }
            await RefreshUpdates();
            return;
        }
        LaunchSelected();
    }

    /// <summary>
    /// Choices are saved before starting, so the next start can auto-launch with them.
    /// </summary>
    private void LaunchSelected()
    {
        try
        {
            preferences.HasSelectedClient = true;
            preferences.Classic = Classic.IsChecked == true;
            preferences.Backend = DirectX.IsChecked == true ? "direct3d12" : "vulkan";
            preferences.Remember = Remember.IsChecked == true;
            preferences.Save();
            ClientProcess.Start(root, settings, preferences.Classic, preferences.Backend);
            if (general.ConnectionAlerts)
            {
                EnsureTray();
                tray?.Notify("MU Syriren", "Se abrió el cliente seleccionado.");
            }
            // The launcher minimizes after a successful start; any failure is shown as an
            // information message.
            WindowState = WindowState.Minimized;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Syriren Project", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void ChooseClassic(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Selecciona Jugar.exe o Main.exe del cliente Clásico", Filter = "Cliente MU (*.exe)|*.exe", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        // Picking the launcher itself is ignored.
        if (string.Equals(dialog.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) return;
        settings.ClassicExecutable = dialog.FileName;
        settings.Save(root);
        UpdateStatus.Text = "Cliente Clásico configurado.";
    }

    private void ChooseInstallFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Elige la carpeta de Syriren Project", InitialDirectory = root };
        if (dialog.ShowDialog(this) != true) return;
        // The path is normalized, then compared with root ignoring case and a trailing separator;
        // the same folder does nothing.
        string destination = Path.GetFullPath(dialog.FolderName);
        if (string.Equals(destination.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            if (ClientProcess.IsRunning(destination, settings)) throw new IOException("Cierra el cliente de esa carpeta antes de instalar.");
            Directory.CreateDirectory(destination);
            string target = Path.Combine(destination, "Launcher.exe");
            // The launcher is copied and a default launcher.json is written only if none exists.
            // The copy starts with --choose, which WindowLoaded uses to skip auto-launch, and this
            // instance exits.
            File.Copy(Path.Combine(root, "Launcher.exe"), target, true);
            if (!File.Exists(Path.Combine(destination, "launcher.json"))) new LauncherSettings().Save(destination);
            Process.Start(new ProcessStartInfo(target, "--choose") { WorkingDirectory = destination, UseShellExecute = true });
            exitRequested = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Syriren Project", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void DragTitle(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button press outside buttons drags the window.
        if (e.ChangedButton == MouseButton.Left && e.Source is not Button)
        {
            DragMove();
        }
    }

    private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void ExitClick(object sender, RoutedEventArgs e)
    {
        exitRequested = true;
        Close();
    }

    private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // The window hides to the tray unless an exit was requested. If hiding fails, closing goes
        // ahead.
        if (general.CloseToTray && !exitRequested && HideToTray())
        {
            e.Cancel = true;
            return;
        }
        // Cancels an update in progress and stops latency work, so nothing touches the window
        // after it closes.
        updateCancellation?.Cancel();
        latencyTimer?.Stop();
        latencyCancellation?.Cancel();
    }

    private void NavChanged(object sender, RoutedEventArgs e) => ShowPanel();

    private void ShowPanel()
    {
        // Returns while any panel is still unassigned, for example when NavChanged fires during
        // InitializeComponent.
        if (TrafficPanel is null || MonitorPanel is null || BoostPanel is null || HomePanel is null || ClientPanel is null || VpnPanel is null || NetworkPanel is null || SettingsPanel is null || PerformancePanel is null) return;
        HomePanel.Visibility = NavHome.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ClientPanel.Visibility = NavClient.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        NetworkPanel.Visibility = NavNetwork.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        VpnPanel.Visibility = NavVpn.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TrafficPanel.Visibility = NavTraffic.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        MonitorPanel.Visibility = NavMonitor.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        NetworkWorkbench.ServerHost = settings.ServerHost;
        NetworkWorkbench.ServerPort = settings.ServerPort;
        // The boost panel receives the Main.exe paths of both clients, whether they exist or not.
        BoostPanel.Executables = [Path.Combine(Path.GetDirectoryName(settings.Executable(root, true))!, "Main.exe"), Path.Combine(Path.GetDirectoryName(settings.Executable(root, false))!, "Main.exe")];
        BoostPanel.Visibility = NavBoost.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PerformancePanel.Visibility = NavPerformance.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void GoClient(object sender, RoutedEventArgs e) => NavClient.IsChecked = true;
    private async void GoNetwork(object sender, RoutedEventArgs e)
    {
        NavNetwork.IsChecked = true;
        await MeasureServer();
    }

    private void OpenWebsite(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(settings.WebsiteUrl) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { MessageBox.Show(this, "No se pudo abrir el navegador.", "Syriren Project", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    private void StartLatencyMonitor()
    {
        // Runs only once; later calls find the token source already set.
        if (latencyCancellation is not null) return;
        latencyCancellation = new CancellationTokenSource();
        latencyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        latencyTimer.Tick += async (_, _) => await MeasureServer();
        latencyTimer.Start();
        // The first measurement happens at once instead of after 60 seconds.
        _ = MeasureServer();
    }

    private async void MeasureClick(object sender, RoutedEventArgs e) => await MeasureServer();

    private async Task MeasureServer()
    {
        // A local copy keeps the same token through the whole run.
        var cancellation = latencyCancellation;
        if (measuring || cancellation is null || cancellation.IsCancellationRequested) return;
        measuring = true;
        MeasureButton.IsEnabled = false;
        NetVerdict.Text = "Midiendo…";
        try
        {
            // The game server uses its configured port and 8 samples; a public target uses port
            // 443 and 3 samples.
            var result = await LatencyProbe.MeasureAsync(networkHost ?? settings.ServerHost, networkHost is null ? settings.ServerPort : 443, networkHost is null ? LatencySamples : 3, cancellation.Token);
            ShowLatency(result);
        }
        catch (OperationCanceledException) { }
        finally
        {
            measuring = false;
            MeasureButton.IsEnabled = true;
        }
    }

    private void ShowLatency(LatencyResult result)
    {
        RecordNetwork(result);
        // Tray alerts only consider game-server results, not public targets.
        if (networkHost is null) NotifyServerStatus(result.Received > 0);
        var (label, color) = Classify(result);
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        string ping = result.MedianMs is double median ? median.ToString("0") : "—";
        NetPing.Text = ping;
        // Every raw sample is plotted when available; otherwise only the median is.
        if (result.Samples.Count > 0) foreach (var sample in result.Samples) PlotLatency(sample);
        else if (result.MedianMs is double current) PlotLatency(current);
        NetJitter.Text = result.JitterMs?.ToString("0.0") ?? "—";
        NetLoss.Text = result.LossPercent.ToString("0");
        NetRange.Text = result.MinMs is not null && result.MaxMs is not null ? $"{result.MinMs:0}–{result.MaxMs:0}" : "—";
        if (networkHost is null)
        {
            ServerDot.Fill = brush;
            ServerState.Text = result.Received == 0 ? "Sin respuesta" : "En línea";
            ServerPing.Text = result.MedianMs is null ? "—" : ping + " ms · " + label;
            HomePing.Text = result.MedianMs is null ? "—" : ping + " ms";
            HomePing.Foreground = brush;
            HomeVerdict.Text = result.Received == 0 ? "No se pudo contactar al servidor" : "Conexión " + label.ToLowerInvariant();
        }
        NetVerdict.Foreground = brush;
        NetVerdict.Text = result.Received == 0 ? "No se pudo contactar al servidor. Revisa tu internet o el estado del servidor." : $"Conexión {label.ToLowerInvariant()} · {result.Received}/{result.Sent} respuestas · medido a las {DateTime.Now:HH:mm}";
    }

    /// <summary>
    /// No median gives "Sin respuesta". Loss above 2% or jitter above 20 ms gives "Inestable"
    /// whatever the median. Otherwise the median picks a band. A 45 ms median with 5% loss is
    /// Inestable; a clean 120 ms is Aceptable; 150 ms or more is Alta.
    /// </summary>
    private static (string Label, string Color) Classify(LatencyResult result)
    {
        if (result.MedianMs is not double median) return ("Sin respuesta", "#E0645A");
        if (result.LossPercent > 2 || result.JitterMs is > 20) return ("Inestable", "#E8A04A");
        return median switch
        {
            < 60 => ("Excelente", "#6FD08C"),
            < 100 => ("Buena", "#B9D46A"),
            < 150 => ("Aceptable", "#E8C15A"),
            _ => ("Alta", "#E0645A")
        };
    }
}
