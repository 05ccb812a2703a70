/*
 * Lists public DNS resolvers plus the selected adapter's current servers, measures each one's
 * lookup time and ICMP round trip, ranks them fastest first, and applies or restores DNS settings
 * on the chosen adapter. The constructor builds the header, then ReloadCurrent captures the
 * adapter's current servers and Render rebuilds every row from providers, current and pings. Each
 * button and the load-time measurement go through Run, whose busy flag lets one operation run at a
 * time and puts its result in the status line. Changing the adapter clears all measurements, and
 * loading the view measures again once the last measurement is over five minutes old.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelraRex.Performance;

namespace BelraRex.Views;

public sealed class DnsBoostView : StackPanel
{
    private readonly ComboBox adapters;
    private readonly StackPanel rows = new();
    private readonly TextBlock status;
    private readonly TextBlock updated;
    private readonly List<DnsProvider> providers = DnsProvider.PublicResolvers();
    /// <summary>
    /// Ping medians keyed by provider. A missing key means not yet measured and a null value means
    /// fewer than two replies, and Row shows these two cases differently. The concurrent dictionary
    /// takes writes from the parallel measuring tasks.
    /// </summary>
    private readonly ConcurrentDictionary<DnsProvider, double?> pings = new();
    /// <summary>
    /// The adapter's existing servers wrapped as a "Windows" provider. It stays null until
    /// ReloadCurrent finds servers, and it is reset when the adapter changes.
    /// </summary>
    private DnsProvider? current;
    private bool busy;
    /// <summary>
    /// Starts at the default value, so the first Loaded is far past the five-minute window and
    /// triggers a measurement.
    /// </summary>
    private DateTimeOffset lastMeasure;

    public DnsBoostView()
    {
        adapters = new ComboBox { DisplayMemberPath = nameof(DnsAdapter.Label), Margin = new Thickness(0, 16, 0, 0) };
        status = RamBoostView.Label("", 14);
        updated = RamBoostView.Label("Sin medir", 13);

        var header = new StackPanel();
        var top = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(actions, Dock.Right);
        top.Children.Add(actions);
        var measure = RamBoostView.Button("↻  Medir");
        actions.Children.Add(measure);
        measure.Click += async (_, _) => await Run(measure, Measure);
        var restore = RamBoostView.Button("Restablecer anterior");
        actions.Children.Add(restore);
        restore.Click += async (_, _) => await Run(restore, async () =>
        {
            await DnsSettings.Restore(Adapter());
            ReloadCurrent();
            return "DNS anterior restaurado. IPv6 se conserva.";
        });
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        title.Children.Add(RamBoostView.Label("Clasificar servidores DNS", 19));
        updated.Margin = new Thickness(22, 4, 0, 0);
        updated.Foreground = RamBoostView.Color("#8799AF");
        title.Children.Add(updated);
        top.Children.Add(title);
        header.Children.Add(top);
        adapters.ItemsSource = DnsAdapter.Active();
        adapters.SelectedIndex = 0;
        header.Children.Add(adapters);
        Children.Add(Card(header));
        // Measurements belong to the previous adapter, so they are dropped. current is also
        // cleared because ReloadCurrent leaves it unchanged when the new adapter reports no
        // servers.
        adapters.SelectionChanged += (_, _) =>
        {
            current = null; pings.Clear();
            foreach (var provider in providers) { provider.Milliseconds = null; provider.Replies = 0; }
            ReloadCurrent();
        };
        Children.Add(rows);
        status.Margin = new Thickness(0, 15, 0, 12);
        status.Foreground = RamBoostView.Color("#9AACBF");
        status.Visibility = Visibility.Collapsed;
        Children.Add(status);
        updated.ToolTip = "DNS: mediana de tres consultas. Ping: respuesta ICMP del resolvedor, distinta al ping del juego.";
        ReloadCurrent();
        Loaded += async (_, _) =>
        {
            // Loaded can fire again when the view is shown again, and the window keeps that from
            // re-measuring every time.
            if (DateTimeOffset.UtcNow - lastMeasure > TimeSpan.FromMinutes(5))
                await Run(measure, Measure);
        };
    }

    /// <summary>
    /// The exception is caught by Run and shown in the status line.
    /// </summary>
    private DnsAdapter Adapter() => adapters.SelectedItem as DnsAdapter
        ?? throw new InvalidOperationException("Selecciona un adaptador activo.");

    private void ReloadCurrent()
    {
        // Re-queries the active adapters by Id to read fresh servers instead of the stale combo
        // item, and replaces current only when at least one server is found.
        if (adapters.SelectedItem is DnsAdapter selected && DnsAdapter.Active().FirstOrDefault(a => a.Id == selected.Id) is { CurrentServers.Length: > 0 } found)
            current = new DnsProvider("Windows", found.CurrentServers);
        Render();
    }

    private async Task<string> Measure()
    {
        var adapter = Adapter();
        var local = IPAddress.Parse(adapter.LocalAddress);
        // The current servers are measured too, but Render keeps them out of the ranking because
        // they are not in providers.
        var resolvers = providers.Concat(current is null ? [] : [current]).ToList();
        // All resolvers are measured in parallel, and each is pinged only at its first address.
        await Task.WhenAll(resolvers.Select(async p =>
        {
            await DnsBenchmark.Measure(p, local);
            pings[p] = await PingMedian(p.Addresses[0]);
        }));
        await Dispatcher.InvokeAsync(() => { lastMeasure = DateTimeOffset.UtcNow; updated.Text = "Actualizado ahora"; Render(); });
        // Returns no message, so Run collapses the status line and the "updated" label carries the
        // result.
        return "";
    }

    private static async Task<double?> PingMedian(string address)
    {
        var values = new List<double>();
        // Three attempts with a 1200 ms timeout each. A Ping exception counts as a lost reply.
        for (var i = 0; i < 3; i++)
        {
            using var ping = new Ping();
            try
            {
                var reply = await ping.SendPingAsync(address, 1200);
                if (reply.Status == IPStatus.Success) values.Add(reply.RoundtripTime);
            }
            catch (PingException) { }
        }
        // Needs two successes. Replies 30, 18, 25 sort to 18, 25, 30, and index 3/2=1 gives 25.
        // With only 18 and 30, index 1 picks the higher value, 30.
        return values.Count < 2 ? null : values.Order().ElementAt(values.Count / 2);
    }

    private void Render()
    {
        rows.Children.Clear();
        // The current servers sit above the ranked card, with a dash for rank and a label instead
        // of a button.
        if (current is not null) rows.Children.Add(Row(current, "—", true, false));
        // Unmeasured providers sort last through MaxValue, and OrderBy is stable, so ties keep the
        // provider list order.
        var ranked = providers.OrderBy(p => p.Milliseconds ?? double.MaxValue).ToList();
        // Null when nothing has been measured, so no row gets the highlighted button.
        var fastest = ranked.FirstOrDefault(p => p.Milliseconds is not null);
        var group = new StackPanel();
        for (var i = 0; i < ranked.Count; i++)
        {
            group.Children.Add(Row(ranked[i], (i + 1).ToString(), false, ranked[i] == fastest));
            if (i < ranked.Count - 1)
                group.Children.Add(new Border { Height = 1, Background = RamBoostView.Color("#23272E"), Margin = new Thickness(0) });
        }
        rows.Children.Add(Card(group));
    }

    private UIElement Row(DnsProvider provider, string rank, bool isCurrent, bool fastest)
    {
        var row = new Grid { Margin = new Thickness(0, 12, 0, 12) };
        // Columns are badge, name, address, DNS time, ping, and action, with fixed ends and
        // star-sized middles.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
        foreach (var width in new[] { 1.1, 1.8, 1.25, 1.25 })
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });

        var badge = new Border { CornerRadius = new CornerRadius(9), BorderBrush = RamBoostView.Color("#303743"), BorderThickness = new Thickness(1), Width = 36, Height = 38 };
        badge.Child = RamBoostView.Label(rank, 14);
        ((TextBlock)badge.Child).TextAlignment = TextAlignment.Center;
        row.Children.Add(badge);

        var name = RamBoostView.Label(provider.Name, 15);
        name.FontWeight = FontWeights.SemiBold;
        Grid.SetColumn(name, 1);
        row.Children.Add(name);

        var address = RamBoostView.Label(provider.AddressLabel, 13);
        address.Foreground = RamBoostView.Color("#8699B0");
        Grid.SetColumn(address, 2);
        row.Children.Add(address);

        var dns = RamBoostView.Label(provider.Milliseconds is null ? "DNS  Sin medir" : $"DNS  ● {provider.Milliseconds:0.0} ms", 14);
        dns.Foreground = RamBoostView.Color(provider.Milliseconds is null ? "#909CAA" : "#70C7A6");
        Grid.SetColumn(dns, 3);
        row.Children.Add(dns);

        // When TryGetValue fails, value is null, so the colour line below uses grey for both "not
        // measured" and "no reply".
        var ping = RamBoostView.Label(!pings.TryGetValue(provider, out var value) ? "Ping Sin medir" :
            value is null ? "Ping Sin respuesta" : $"Ping {value:0} ms", 13);
        ping.Foreground = RamBoostView.Color(value is null ? "#A2AEC0" : "#70C7A6");
        Grid.SetColumn(ping, 4);
        row.Children.Add(ping);
        if (isCurrent)
        {
            var label = RamBoostView.Label("● Actual", 13);
            Grid.SetColumn(label, 5);
            row.Children.Add(label);
        }
        else
        {
            var choose = RamBoostView.Button(fastest ? "⚡ Elegir el más rápido" : "Elegir");
            choose.HorizontalAlignment = HorizontalAlignment.Right;
            if (fastest) { choose.Background = RamBoostView.Color("#AC853D"); choose.Foreground = RamBoostView.Color("#FFFFFF"); }
            // After applying, ReloadCurrent re-reads the adapter so the current row shows the new
            // servers.
            choose.Click += async (_, _) => await Run(choose, async () =>
            {
                await DnsSettings.Apply(Adapter(), provider);
                ReloadCurrent();
                return $"{provider.Name} aplicado a IPv4. Configuración anterior respaldada.";
            });
            Grid.SetColumn(choose, 5);
            row.Children.Add(choose);
        }
        return row;
    }

    private async Task Run(Button button, Func<Task<string>> action)
    {
        // A click during another operation is ignored rather than queued.
        if (busy) return;
        busy = true;
        // The adapter list is disabled too, so the selection cannot change while an action runs
        // against Adapter().
        button.IsEnabled = adapters.IsEnabled = false;
        // "Procesando…" stays visible while the action is awaited. An error keeps the status
        // visible, with the exception message.
        try { status.Visibility = Visibility.Visible; status.Text = "Procesando…"; status.Text = await action(); status.Visibility = string.IsNullOrWhiteSpace(status.Text) ? Visibility.Collapsed : Visibility.Visible; }
        catch (Exception e) { status.Text = "No se completó: " + e.Message; }
        finally { busy = false; button.IsEnabled = adapters.IsEnabled = true; }
    }

    /// <summary>
    /// Shared dark rounded container used for both the header and the ranked list.
    /// </summary>
    private static Border Card(UIElement content) => new()
    {
        Child = content,
        Background = RamBoostView.Color("#111316"),
        Padding = new Thickness(24, 16, 24, 16),
        CornerRadius = new CornerRadius(7),
        Margin = new Thickness(0, 12, 0, 12)
    };
}
