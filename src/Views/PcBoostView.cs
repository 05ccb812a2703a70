/*
 * Builds the PC Boost screen in code: a tab control with three pages (system toggles, a RAM
 * cleaner view and a DNS view) and a shared status line beneath them. The system toggles are cards
 * bound both ways to BoostOption objects. They are preloaded from SystemBoost.Load and written
 * only when the apply or restore button calls SystemBoost.Apply. Every button goes through
 * AddAction, which runs its async work and puts a progress message, then the returned text or the
 * exception message, into the status line.
 */
using BelraRex.Performance;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace BelraRex.Views;
/// <summary>Main PC Boost page, organized as distinct tools: optimization, RAM and DNS.</summary>
public sealed class PcBoostView : ScrollViewer
{
    /// <summary>
    /// Shared by every action button and every details link, and visible only while the first tab
    /// is selected.
    /// </summary>
    private readonly TextBlock status = Text("", 14, "#9AA8BA");
    /// <summary>
    /// Options whose Id is "priority" or "background" are dropped here, so they get no card and are
    /// never in the set passed to SystemBoost.Apply from this view.
    /// </summary>
    private readonly List<BoostOption> options = [.. BoostOption.Create().Where(o => o.Id is not ("priority" or "background"))];
    private readonly List<CheckBox> applications = [];
    /// <summary>
    /// Read by each SystemBoost.Apply call and, through a lambda, by the RAM view, so a value
    /// assigned after construction is still seen there.
    /// </summary>
    public IEnumerable<string> Executables { get; set; } = Array.Empty<string>();

    public PcBoostView()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto; HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        var root = new StackPanel { Margin = new Thickness(30, 0, 30, 24) }; Content = root;
        root.Children.Add(Text("PC Boost", 28, "#E9EDF4"));
        var tabs = new TabControl
        {
            Template = Parse(@"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" TargetType=""TabControl""><StackPanel><TabPanel IsItemsHost=""True"" Margin=""0,24,0,0""/><ContentPresenter ContentSource=""SelectedContent""/></StackPanel></ControlTemplate>")
        };
        root.Children.Add(tabs);
        // Index 0 is the system tab only because its Page call comes first below, so reordering
        // those calls changes which tab shows the status line.
        tabs.SelectionChanged += (_, _) => status.Visibility = tabs.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        BuildSystem(Page(tabs, "Ajustes del sistema")); BuildMemory(Page(tabs, "Limpiador de RAM")); BuildDns(Page(tabs, "DNS Optimizer"));
        // Added after the tabs so the status line sits below whichever page is shown.
        status.Margin = new Thickness(0, 20, 0, 10); root.Children.Add(status);
    }

