/*
 * Builds three code-only WPF views. A settings page rebuilds all its controls from a
 * GeneralPreferences object on every Configure call, writes each change back into that object and
 * then invokes the caller's save callback. A monitor shows four chart cards, refreshed each second
 * with CPU, RAM, GPU and network throughput. A dialog lists running applications as check boxes
 * and collects the chosen executable paths. Both refreshing views start their timers on Loaded and
 * stop them on Unloaded, so they sample only while shown.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using BelraRex.Core;
using BelraRex.Performance;

namespace BelraRex.Views;

public sealed class GeneralSettingsView : ScrollViewer
{
    /// <summary>
    /// Holds the object last passed to Configure; UpdateHardware reads it, so before the first
    /// Configure the RAM label stays collapsed.
    /// </summary>
    private GeneralPreferences? current;
    /// <summary>
    /// Created once and reused across Configure calls, which is why Configure first detaches it
    /// from its previous panel: a WPF element can have only one parent, and re-adding it while
    /// still attached throws.
    /// </summary>
    private readonly TextBlock hardware = RamBoostView.Label("");
    private readonly DispatcherTimer hardwareTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly StackPanel root = new() { Margin = new(30, 0, 30, 24) };

    public GeneralSettingsView()
    {
        hardwareTimer.Tick += (_, _) => UpdateHardware();
        // Loaded and Unloaded can fire more than once as the view enters and leaves the visual
        // tree, so the 3-second refresh runs only while the view is on screen.
        Loaded += (_, _) => hardwareTimer.Start();
        Unloaded += (_, _) => hardwareTimer.Stop();
        Content = root;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
    }

    /// <summary>
    /// Each handler built here mutates the given preferences object and then calls save; the other
    /// callbacks are invoked as-is from buttons or toggles.
    /// </summary>
    public void Configure(GeneralPreferences preferences, Action save, Action<bool> startup, Action reset, Action pcBoost, Action dns)
    {
        current = preferences;
        if (hardware.Parent is Panel oldHost)
            oldHost.Children.Remove(hardware);
        // Calling Configure again discards every earlier control and its handlers and rebuilds
        // from scratch against the new preferences.
        root.Children.Clear();
        var header = new DockPanel();
        var defaults = RamBoostView.Button("Restablecer valores predeterminados");
        DockPanel.SetDock(defaults, Dock.Right);
        // The right-docked button is added before the title so that the title, as the last child,
        // fills the remaining width.
        header.Children.Add(defaults); header.Children.Add(RamBoostView.Label("Ajustes generales", 26));
        defaults.Click += (_, _) => reset();
        root.Children.Add(header);
        var preferencesRow = new DockPanel();
        preferencesRow.Children.Add(RamBoostView.Label("Preferencias", 18));
        var preferenceControls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        preferenceControls.Children.Add(RamBoostView.Button("Español (ES)"));
        // The stored size is formatted exactly like the items, so a selection shows only when it
        // matches one of the four listed sizes.
        var size = new ComboBox { ItemsSource = new[] { "1280 × 800", "1440 × 810", "1600 × 950", "1920 × 1080" }, SelectedItem = $"{preferences.WindowWidth} × {preferences.WindowHeight}", Width=180, Height=40, Margin = new Thickness(12,0,0,0) };
        NetworkAnalyzerView.StyleCombo(size);
        preferenceControls.Children.Add(size); preferencesRow.Children.Add(preferenceControls); root.Children.Add(Card(preferencesRow));
        // Attached after the initial selection is set, so building the page does not trigger a
        // save; "1440 × 810" splits on '×' into "1440 " and " 810", which trim and parse to 1440
        // and 810.
        size.SelectionChanged += (_, _) => { if (size.SelectedItem is string s){var parts=s.Split('×');preferences.WindowWidth=int.Parse(parts[0].Trim());preferences.WindowHeight=int.Parse(parts[1].Trim());save();} };
        // Three columns, two equal star columns around a 24-pixel gap, and two rows; cards go into
        // columns 0 and 2.
        var grid=new Grid();grid.ColumnDefinitions.Add(new());grid.ColumnDefinitions.Add(new(){Width=new(24)});grid.ColumnDefinitions.Add(new());grid.RowDefinitions.Add(new());grid.RowDefinitions.Add(new());root.Children.Add(grid);
        // startup runs before the preference is set and saved, so if it throws, Toggle flips the
        // switch back and the stored value and file stay unchanged.
        var behaviour=Section("▣  Comportamiento de la aplicación"); Toggle(behaviour,"Iniciar al iniciar Windows",preferences.StartWithWindows,v=>{startup(v);preferences.StartWithWindows=v;save();}); Toggle(behaviour,"Minimizar a la bandeja al cerrar",preferences.CloseToTray,v=>{preferences.CloseToTray=v;save();}); Add(grid,behaviour,0,0);
        var notifications=Section("♧  Notificaciones"); Toggle(notifications,"Avisar al abrir una conexión de juego",preferences.ConnectionAlerts,v=>{preferences.ConnectionAlerts=v;save();}); Toggle(notifications,"Alertas de servidor no disponible",preferences.ServerAlerts,v=>{preferences.ServerAlerts=v;save();}); Add(grid,notifications,2,0);
        var optimization=Section("⚡  Opciones de optimización");var boost=RamBoostView.Button("Configurar PC Boost");boost.Click+=(_,_)=>pcBoost();optimization.Children.Add(boost);Disabled(optimization,"Usar rutas duales","Requiere nodos y un servicio de túneles. No está disponible en esta versión.");
        // ProbeSeconds 1 maps to index 0, 5 to index 2, and any other value, such as 3, to the
        // middle entry; the reverse mapping yields 1, 5 or 2, so an unlisted value is replaced
        // only after the user changes the selection.
        var precision=new ComboBox{ItemsSource=new[]{"Alta · 1 segundo","Equilibrada · 2 segundos","Ligera · 5 segundos"},SelectedIndex=preferences.ProbeSeconds==1?0:preferences.ProbeSeconds==5?2:1,Margin=new Thickness(0,12,0,12)};optimization.Children.Add(RamBoostView.Label("Precisión del monitoreo",14));NetworkAnalyzerView.StyleCombo(precision);optimization.Children.Add(precision);precision.SelectionChanged += (_,_)=>{preferences.ProbeSeconds=precision.SelectedIndex==0?1:precision.SelectedIndex==2?5:2;save();};
        Disabled(optimization,"Protocolo de redirección · No disponible","No se redirige tráfico sin un servicio de túneles.");Add(grid,optimization,0,1);
        // UpdateHardware runs right after the toggle and once during the build, so the RAM line
        // appears or hides at once instead of waiting up to 3 seconds for the timer.
        var advanced=Section("⚒  Opciones avanzadas");Toggle(advanced,"Monitoreo de hardware",preferences.HardwareMonitor,v=>{preferences.HardwareMonitor=v;save();UpdateHardware();});advanced.Children.Add(hardware);UpdateHardware();Disabled(advanced,"Atajo para reiniciar conexiones","No se reinician las conexiones del sistema desde este launcher.");advanced.Children.Add(RamBoostView.Label("Versión IP del análisis: IPv4",14));var dnsButton=RamBoostView.Button("Restaurar configuración DNS");dnsButton.Click+=(_,_)=>dns();advanced.Children.Add(dnsButton);Add(grid,advanced,2,1);
    }
    private void UpdateHardware()
    {
        // Hidden when no preferences are configured or monitoring is off; in that case no memory
        // snapshot is taken.
        hardware.Visibility = current?.HardwareMonitor == true ? Visibility.Visible : Visibility.Collapsed;
        if (current?.HardwareMonitor == true)
        {
            var (_,available,percent)=MemoryTools.Snapshot();
            // Available bytes are divided by 2^30, so 8589934592 bytes shows as 8.0 GB.
            hardware.Text=$"RAM: {percent}% usada · {available/1073741824d:F1} GB disponibles";
        }
    }
    private static StackPanel Section(string title){var section=new StackPanel();section.Children.Add(new TextBlock{Text=title,FontSize=18,Foreground=RamBoostView.Color("#E4EAF3"),FontWeight=FontWeights.SemiBold,Margin=new(0,0,0,22)});return section;}
    private static void Add(Grid grid, StackPanel content,int col,int row){var card=Card(content);Grid.SetColumn(card,col);Grid.SetRow(card,row);grid.Children.Add(card);}
    private static Border Card(UIElement content)=>new(){Child=content,Padding=new(24),Background=RamBoostView.Color("#111316"),CornerRadius=new(7),Margin=new(0,12,0,12)};
    /// <summary>
    /// Reuses Toggle with a no-op callback, then takes the last child of parent, which is the check
    /// box Toggle just appended, and disables it with the explanation as tooltip.
    /// </summary>
    private static void Disabled(StackPanel parent,string title,string detail){Toggle(parent,title,false,_=>{});var toggle=(CheckBox)parent.Children[^1];toggle.IsEnabled=false;toggle.ToolTip=detail;}
    private static void Toggle(StackPanel parent,string title,bool value,Action<bool> changed){
        var check=new CheckBox{Content=title,IsChecked=value,Foreground=RamBoostView.Color("#DDE5EF"),Margin=new(0,16,0,20)};
        // The template is parsed anew for every switch; when IsChecked is true, the track changes
        // colour and the dot moves from left to right alignment.
        check.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"CheckBox\"><StackPanel Orientation=\"Horizontal\"><Border x:Name=\"track\" Width=\"36\" Height=\"20\" CornerRadius=\"10\" Background=\"#242830\" Margin=\"0,0,14,0\"><Ellipse x:Name=\"dot\" Width=\"15\" Height=\"15\" Fill=\"#E4E7EC\" HorizontalAlignment=\"Left\" Margin=\"3,0\"/></Border><ContentPresenter VerticalAlignment=\"Center\"/></StackPanel><ControlTemplate.Triggers><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"track\" Property=\"Background\" Value=\"#1EBE9C\"/><Setter TargetName=\"dot\" Property=\"HorizontalAlignment\" Value=\"Right\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        parent.Children.Add(check);
        // Guards against re-entry: reverting IsChecked in the catch raises Checked or Unchecked
        // again, which without this flag would call changed a second time.
        bool updating=false;
        void Changed(object? _, RoutedEventArgs __)
        {
            if(updating)return;
            try{changed(check.IsChecked==true);}
            catch(Exception error){updating=true;check.IsChecked=!(check.IsChecked==true);updating=false;MessageBox.Show(error.Message,"SYRIREN PROJECT");}
        }
        // Both events go to one handler, so changed receives the new state whichever way the
        // switch moves.
        check.Checked+=Changed;check.Unchecked+=Changed;
    }
}

/// <summary>
/// Four cards in a two-column UniformGrid form a 2×2 layout.
/// </summary>
public sealed class HardwareMonitorView : UniformGrid
{
    private readonly CpuSampler cpu=new();
    private readonly GpuSampler gpu=new();
    private readonly ResourceChartCard cpuCard=new("CPU · uso total",Brushes.Turquoise,true);
    private readonly ResourceChartCard ramCard=new("MEMORIA RAM · uso físico",Brushes.CornflowerBlue,true);
    private readonly ResourceChartCard gpuCard=new("GPU · motores 3D combinados",Brushes.MediumOrchid,true);
    private readonly ResourceChartCard netCard=new("RED · descarga + subida (Mbps)",Brushes.Goldenrod,false);
    /// <summary>
    /// Maps adapter Id to its last seen byte counters; an adapter's first sample only sets this
    /// baseline and adds nothing to the rate.
    /// </summary>
    private readonly Dictionary<string,(long Receive,long Send)>previous=new();
    private readonly System.Diagnostics.Stopwatch elapsed=System.Diagnostics.Stopwatch.StartNew();
    private readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromSeconds(1)};
    public HardwareMonitorView()
    {
        Columns=2;
        Children.Add(cpuCard);Children.Add(ramCard);Children.Add(gpuCard);Children.Add(netCard);
        // Loaded samples once immediately so the cards fill before the first tick; Unloaded clears
        // the counters, so after reloading, the first network sample per adapter reads zero again.
        timer.Tick+=(_,_)=>Update();Loaded+=(_,_)=>{Update();timer.Start();};Unloaded+=(_,_)=>{timer.Stop();gpu.Dispose();previous.Clear();};
    }
    private void Update()
    {
        var cpuLoad=cpu.Read();cpuCard.Sample(cpuLoad,cpuLoad is null?"Midiendo…":$"{cpuLoad:0}%");
        // For example, 17179869184 bytes total and 4294967296 bytes available show as "12.0 / 16.0
        // GB", with percent taken from the snapshot.
        var (total,available,percent)=MemoryTools.Snapshot();ramCard.Sample(percent,$"{percent}% · {(total-available)/1073741824d:0.0} / {total/1073741824d:0.0} GB");
        var gpuLoad=gpu.Read();gpuCard.Sample(gpuLoad,gpuLoad is null?"Midiendo / no disponible":$"{gpuLoad:0}%");
        UpdateNetwork();
    }
    private void UpdateNetwork()
    {
        // Measures the real time since the previous call and restarts the clock, so rates stay
        // correct even when ticks arrive late.
        double seconds=elapsed.Elapsed.TotalSeconds;elapsed.Restart();long receive=0,send=0;
        foreach(var adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(nic=>nic.OperationalStatus==System.Net.NetworkInformation.OperationalStatus.Up&&nic.NetworkInterfaceType!=System.Net.NetworkInformation.NetworkInterfaceType.Loopback))
        {
            try
            {
                var stats=adapter.GetIPv4Statistics();
                // Negative deltas, such as after a counter reset, are clamped to zero rather than
                // reported as negative traffic.
                if(previous.TryGetValue(adapter.Id,out var prior)){receive+=Math.Max(0,stats.BytesReceived-prior.Receive);send+=Math.Max(0,stats.BytesSent-prior.Send);}
                previous[adapter.Id]=(stats.BytesReceived,stats.BytesSent);
            }
            catch(System.Net.NetworkInformation.NetworkInformationException){}
        }
        // Bytes times 8 give bits, divided by seconds and by 10^6 to give Mbps: 1,250,000 bytes
        // over 1 s is 10.0 Mbps; the .001-second floor avoids division by zero.
        double down=receive*8d/Math.Max(seconds,.001)/1_000_000,up=send*8d/Math.Max(seconds,.001)/1_000_000;
        netCard.Sample(down+up,$"↓ {down:0.0}   ↑ {up:0.0} Mbps");
    }
}

public sealed class MemoryExclusionWindow : Window
{
    private readonly List<CheckBox>rows=[];
    /// <summary>
    /// Compared case-insensitively, so one path in differing letter case is stored once.
    /// </summary>
    private readonly HashSet<string>selected=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Exposes the live set; callers read it after the dialog has closed.
    /// </summary>
    public IEnumerable<string>SelectedPaths=>selected;
    public MemoryExclusionWindow()
    {
        Title="Agregar aplicación · SYRIREN PROJECT";Width=760;Height=650;MinWidth=600;MinHeight=450;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        Background=RamBoostView.Color("#101216");Foreground=RamBoostView.Color("#E1E8F2");
        var host=new DockPanel{Margin=new Thickness(28)};Content=host;
        var header=new StackPanel();DockPanel.SetDock(header,Dock.Top);host.Children.Add(header);
        header.Children.Add(RamBoostView.Label("Agregar aplicación",23));var explanation=RamBoostView.Label("Las aplicaciones elegidas quedarán excluidas de la limpieza.",14);explanation.Margin=new Thickness(0,10,0,22);header.Children.Add(explanation);
        var actions=new StackPanel{Orientation=Orientation.Horizontal};header.Children.Add(actions);
        var processesButton=RamBoostView.Button("Procesos en ejecución");actions.Children.Add(processesButton);
        var browseButton=RamBoostView.Button("Examinar archivo");actions.Children.Add(browseButton);
        var search=new TextBox{Margin=new Thickness(0,18,0,16),Padding=new Thickness(12),ToolTip="Buscar por nombre o ruta"};header.Children.Add(search);
        var actionBar=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,20,0,0)};DockPanel.SetDock(actionBar,Dock.Bottom);host.Children.Add(actionBar);
        var cancel=RamBoostView.Button("Cancelar");cancel.Click+=(_,_)=>DialogResult=false;actionBar.Children.Add(cancel);
        // Adds the paths of checked rows, held in Tag, and closes with true only if the set is
        // non-empty; with nothing selected the window stays open.
        var choose=RamBoostView.Button("Agregar seleccionadas");choose.Click+=(_,_)=>{foreach(var row in rows.Where(r=>r.IsChecked==true))selected.Add((string)row.Tag);if(selected.Count>0)DialogResult=true;};actionBar.Children.Add(choose);
        StackPanel list=new();host.Children.Add(new ScrollViewer{Content=list,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        void Load()
        {
            // Rebuilding clears rows as well, so the search filter and Add button see only the
            // current list.
            list.Children.Clear();rows.Clear();
            foreach(var process in MemoryTools.Applications())
            {
                var check=new CheckBox{Content=process.Name+"  ("+Path.GetFileName(process.Path)+")",Tag=process.Path,Foreground=RamBoostView.Color("#CED8E6"),Margin=new Thickness(6,12,6,12),ToolTip=process.Path};
                rows.Add(check);list.Children.Add(check);
            }
        }
        processesButton.Click+=(_,_)=>Load();
        // Filters on the path stored in Tag, ignoring case; empty text matches every row, since
        // Contains of an empty string is true.
        search.TextChanged+=(_,_)=>{foreach(var row in rows)row.Visibility=((string)row.Tag).Contains(search.Text,StringComparison.OrdinalIgnoreCase)?Visibility.Visible:Visibility.Collapsed;};
        // Picked files are stored as full paths and the dialog closes with true at once; rows
        // checked in the list are not added on this path.
        browseButton.Click+=(_,_)=>{var dialog=new Microsoft.Win32.OpenFileDialog{Title="Excluir aplicación de la limpieza",Filter="Aplicaciones (*.exe)|*.exe",Multiselect=true,CheckFileExists=true};if(dialog.ShowDialog(this)==true){foreach(var path in dialog.FileNames)selected.Add(Path.GetFullPath(path));DialogResult=true;}};
        Load();
    }
}
