/*
 * Runs the community sidebar and several account, performance and utility handlers of the main
 * window. LoadCommunity starts the shared directory timer once. Each tick fetches the published
 * subserver list from the accounts API, probes every listed port for TCP latency and rebuilds the
 * subserver rows. A Counter-Strike block is refreshed next to those rows from an A2S query.
 * Separate busy flags keep each refresh from overlapping itself. The remaining handlers do the
 * following: store the signed-in session and jump to a requested page; map a preset onto the
 * option checkboxes and write or restore it in the selected client's INI profile; switch the power
 * plan; sign out; and plot latency samples on the chart.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using BelraRex.Account;
using BelraRex.Core;
using BelraRex.Performance;
using BelraRex.Views;

namespace BelraRex;

public partial class MainWindow
{
    /// <summary>
    /// A blank Facebook URL is skipped silently here. The other two links always go through
    /// OpenHelpLink, which shows a message for a malformed or non-https address.
    /// </summary>
    private void OpenFacebook(object sender, RoutedEventArgs e) { if (!string.IsNullOrWhiteSpace(settings.FacebookUrl)) OpenHelpLink(settings.FacebookUrl); }
    private void OpenWhatsApp(object sender, RoutedEventArgs e) { OpenHelpLink(settings.WhatsAppUrl); }
    private void OpenCommunityDiscord(object sender, RoutedEventArgs e) { OpenHelpLink(settings.DiscordUrl); }

    /// <summary>
    /// The directoryStarted flag makes this body run only once. Each extra run would attach another
    /// pair of Tick handlers and another Closed handler, which would duplicate every refresh.
    /// </summary>
    private void LoadCommunity(object sender, RoutedEventArgs e)
    {
        if (directoryStarted) return;
        directoryStarted = true;
        FacebookButton.IsEnabled = !string.IsNullOrWhiteSpace(settings.FacebookUrl);
        // Both refreshes hang off the same timer, so they are triggered every tick together, but
        // each runs independently with its own guard.
        directoryTimer.Tick += async (_, _) => await RefreshDirectory();
        directoryTimer.Start();
        directoryTimer.Tick += async (_, _) => await RefreshCounterStrike();
        Closed += (_, _) => directoryTimer.Stop();
        // Both refreshes also run immediately, so the panels are filled before the first timer
        // tick.
        _ = RefreshDirectory();
        _ = RefreshCounterStrike();
    }

    private async Task RefreshDirectory()
    {
        // A tick can arrive while the previous run is still awaiting the 8-second HTTP call or the
        // port probes. Without this flag two runs would interleave Clear and Add on the same
        // panel.
        if (directoryBusy) return;
        directoryBusy = true;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // TrimEnd avoids a double slash when the configured API URL already ends with '/'.
            string url = settings.AccountsApiUrl.TrimEnd('/') + "/servers";
            // A null JSON body becomes an empty array, so it takes the same path as an empty list
            // and shows the "no subservers" message below.
            var servers = await http.GetFromJsonAsync<Subserver[]>(url) ?? [];
            // Old rows are removed only after the fetch succeeds. If it fails, the catch replaces
            // them with a single message instead.
            Subservers.Children.Clear();
            foreach (var server in servers)
            {
                // A name containing CROSSPLAY or PC ONLY, in any letter case, gets a fixed display
                // label. Any other name is shown as published.
                string name = server.Name.Contains("CROSSPLAY", StringComparison.OrdinalIgnoreCase) ? "SERVIDOR CROSSPLAY" : server.Name.Contains("PC ONLY", StringComparison.OrdinalIgnoreCase) ? "SERVIDOR PC" : server.Name;
                double? ping = null;
                // Every port is probed once against the same ServerHost, and the lowest median is
                // kept. For example, ports answering 42 ms and 35 ms show 35 ms. Null Ports acts
                // as no ports, which leaves ping null.
                foreach (int port in server.Ports ?? [])
                {
                    var result = await LatencyProbe.MeasureAsync(settings.ServerHost, port, 1, CancellationToken.None);
                    if (result.MedianMs is double value) ping = ping.HasValue ? Math.Min(ping.Value, value) : value;
                }
                // Three cases apply in order. A measured ping shows its value. Otherwise a server
                // reported Available shows that TCP got no answer. Anything else shows
                // unavailable.
                string status = ping.HasValue ? $"● Disponible · {ping:0} ms" : server.Available ? "● Disponible · Sin respuesta TCP" : "● No disponible";
                var details = new StackPanel();
                details.Children.Add(new TextBlock { Text = name, FontSize = 11, Foreground = Brushes.Wheat });
                // The status colour follows only the Available flag from the API, not whether a
                // ping was measured.
                details.Children.Add(new TextBlock { Text = status, FontSize = 11, Foreground = new SolidColorBrush(server.Available ? Color.FromRgb(122, 211, 147) : Color.FromRgb(224, 145, 101)), Margin = new Thickness(0, 4, 0, 0) });
                var rowLayout = new DockPanel();
                // The emblem is added before details, so DockPanel's default last-child fill gives
                // the text the remaining width.
                rowLayout.Children.Add(ServerGameEmblem.Mu());
                rowLayout.Children.Add(details);
                Subservers.Children.Add(new Border { Child = rowLayout, Background = new SolidColorBrush(Color.FromRgb(20, 22, 24)), BorderBrush = new SolidColorBrush(Color.FromRgb(65, 57, 40)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 6) });
            }
            // This runs after the loop, so an empty list leaves exactly one explanatory line in
            // the panel.
            if (servers.Length == 0) Subservers.Children.Add(new TextBlock { Text = "Sin subservidores publicados", Foreground = Brushes.Gray });
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            // HttpClient timeouts arrive as TaskCanceledException, which is why that type is
            // caught with network and JSON errors. Rows built before a failure during probing are
            // cleared here too.
            Subservers.Children.Clear();
            Subservers.Children.Add(new TextBlock { Text = "Estado de subservidores no disponible", Foreground = Brushes.Gray, FontSize = 11, TextWrapping = TextWrapping.Wrap });
        }
        finally { directoryBusy = false; }
    }

    /// <summary>
    /// The fixed address goes through OpenHelpLink, so it gets the same https check as the
    /// configured links.
    /// </summary>
    private void OpenCounterStrikeDownloads(object sender, RoutedEventArgs e) => OpenHelpLink("https://cs-downloads.example/");

    private void ConnectCounterStrike(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo($"steam://connect/{settings.ServerHost}:27015") { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { MessageBox.Show(this, "Necesitas Steam y Counter-Strike instalados para conectar desde este botón.", "Syriren Project"); }
    }

    private async Task RefreshCounterStrike()
    {
        // This is the same overlap guard as directoryBusy, separate from it, so a slow A2S query
        // does not block the subserver refresh.
        if (queryingCounterStrike) return;
        queryingCounterStrike = true;
        try
        {
            // A null result is treated as "no A2S answer". A non-null one supplies the round-trip
            // time and the server name.
            var result = await CounterStrikeQuery.Read(settings.ServerHost, 27015, CancellationToken.None);
            string summary = result is null ? "Sin respuesta A2S" : $"Disponible · {result.Milliseconds:0} ms";
            // The main status shows the server name on a second line. The sidebar below shows only
            // the one-line summary.
            CounterStrikeStatus.Text = result is null ? summary : summary + "\n" + result.Name;
            // The sidebar is a single TextBlock field that is reused, so its inlines are rebuilt
            // each time instead of being appended to.
            counterStrikeSidebar.Inlines.Clear();
            counterStrikeSidebar.Inlines.Add(new Run("COUNTER-STRIKE 1.6") { Foreground = Brushes.Wheat });
            counterStrikeSidebar.Inlines.Add(new LineBreak());
            counterStrikeSidebar.Inlines.Add(new Run("● " + summary) { Foreground = result is null ? Brushes.SandyBrown : Brushes.LightGreen });
            // The block is inserted only on the first run: once counterStrikeSidebar has a parent,
            // later runs only rewrite its text. It goes at index 1 of the StackPanel that holds
            // Subservers. If Subservers has another kind of parent, nothing is inserted and only
            // the text is updated.
            if (counterStrikeSidebar.Parent is null && Subservers.Parent is StackPanel directory)
            {
                var sidebarRow = new DockPanel();
                sidebarRow.Children.Add(ServerGameEmblem.CounterStrike());
                sidebarRow.Children.Add(counterStrikeSidebar);
                directory.Children.Insert(1, new Border { Child = sidebarRow, Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 12), Background = new SolidColorBrush(Color.FromRgb(20, 22, 24)), CornerRadius = new CornerRadius(5) });
            }
        }
        finally { queryingCounterStrike = false; }
    }

    /// <summary>
    /// The profile is fetched once now and then every three minutes by StartProfileRefresh. The
    /// goal keyword picks a navigation button. An unknown goal leaves the current page selected.
    /// </summary>
    public void SetAccount(LauncherSession session, string goal)
    {
        accountSession = session;
        AccountName.Text = session.LoginName;
        _ = RefreshAccountProfile();
        StartProfileRefresh();
        if (goal == "play") NavClient.IsChecked = true;
        else if (goal == "ram") NavBoost.IsChecked = true;
        else if (goal == "network") NavNetwork.IsChecked = true;
        else if (goal == "traffic") NavTraffic.IsChecked = true;
        else if (goal == "monitor") NavMonitor.IsChecked = true;
        else if (goal == "home") NavHome.IsChecked = true;
    }

    private void SelectProfile(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag names the preset. Equilibrado is used only if ToString returns
        // null.
        performanceProfile = ((Button)sender).Tag.ToString() ?? "Equilibrado";
        // Rendimiento turns off shadows, effects, environment and vsync. Weather is on only for
        // Calidad, and FPS is cleared for every preset. For example, Equilibrado gives shadows,
        // effects, environment and vsync on, with weather and FPS off.
        ShadowsOption.IsChecked = performanceProfile != "Rendimiento";
        EffectsOption.IsChecked = performanceProfile != "Rendimiento";
        WeatherOption.IsChecked = performanceProfile == "Calidad";
        FpsOption.IsChecked = false;
        EnvironmentOption.IsChecked = performanceProfile != "Rendimiento";
        VsyncOption.IsChecked = performanceProfile != "Rendimiento";
        PerformanceStatus.Text = "Perfil seleccionado: " + performanceProfile;
    }

    private void RefreshGraphicsAvailability()
    {
        // This returns while the named controls do not exist yet.
        if (FpsOption is null) return;
        bool modern = Classic.IsChecked != true;
        // WeatherOption is not in this list, so it stays enabled for the classic client as well.
        foreach (var option in new[] { ShadowsOption, EffectsOption, EnvironmentOption, FpsOption, VsyncOption })
        {
            option.IsEnabled = modern;
            option.Opacity = modern ? 1 : 0.4;
            // The tooltip tells the user whether the setting reaches config.ini of the modern
            // client or has no effect under OpenGL.
            option.ToolTip = modern ? "Se guarda en config.ini del cliente moderno." : "Este control no se aplica a OpenGL.";
        }
        GraphicsClientLabel.Text = modern ? "GRÁFICOS · VULKAN / DIRECTX 12" : "GRÁFICOS · OPENGL (CLÁSICO)";
    }

    /// <summary>
    /// The profile works in the folder of the selected client's executable. The ! asserts that the
    /// path has a directory part.
    /// </summary>
    private IniProfile SelectedProfile() => new(Path.GetDirectoryName(settings.Executable(root, Classic.IsChecked == true))!);

    /// <summary>
    /// Both card buttons select a client and mark the choice as made, then reuse PlayClick.
    /// Download, update, retry and launch therefore behave the same as on the main Play button.
    /// </summary>
    private void PlayClassicCard(object sender, RoutedEventArgs e)
    {
        Classic.IsChecked = true;
        preferences.HasSelectedClient = true;
        RefreshPlayLabel();
        PlayClick(sender, e);
    }

    private void PlayModernCard(object sender, RoutedEventArgs e)
    {
        Modern.IsChecked = true;
        preferences.HasSelectedClient = true;
        RefreshPlayLabel();
        PlayClick(sender, e);
    }

    /// <summary>
    /// Without a manifest URL, only file presence is checked (the client executable plus Main.exe,
    /// as in IsClientInstalled). With a manifest, a full update run happens first and the card
    /// labels are redrawn afterwards.
    /// </summary>
    private async void VerifyFiles(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(settings.ManifestUrl))
        {
            ShowInstalledClients();
            UpdateStatus.Text = "Revisión local: archivos presentes comprobados. La verificación por SHA-256 requiere el manifiesto de publicación.";
            return;
        }
        await RefreshUpdates();
        ShowInstalledClients();
    }

    /// <summary>
    /// This redraws both client cards and then the play labels, so they agree with the files on
    /// disk.
    /// </summary>
    private void ShowInstalledClients()
    {
        Present(ClassicInstall, ClassicAction, true);
        Present(ModernInstall, ModernAction, false);
        RefreshPlayLabel();
    }

    private void ApplyPerformance(object sender, RoutedEventArgs e)
    {
        try
        {
            // EnsureClientClosed throws IOException while a client runs, so the catch below shows
            // "close the client" instead of rewriting files the game has open.
            EnsureClientClosed();
            // Arguments are the classic flag, the preset name, then each option's state. An
            // unchecked or indeterminate box counts as false.
            SelectedProfile().Apply(Classic.IsChecked == true, performanceProfile, ShadowsOption.IsChecked == true, EffectsOption.IsChecked == true, WeatherOption.IsChecked == true, FpsOption.IsChecked == true, EnvironmentOption.IsChecked == true, VsyncOption.IsChecked == true);
            PerformanceStatus.Text = "Perfil guardado. Se aplica al abrir el cliente seleccionado. Puedes restaurar los valores anteriores.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { PerformanceStatus.Text = ex.Message; }
    }

    private void RestorePerformance(object sender, RoutedEventArgs e)
    {
        // Restore is guarded the same way as Apply, so a running client also blocks rolling the
        // files back.
        try { EnsureClientClosed(); SelectedProfile().Restore(); PerformanceStatus.Text = "Configuración anterior restaurada."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { PerformanceStatus.Text = ex.Message; }
    }

    private async void EnablePower(object sender, RoutedEventArgs e)
    {
        // Only IOException is turned into a status message; the success text appears only after
        // Enable finishes.
        try { await PowerProfile.Enable(); PerformanceStatus.Text = "Plan de alto rendimiento activado. Puede consumir más batería y energía."; }
        catch (IOException ex) { PerformanceStatus.Text = ex.Message; }
    }

    private async void RestorePower(object sender, RoutedEventArgs e)
    {
        try { await PowerProfile.Restore(); PerformanceStatus.Text = "Plan de energía anterior restaurado."; }
        catch (IOException ex) { PerformanceStatus.Text = ex.Message; }
    }

    private void ShowGuide(object sender, RoutedEventArgs e) => new WelcomeWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// Clicking toggles between maximized and normal, whatever the current state.
    /// </summary>
    private void MaximizeWindow(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private async void DiagnoseNetwork(object sender, RoutedEventArgs e)
    {
        // A SocketException, which name resolution raises, is shown as a DNS and connection hint.
        try { NetworkDiagnostic.Text = await NetworkDiagnostics.Describe(settings.ServerHost); }
        catch (System.Net.Sockets.SocketException) { NetworkDiagnostic.Text = "No se pudo resolver el servidor. Revisa tu conexión y DNS."; }
    }

    private async void SignOut(object sender, RoutedEventArgs e)
    {
        // Without a session there is nothing to end on the server, so the window just closes.
        if (accountSession is null)
        {
            Close();
            return;
        }
        try
        {
            using var api = new AccountClient(settings.AccountsApiUrl);
            await api.Logout(accountSession);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // If server logout fails, the stored session is left untouched and the window stays
            // open, so the user can retry.
            MessageBox.Show(this, "No se pudo cerrar la sesión en el servidor. Reintenta con conexión.", "SYRIREN PROJECT");
            return;
        }
        // Order matters here. The stored session is cleared first. The shutdown mode is changed so
        // closing this window does not end the app. exitRequested is set so WindowClosing does not
        // hide to the tray. The window then closes before the account flow opens.
        SessionStorage.Clear();
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        exitRequested = true;
        Close();
        ((App)Application.Current).ShowAccountFlow();
    }

    private void PlotLatency(double value)
    {
        // History holds at most the latest 120 samples, oldest first.
        latencyHistory.Enqueue(value);
        while (latencyHistory.Count > 120) latencyHistory.Dequeue();
        // The y axis never goes below 100 ms and keeps 20% headroom. A peak of 150 ms gives a top
        // of 180 ms; any peak up to about 83 ms keeps the top at 100 ms.
        double maximum = Math.Max(100, latencyHistory.Max() * 1.2);
        ChartMaximum.Text = $"{maximum:0} ms";
        ChartLegend.Text = $"Prom. {latencyHistory.Average():0.0} ms · Mín. {latencyHistory.Min():0.0} · Máx. {latencyHistory.Max():0.0} · {latencyHistory.Count} muestras TCP · {DateTime.Now:HH:mm:ss}";
        var points = new PointCollection();
        int index = 0;
        // Samples spread across 760 units. The y axis maps 0 ms to 150 and the top value to 10.
        // With three samples, x is 0, 380 and 760; 50 ms on a 100 ms scale gives y = 150 − 70 =
        // 80. Math.Max(1, …) avoids dividing by zero with one sample.
        foreach (var sample in latencyHistory) points.Add(new Point(index++ * 760d / Math.Max(1, latencyHistory.Count - 1), 150 - sample * 140 / maximum));
        LatencyLine.Points = points;
    }
}