    private void BuildSystem(StackPanel panel)
    {
        var header = new DockPanel();
        var presets = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(presets, Dock.Right); header.Children.Add(presets);
        // The captured name picks the preset, and the third preset changes no option and only
        // shows the message.
        foreach (var name in new[] { "Predeterminado", "Alto rendimiento", "Personalizado" })
            AddAction(presets, name, () =>
            {
                // Presets only change Selected in memory, and the switches follow through
                // PropertyChanged; nothing is stored until the apply button runs.
                if (name == "Predeterminado") options.ForEach(o => o.Selected = false);
                else if (name == "Alto rendimiento") options.ForEach(o => o.Selected = o.Id is "gpu" or "gamemode" or "capture" or "power");
                return Task.FromResult("Perfil seleccionado. Pulsa Aplicar para guardar.");
            });
        var title = Text("Mejoras en el rendimiento del sistema", 17, "#E1E7F0"); title.VerticalAlignment = VerticalAlignment.Center; header.Children.Add(title);
        panel.Children.Add(Surface(header));

        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(-12, 12, -12, 0) };
        panel.Children.Add(grid);
        var active = SystemBoost.Load().Active;
        foreach (var option in options)
        {
            // An option starts on only if its Id is in the saved active set, so the cards show
            // what was last applied.
            option.Selected = active.Contains(option.Id);
            var card = new Grid { Margin = new Thickness(22) };
            // The rows are a fixed 54 for the icon and switch, auto height for the title, the
            // remaining space for the description and a fixed 30 for the details link, all inside
            // the border's fixed 220 height.
            card.RowDefinitions.Add(new() { Height = new GridLength(54) }); card.RowDefinitions.Add(new() { Height = GridLength.Auto }); card.RowDefinitions.Add(new()); card.RowDefinitions.Add(new() { Height = new GridLength(30) });
            var icon = Text(Icon(option.Id), 30, "#8795A7"); icon.FontFamily = new FontFamily("Segoe MDL2 Assets"); card.Children.Add(icon);
            var toggle = new CheckBox { Template = SwitchTemplate(), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, IsChecked = option.Selected, Cursor = Cursors.Hand, ToolTip = option.Title };
            // Switch and option stay in sync both ways: a switch change sets Selected, and any
            // PropertyChanged on the option writes IsChecked back from Selected, which is the
            // value it already holds.
            toggle.Checked += (_, _) => option.Selected = true; toggle.Unchecked += (_, _) => option.Selected = false;
            option.PropertyChanged += (_, _) => toggle.IsChecked = option.Selected; card.Children.Add(toggle);
            var cardTitle = Text(option.Title, 16, "#E4EAF3"); cardTitle.FontWeight = FontWeights.SemiBold; cardTitle.TextWrapping = TextWrapping.NoWrap; cardTitle.TextTrimming = TextTrimming.CharacterEllipsis; cardTitle.ToolTip = option.Title;
            cardTitle.Margin = new Thickness(0, 4, 0, 9); Grid.SetRow(cardTitle, 1); card.Children.Add(cardTitle);
            var desc = Text(option.Description, 14, "#8B9BAE"); desc.MaxHeight = 62; Grid.SetRow(desc, 2); card.Children.Add(desc);
            // The card text is capped by MaxHeight, so clicking this link puts the full
            // description into the status line.
            var details = Text(option.Advanced ? "Precauciones y detalles…" : "Ver detalles…", 13, "#C6D0DE"); details.TextDecorations = TextDecorations.Underline; details.VerticalAlignment = VerticalAlignment.Bottom; details.Cursor = Cursors.Hand; details.MouseLeftButtonUp += (_, _) => status.Text = option.Description; Grid.SetRow(details, 3); card.Children.Add(details);
            var border = new Border { Background = Brush("#111316"), CornerRadius = new CornerRadius(7), Height = 220, Margin = new Thickness(12, 0, 12, 24), Child = card };
            grid.Children.Add(border);
        }
        panel.Children.Add(Text("Unreal Engine no corresponde al motor de MU. Los ajustes avanzados se aplican solo al seleccionarlos.", 13, "#8898AA"));

        var actions = new StackPanel { Orientation = Orientation.Horizontal }; panel.Children.Add(actions);
        AddAction(actions, "Aplicar ajustes", async () =>
        {
            // Only the Ids of selected cards go into the set, and unselected ones are left out of
            // it rather than sent as off.
            await SystemBoost.Apply(options.Where(o => o.Selected).Select(o => o.Id).ToHashSet(), Executables);
            return "Ajustes aplicados. Vuelve a abrir MU para usar la preferencia gráfica.";
        });
        AddAction(actions, "Restaurar anteriores", async () =>
        {
            // The empty set is applied before the switches are cleared, so if Apply throws,
            // AddAction reports it and the switches keep their state.
            await SystemBoost.Apply(new HashSet<string>(), Executables); options.ForEach(o => o.Selected = false);
            return "Ajustes anteriores restaurados.";
        });
        panel.Children.Add(new WindowsEffectsView());
    }

    /// <summary>
    /// The lambda reads Executables each time it is invoked, not once at construction.
    /// </summary>
    private void BuildMemory(StackPanel panel) => panel.Children.Add(new RamBoostView(() => Executables));
    private void BuildDns(StackPanel panel) => panel.Children.Add(new DnsBoostView());
    private static Border Surface(UIElement child) => new()
    {
        Child = child,
        Background = Brush("#111316"), CornerRadius = new CornerRadius(7), Padding = new Thickness(24), Margin = new Thickness(0, 12, 0, 12)
    };
    private static TextBlock Text(string text, double size, string color) => new() { Text = text, FontSize = size, Foreground = Brush(color), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The cast assumes the converted string yields a solid colour brush.
    /// </summary>
    private static SolidColorBrush Brush(string color) => (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;

    /// <summary>
    /// Ids without an entry fall back to the last glyph.
    /// </summary>
    private static string Icon(string id) => id switch
    {
        "gpu" => "\uE7F4", "keyboard" => "\uE765", "capture" => "\uE714", "power" => "\uE945", "cores" => "\uE950",
        "search" => "\uE721", "sysmain" => "\uE964", "counters" => "\uE9D9", "lastaccess" => "\uE8A5", _ => "\uE7FC"
    };
    private static ControlTemplate Parse(string xml) => (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xml);
    /// <summary>
    /// Each call parses a new template, so every card gets its own instance, and the IsChecked
    /// trigger moves the dot to the right and recolours the track.
    /// </summary>
    private static ControlTemplate SwitchTemplate() => Parse(@"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""CheckBox""><Border x:Name=""track"" Width=""36"" Height=""20"" CornerRadius=""10"" Background=""#242830""><Ellipse x:Name=""dot"" Width=""15"" Height=""15"" Fill=""#E4E7EC"" HorizontalAlignment=""Left"" Margin=""3,0""/></Border><ControlTemplate.Triggers><Trigger Property=""IsChecked"" Value=""True""><Setter TargetName=""track"" Property=""Background"" Value=""#B78D3B""/><Setter TargetName=""dot"" Property=""HorizontalAlignment"" Value=""Right""/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
    /// <summary>
    /// Adds a tab whose content is a fresh panel and returns that panel for the caller to fill, so
    /// tabs appear in the order of the calls.
    /// </summary>
    private static StackPanel Page(TabControl tabs, string title)
    {
        var panel = new StackPanel();
        tabs.Items.Add(new TabItem
        {
            Header = title, Content = panel, Foreground = Brush("#8E99A8"),
            Template = Parse(@"<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""TabItem""><Border x:Name=""tab"" Background=""#0D0F12"" Padding=""22,14"" CornerRadius=""6,6,0,0""><ContentPresenter x:Name=""header"" ContentSource=""Header"" TextElement.Foreground=""{TemplateBinding Foreground}""/></Border><ControlTemplate.Triggers><Trigger Property=""IsSelected"" Value=""True""><Setter TargetName=""tab"" Property=""Background"" Value=""#171A1F""/><Setter TargetName=""header"" Property=""TextElement.Foreground"" Value=""#E8ECF2""/></Trigger></ControlTemplate.Triggers></ControlTemplate>")
        });
        return panel;
    }
    private void AddAction(StackPanel parent, string label, Func<Task<string>> action)
    {
        var button = new Button { Content = label, Margin = new Thickness(6), Padding = new Thickness(18, 12, 18, 12), Background = Brush("#1B1E24"), Foreground = Brush("#DCE2EB"), BorderBrush = Brush("#42403A") };
        parent.Children.Add(button);
        button.Click += async (_, _) =>
        {
            // Disabling the button stops a second click from starting the same action while the
            // first is still awaited.
            button.IsEnabled = false;
            // The progress text is replaced by the action's returned message, or the exception
            // message on failure, and finally re-enables the button in both cases.
            try { status.Text = "Procesando…"; status.Text = await action(); }
            catch (Exception e) { status.Text = "No se completó: " + e.Message + " Puedes restaurar los cambios guardados."; }
            finally { button.IsEnabled = true; }
        };
    }
}
