/*
 * Builds a network-monitoring screen in code, with four pages switched by a button row and a
 * right-hand drawer over a dimming shade for logs and the speed test. After the view is first
 * shown, a dispatcher timer calls Tick, which probes the chosen target (ICMP to two public
 * resolvers, ICMP to the default gateway, or TCP 443 to a regional endpoint). Each result is
 * stored as a Sample in a list keyed by the destination label, and Draw rebuilds the chart and
 * health figures from the samples in the selected time range. Every probe, scan and stability run
 * uses the lifetime token, which is cancelled when the window closes. AddEvent records notable
 * moments in a bounded queue that the logs drawer lists.
 */
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Documents;
using BelraRex.Performance;
using BelraRex.Core;

namespace BelraRex.Views;

public sealed class NetworkAnalyzerView : Grid {
    /// <summary>
    /// One probe round: First is the main series (Google, the gateway or the AWS endpoint) and
    /// Second is filled only for the internet target (Cloudflare); null means that probe got no
    /// answer.
    /// </summary>
    private sealed record Sample(DateTime Time, double? First, double? Second);

	    private readonly Border shade;
    private readonly Border drawer;
    private readonly StackPanel pages;
    private readonly StackPanel monitor;
    private readonly StackPanel scanner;
    private readonly StackPanel games;
    private readonly StackPanel tools;
    /// <summary>
    /// Keyed by the Destination() label, so each target and region keeps its own history. A
    /// different gateway address therefore starts a fresh list.
    /// </summary>
    private readonly Dictionary<string, List<Sample>> destinationSamples = new();
    /// <summary>
    /// Creates and stores an empty list the first time a destination is read, so callers never get
    /// null. Each read calls Destination(), which for the gateway target enumerates the network
    /// interfaces again.
    /// </summary>
    private List<Sample> Samples => destinationSamples.TryGetValue(Destination(), out var value) ? value : destinationSamples[Destination()] = new();
    /// <summary>
    /// Timestamped event lines, oldest first, capped at 200 by AddEvent.
    /// </summary>
    private readonly Queue<string> events = new();
    private readonly TextBlock health,metrics,summary,ip,adapterLabel,toolSummary,toolOutput,scanOutput,drawerText;
    private readonly Canvas chart;
    private readonly ComboBox regions,range;
    private readonly TextBox host,probeCount;
	    /// <summary>
	    /// Cancelled when the owning window closes; the speed-test and stability sources are linked
	    /// to it so they stop too.
	    /// </summary>
	    private readonly CancellationTokenSource lifetime=new();
	    private readonly System.Windows.Threading.DispatcherTimer timer;
	    /// <summary>
	    /// Set only while a speed test runs, so CloseDrawer can cancel it.
	    /// </summary>
	    private CancellationTokenSource? scanCancellation;
	    private string target="internet",testMode="MTR";
	    /// <summary>
	    /// running mirrors IsVisible; busy stops a new Tick while a slow probe is still pending;
	    /// started makes Start run once.
	    /// </summary>
	    private bool running,busy,started;
	    private DateTime began;
	    private StabilityTest.Report? stabilityReport;
	    public string ServerHost{get;set;}="";
	    public int ServerPort{get;set;}

    public NetworkAnalyzerView(){
        health=Text("Midiendo…",22);metrics=Text("",14);summary=Text("",13);ip=Text("",14);adapterLabel=Text("",14);toolSummary=Text("Prueba seleccionada: MTR",14);toolOutput=Text("",14);scanOutput=Text("Sin escaneo todavía.",14);drawerText=Text("",14);
        // Draw plots from y 32 to 245 and puts the time labels at 259, so 280 px holds them; the
        // width follows the chart's card.
        chart=new Canvas{Height=280};
        // Changing the region redraws even when the target is not AWS; Destination() is then
        // unchanged, so only an event is logged.
        regions=new ComboBox{ItemsSource=AwsRegion.All(),SelectedIndex=0};StyleCombo(regions);regions.SelectionChanged+=(_,_)=>ResetTarget();
        // Indices 0, 1 and 2 are the 1, 5 and 15 minutes that VisibleSamples and Draw read.
        range=new ComboBox{ItemsSource=new[]{"Último minuto","Últimos 5 minutos","Últimos 15 minutos"},SelectedIndex=0,Width=200};StyleCombo(range);range.SelectionChanged+=(_,_)=>Draw();
        host=new TextBox{Width=220,Padding=new(12),Margin=new(4),ToolTip="Host o IP"};probeCount=new TextBox{Text="10",Width=70,TextAlignment=TextAlignment.Center,Padding=new(12),Margin=new(4),ToolTip="Sondas: 1 a 20"};
        // The first interval comes straight from the saved preference; SetProbeSeconds later
        // replaces it with a clamped value.
        timer=new(){Interval=TimeSpan.FromSeconds(new GeneralPreferences().ProbeSeconds)};
        shade=new Border{Background=Brush("#AA000000"),Visibility=Visibility.Collapsed};drawer=new Border{Width=620,HorizontalAlignment=HorizontalAlignment.Right,Background=Brush("#111317"),Visibility=Visibility.Collapsed,Padding=new(28)};
        monitor=new();scanner=new();games=new();tools=new();
        // BuildGames must run before BuildStability, because the stability card is appended to the
        // games page after the server measurement card.
        BuildMonitor();BuildScanner();BuildGames();BuildStability();BuildTools();
        var buttons=new StackPanel{Orientation=Orientation.Horizontal};
        foreach(var (title,page) in new[]{("Monitor",monitor),("Diagnóstico",scanner),("Juegos",games),("Herramientas",tools)}){var button=Button(title);button.Click+=(_,_)=>Show(page);buttons.Children.Add(button);}
        var logs=Button("Registros");logs.Click+=(_,_)=>OpenLogs();buttons.Children.Add(logs);ip.Margin=new(16,0,0,0);buttons.Children.Add(ip);
        pages=new StackPanel{Margin=new(30,0,30,24),Children={buttons,monitor,scanner,games,tools}};Show(monitor);
        // The shade and drawer are added after the scroll viewer, so they render above the pages;
        // while collapsed, they take no input.
        Children.Add(new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Content=pages});Children.Add(shade);Children.Add(drawer);
        // Probes run only while the page is on screen; the first showing starts the session.
        IsVisibleChanged+=(_,_)=>{running=IsVisible;if(running&&!started){began=DateTime.Now;Start();}};
    }
    void Show(StackPanel chosen) => new[]{monitor,scanner,games,tools}.ToList().ForEach(c=>c.Visibility=c==chosen?Visibility.Visible:Visibility.Collapsed);

    /// <summary>
    /// Builds the target row, the health card and the chart card. Range is inserted as the first
    /// child and docked right, so the options panel, as the last child, fills the remaining width.
    /// </summary>
    void BuildMonitor(){
        var row=new DockPanel();
        var options=new StackPanel{Orientation=Orientation.Horizontal};
        row.Children.Add(options);
        var targets=new[]{("Internet","internet"),("Puerta de enlace","gateway"),("Amazon AWS","aws")};
	        // ResetTarget after changing target makes Draw switch to the new destination's stored
	        // samples right away, instead of waiting for the next Tick.
	        foreach(var (label,key) in targets){var button=Button(label);options.Children.Add(button);button.Click+=(_,_)=>{target=key;ResetTarget();};}
        options.Children.Add(regions);
        regions.Margin=new(10,4,0,4);
        regions.ToolTip="Regiones AWS · endpoint público EC2, TCP 443. No son nodos de ruta Syriren.";
        DockPanel.SetDock(range,Dock.Right);
        row.Children.Insert(0,range);
        monitor.Children.Add(Card(row));

        var grid=new Grid();
        // Fixed 300 px health column, 24 px gap, and a star column that gives the chart whatever
        // width is left.
        grid.ColumnDefinitions.Add(new(){Width=new(300)});
        grid.ColumnDefinitions.Add(new(){Width=new(24)});
        grid.ColumnDefinitions.Add(new());

        var left=new StackPanel();
        left.Children.Add(Text("Salud de la conexión",16));
        health.Margin=new(12,10,12,10);health.TextAlignment=TextAlignment.Center;
        left.Children.Add(new Border{Child=health,Background=Brush("#143035"),CornerRadius=new(18)});
        left.Children.Add(metrics);
        grid.Children.Add(Card(left));

        var center=new StackPanel();
        var seriesPanel=new DockPanel();
        seriesPanel.Children.Add(Text("Gráfico de latencia",16));
        var legend=Text("● Google     ● Cloudflare",13);legend.Foreground=Brush("#D2A0E7");legend.HorizontalAlignment=HorizontalAlignment.Right;
        seriesPanel.Children.Add(legend);center.Children.Add(seriesPanel);
        center.Children.Add(chart);summary.Margin=new(0,15,0,0);center.Children.Add(summary);
        var chartCard=Card(center);Grid.SetColumn(chartCard,2);grid.Children.Add(chartCard);
        monitor.Children.Add(grid);
        monitor.Children.Add(Text("Internet: ICMP a Google y Cloudflare. AWS: conexión TCP al endpoint regional. Un ICMP bloqueado no demuestra pérdida del tráfico de juego.",12));
    }

    void BuildScanner(){
        var header=new DockPanel();
        header.Children.Add(Text("Diagnóstico de conexión",20));
        // Same docking pattern as the monitor row: the button goes in first and docks right, and
        // the title fills the rest.
        var primary=Button("Iniciar escaneo");DockPanel.SetDock(primary,Dock.Right);header.Children.Insert(0,primary);
        primary.Click+=(_,_)=>OpenScanner();
        scanner.Children.Add(Card(header));
        scanner.Children.Add(Card(scanOutput));
    }

    void BuildGames(){
        games.Children.Add(Card(Text("Ping para juegos · MU Syriren",20)));
        var test=Button("Medir conexión al servidor de MU");
        games.Children.Add(test);
        TextBlock output=Text("Sin medición",14);
        games.Children.Add(Card(output));
	        // Sends eight probes to ServerHost:ServerPort as they stand at click time. The button
	        // stays disabled until the await ends, and any failure shows only its message.
	        test.Click+=async(_,_)=>{test.IsEnabled=false;try{var result=await LatencyProbe.MeasureAsync(ServerHost,ServerPort,8,lifetime.Token);output.Text=$"{ServerHost}:{ServerPort}\n\nTCP: {result.MedianMs:0.0} ms · {result.Received}/{result.Sent} respuestas\nMínimo {result.MinMs:0.0} ms · Máximo {result.MaxMs:0.0} ms\nFluctuación {result.JitterMs:0.0} ms";}catch(Exception ex){output.Text=ex.Message;}finally{test.IsEnabled=true;}};
    }

    void BuildTools(){
        var row=new StackPanel{Orientation=Orientation.Horizontal};
        row.Children.Add(Text("Elige tu prueba",17));
        // Only records the chosen mode; RunTools reads testMode when the start button is pressed.
        foreach(var name in new[]{"MTR","Ping","TCPing"}){var button=Button(name);row.Children.Add(button);button.Click+=(_,_)=>{testMode=name;toolSummary.Text="Prueba seleccionada: "+name;};}
        row.Children.Add(host);row.Children.Add(probeCount);
        var run=Button("Iniciar ▶");row.Children.Add(run);run.Click+=async(_,_)=>await RunTools(run);
        tools.Children.Add(Card(row));
        adapterLabel.Margin=new(0,5,0,5);
        tools.Children.Add(Card(adapterLabel));
        var content=new Grid();
        content.ColumnDefinitions.Add(new(){Width=new(280)});content.ColumnDefinitions.Add(new(){Width=new(20)});content.ColumnDefinitions.Add(new());
        var summaryCard=Card(toolSummary);summaryCard.MinHeight=420;content.Children.Add(summaryCard);
        var output=new StackPanel();output.Children.Add(Text("Resultados",17));
        toolOutput.Margin=new(0,28,0,0);
        output.Children.Add(toolOutput);
        var outputCard=Card(output);outputCard.MinHeight=420;Grid.SetColumn(outputCard,2);content.Children.Add(outputCard);
        tools.Children.Add(content);
    }

    /// <summary>
    /// Replaces the drawer content on every call. The top bar docks top, the optional footer docks
    /// bottom, and the scrolling content is added last so it fills the space between them.
    /// </summary>
    void ShowDrawer(string title,UIElement content,UIElement? footer=null){
        var panel=new DockPanel();
        var top=new DockPanel();
        var close=Button("✕");DockPanel.SetDock(close,Dock.Right);top.Children.Add(close);top.Children.Add(Text(title,20));
        DockPanel.SetDock(top,Dock.Top);panel.Children.Add(top);
        close.Click+=(_,_)=>CloseDrawer();
        if(footer!=null){DockPanel.SetDock(footer,Dock.Bottom);panel.Children.Add(footer);}
        panel.Children.Add(new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
	        drawer.Child=panel;shade.Visibility=drawer.Visibility=Visibility.Visible;
	    }
	    /// <summary>
	    /// Closing also cancels a running speed test; the null check covers the case where none is
	    /// running.
	    /// </summary>
	    void CloseDrawer(){scanCancellation?.Cancel();shade.Visibility=drawer.Visibility=Visibility.Collapsed;}
    /// <summary>
    /// Clamps to 1–5 seconds; for example 10 becomes 5 and 0 becomes 1.
    /// </summary>
    public void SetProbeSeconds(int seconds)=>timer.Interval=TimeSpan.FromSeconds(Math.Clamp(seconds,1,5));

    void Start(){
        if(started)return;
        started=true;
        // The first active adapter is shown; with none found, both labels fall back to placeholder
        // text.
        var adapter=DnsAdapter.Active().FirstOrDefault();
        ip.Text="Dirección IP local   "+(adapter?.LocalAddress??"No disponible");
        adapterLabel.Text="Interfaz: "+(adapter?.Name??"No disponible")+" · IP local "+(adapter?.LocalAddress??"—");
        AddEvent("Monitorización iniciada");
        // Tick is subscribed before the timer starts. The direct call below takes a first sample
        // without waiting a full interval; its task is not awaited.
        timer.Tick+=async(_,_)=>await Tick();timer.Start();
        Tick();
        var window=Window.GetWindow(this);
	        // Hooked only if the view already has a window; on close it stops the timer and
	        // cancels every token derived from lifetime.
	        if(window!=null)window.Closed+=(_,_)=>{timer.Stop();lifetime.Cancel();scanCancellation?.Cancel();};
    }

    /// <summary>
    /// The stability card keeps its own per-run cancellation source. It is linked to lifetime, so
    /// closing the window also ends a run.
    /// </summary>
    private void BuildStability(){
        var panel=new StackPanel();
        panel.Children.Add(Text("Estabilidad de Internet y MU · 30 segundos",19));
        panel.Children.Add(Text("Compara Google y Cloudflare por ICMP y el puerto de MU por TCP, sin saturar la conexión.",14));
        var buttons=new StackPanel{Orientation=Orientation.Horizontal};
        var run=Button("Iniciar prueba de 30 segundos");
        var cancel=Button("Cancelar");var save=Button("Guardar evidencia");save.IsEnabled=stabilityReport is not null;cancel.IsEnabled=false;
        buttons.Children.Add(run);buttons.Children.Add(cancel);buttons.Children.Add(save);panel.Children.Add(buttons);
        var output=Text(stabilityReport is null?"Sin prueba todavía.":StabilityTest.Describe(stabilityReport),14);panel.Children.Add(output);
        CancellationTokenSource? cancellation=null;
        cancel.Click+=(_,_)=>cancellation?.Cancel();
        // Progress reports rewrite the output during the run. On cancel or failure, Save is
        // re-enabled only if an earlier complete report is still kept. The finally block always
        // disposes the source and restores the button states.
        run.Click+=async(_,_)=>{run.IsEnabled=false;cancel.IsEnabled=true;save.IsEnabled=false;cancellation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);try{stabilityReport=await StabilityTest.Run(ServerHost,ServerPort,new Progress<StabilityTest.Report>(report=>output.Text=StabilityTest.Describe(report)),cancellation.Token);output.Text="Prueba completada\n"+StabilityTest.Describe(stabilityReport);save.IsEnabled=true;AddEvent("Prueba de estabilidad de 30 segundos completada");}catch(OperationCanceledException){output.Text="Prueba cancelada; no se certifica una medición completa de 30 segundos.";save.IsEnabled=stabilityReport is not null;}catch(Exception ex){output.Text="No se completó: "+ex.Message;save.IsEnabled=stabilityReport is not null;}finally{cancellation.Dispose();cancellation=null;run.IsEnabled=true;cancel.IsEnabled=false;}};
        save.Click+=(_,_)=>SaveStability();
        games.Children.Add(Card(panel));
    }

    /// <summary>
    /// Writes the last complete stability report as indented JSON under a timestamped name. A
    /// dismissed dialog returns a non-true result and writes nothing; only I/O and access errors
    /// are caught and shown.
    /// </summary>
    private void SaveStability(){
        if(stabilityReport is null)return;
        var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Evidencia JSON|*.json",FileName=$"Syriren-conexion-{DateTime.Now:yyyyMMdd-HHmmss}.json"};
        if(dialog.ShowDialog(Window.GetWindow(this))is not true)return;
        try{File.WriteAllText(dialog.FileName,JsonSerializer.Serialize(stabilityReport,new JsonSerializerOptions{WriteIndented=true}));}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){MessageBox.Show("No se pudo guardar: "+ex.Message,"Syriren Project");}
    }

    void ResetTarget(){AddEvent("Destino seleccionado: "+Destination());Draw();}
    /// <summary>
    /// Produces both the display label and the sample-list key. For AWS it falls back to "AWS" when
    /// no region is selected.
    /// </summary>
    string Destination()=>target switch{"aws"=>(regions.SelectedItem as AwsRegion)?.Label??"AWS","gateway"=>Gateway()??"Puerta de enlace no disponible",_=>"Internet · Google + Cloudflare"};
    static string? Gateway()=>NetworkInterface.GetAllNetworkInterfaces().Where(a=>a.OperationalStatus==OperationalStatus.Up).SelectMany(a=>a.GetIPProperties().GatewayAddresses).Select(a=>a.Address).FirstOrDefault(a=>a.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork&&!a.Equals(System.Net.IPAddress.Any))?.ToString();

    /// <summary>
    /// One probe cycle. Cancellation is swallowed silently; other failures mark health as
    /// unavailable and log the message, and busy is always cleared in finally.
    /// </summary>
    async Task Tick(){
        if(busy||!running||lifetime.IsCancellationRequested)return;
        busy=true;

        string? destination=null;
        try{
            double? first=null,second=null;
            // The label is captured before the awaits, so the check after probing can tell whether
            // the user switched target meanwhile.
            destination=Destination();
            if(target=="internet"){
	                // Both pings run concurrently; WhenAll returns results in argument order, so
	                // results[0] is Google and results[1] is Cloudflare.
	                var results=await Task.WhenAll(NetworkTests.Ping("8.8.8.8",lifetime.Token),
	                    NetworkTests.Ping("1.1.1.1",lifetime.Token));
                (first,second)=(results[0],results[1]);
            }else if(target=="gateway"){
                // No gateway gives a null First, so the round is stored and shown as an unanswered
                // probe.
                var gateway=Gateway();first=gateway==null?null:await NetworkTests.Ping(gateway,lifetime.Token);
            }else{
                // One TCP connect to port 443 on the region's host; with a single probe, the
                // median is that probe's time.
                first=(await LatencyProbe.MeasureAsync(((AwsRegion)regions.SelectedItem).Host,443,1,lifetime.Token)).MedianMs;
            }
            // Drops the result if the destination changed during the probe, so it never lands in
            // the new target's list.
            if(destination!=Destination())return;
            // The previous value is read before the new sample is added; it feeds the spike check
            // below.
            var previousSample=Samples.LastOrDefault();
	            var previous=previousSample?.First;
	            Samples.Add(new(DateTime.Now,first,second));
	            // A spike means more than 20 ms above the previous answered value: 30 to 55 ms
	            // logs one, 30 to 50 ms does not.
	            if(first==null)AddEvent("Sonda sin respuesta: "+destination);
	            else if(previous!=null&&first.Value>previous.Value+20)AddEvent($"Pico detectado ({first:0} ms)");
	            Draw();
	        }catch(OperationCanceledException){}catch(Exception ex){health.Text="No disponible";AddEvent("Medición no disponible: "+ex.Message);}finally{busy=false;}
	    }

    /// <summary>
    /// Range index 1 means 5 minutes, 2 means 15, and anything else means 1; samples older than
    /// that are left out.
    /// </summary>
    IReadOnlyList<Sample> VisibleSamples(){
        var minutes=range.SelectedIndex==1?5:range.SelectedIndex==2?15:1;
        return Samples.Where(s=>s.Time>=DateTime.Now.AddMinutes(-minutes)).ToList();
    }

	    /// <summary>
	    /// Rebuilds the whole chart on each call. Below 100 px width, for example before the first
	    /// layout, it returns early without touching health or metrics either.
	    /// </summary>
	    void Draw(){
	        chart.Children.Clear();
	        var width=chart.ActualWidth;if(width<100)return;
	        // 40 px on the left holds the value labels, and 12 px is kept free on the right.
	        const double left=40,top=32,bottom=245;var right=width-12;
        var visible=VisibleSamples();
        // Health figures use only the First series; Second affects just the plotted line and the
        // scale ceiling.
        var answered=visible.Where(s=>s.First.HasValue).Select(s=>s.First!.Value).ToList();
        var values=visible.SelectMany(s=>new[]{s.First,s.Second}).Where(v=>v.HasValue).Select(v=>v!.Value).ToList();
        // Rounds the largest value up to a multiple of 20, with 20 as the minimum: a maximum of 47
        // gives 60, 12 gives 20, and no values gives 100.
        double ceiling=Math.Max(20,values.Count>0?Math.Ceiling(values.Max()/20)*20:100);
        // Five gridlines from top to bottom, labelled ceiling down to 0; with a ceiling of 60 they
        // read 60, 45, 30, 15, 0.
        for(int i=0;i<=4;i++){
            double y=top+(bottom-top)*i/4;
            chart.Children.Add(new Line{X1=left,Y1=y,X2=right,Y2=y,Stroke=Brush("#242B34")});
            double value=ceiling*(4-i)/4;
            Place(Text(value.ToString("0"),11),0,y-8);
        }
        var minutes=range.SelectedIndex==1?5:range.SelectedIndex==2?15:1;
        var end=DateTime.Now;var start=end.AddMinutes(-minutes);
        for(int i=0;i<=4;i++){
            double x=left+(right-left)*i/4;
            // Time labels at each quarter of the window; the last one is shifted 50 px left so it
            // stays inside the canvas.
            Place(Text(start.AddSeconds(minutes*60*i/4.0).ToString("HH:mm:ss"),11),x-(i==4?50:18),bottom+14);
        }

	        // The main series is always plotted; the second line appears only for the internet
	        // target.
	        Plot(visible,s=>s.First,"#CB6CE5",start,end,left,right,top,bottom,ceiling);if(target=="internet")Plot(visible,s=>s.Second,"#E8B14C",start,end,left,right,top,bottom,ceiling);
	        foreach(var sample in visible){
	            double x=left+(sample.Time-start).TotalSeconds/(end-start).TotalSeconds*(right-left);
	            // A short marker near the baseline for every sample, coloured by whether the main
	            // probe answered.
	            chart.Children.Add(new Line{X1=x,Y1=241,X2=x+2,Y2=241,Stroke=Brush(sample.First==null?"#D99849":"#35C6AC"),StrokeThickness=4});
	        }
	        // With no answered samples in range, the metrics show dashes and the summary keeps its
	        // previous text.
	        if(answered.Count==0){health.Text="Sin respuesta / sin muestras";metrics.Text="Latencia             —\n\nPicos                 —\n\nFluctuación          —\n\nSondas sin respuesta —\n\nConteo de fallos      —";return;}
        // Jitter is the mean absolute step between consecutive answered values; for 20, 30, 25 it
        // is (10 + 5) / 2 = 7.5 ms.
        double jitter=answered.Count>1?answered.Zip(answered.Skip(1),(a,b)=>Math.Abs(b-a)).Average():0;
        int lost=visible.Count-answered.Count;
        // Counts consecutive rises of more than 20 ms; 20, 45, 50 gives 1.
        int spikes=answered.Zip(answered.Skip(1),(a,b)=>b>a+20?1:0).Sum();
        // The label turns unstable on any loss or jitter above 20 ms, but the colour depends on
        // loss alone.
        health.Text=lost>0||jitter>20?"♥ Inestable":"♥ Estable";health.Foreground=Brush(lost>0?"#D9B64E":"#36D5C1");
        // Loss percentage is unanswered over visible samples; 3 missing out of 60 shows 5%. Max(1,
        // …) keeps the divisor non-zero.
        metrics.Text=$"Latencia                 {answered.Last():0} ms\n\nPicos                     {spikes}\n\nFluctuación              {jitter:0.0} ms\n\nSondas sin respuesta     {100.0*lost/Math.Max(1,visible.Count):0}%\n\nConteo de fallos          {lost}";
        summary.Text=$"Prom. {answered.Average():0} ms    Mín. {answered.Min():0} ms    Máx. {answered.Max():0} ms\n\n● Latencia     ▰ Sonda respondida     ▰ Sonda sin respuesta";
    }

	    /// <summary>
	    /// Splits a series into separate polylines at every null, so missing probes leave a gap. x
	    /// is proportional to time within the window and y is inverted; with a ceiling of 60, a
	    /// value of 30 lands at 245 - 0.5 × 213 = 138.5.
	    /// </summary>
	    void Plot(IReadOnlyList<Sample> source,Func<Sample,double?> select,string color,DateTime start,DateTime end,double left,double right,double top,double bottom,double ceiling){
	        var line=new Polyline{Stroke=Brush(color),StrokeThickness=1.5};
	        foreach(var sample in source){
	            var value=select(sample);
	            if(value==null){
	                // Only segments that already have points are added, so runs of nulls add no
	                // empty shapes.
	                if(line.Points.Count>0)chart.Children.Add(line);
	                line=new Polyline{Stroke=Brush(color),StrokeThickness=1.5};
	                continue;
	            }
	            line.Points.Add(new(left+(sample.Time-start).TotalSeconds/(end-start).TotalSeconds*(right-left),bottom-value.Value/ceiling*(bottom-top)));
	        }
	        if(line.Points.Count>0)chart.Children.Add(line);
	    }

	    void Place(UIElement element,double x,double y){Canvas.SetLeft(element,x);Canvas.SetTop(element,y);chart.Children.Add(element);}
    /// <summary>
    /// Drops the oldest lines once the queue exceeds 200, so the log drawer never lists more.
    /// </summary>
    void AddEvent(string text){events.Enqueue($"{DateTime.Now:dd/MM/yyyy HH:mm:ss}   {text}");while(events.Count>200)events.Dequeue();}

    /// <summary>
    /// Builds a snapshot when opened; it does not update while open. Ping figures cover the current
    /// destination's whole history, not just the chart range, and events are listed newest first.
    /// </summary>
    void OpenLogs(){
        var panel=new StackPanel();
        var answered=Samples.Where(s=>s.First.HasValue).Select(s=>s.First!.Value).ToList();
        var summaryText=answered.Count>0?$"Ping más alto   {answered.Max():0.0} ms\nPing más bajo   {answered.Min():0.0} ms\nPing promedio   {answered.Average():0.0} ms":"Sin mediciones";
        var session=new StackPanel();session.Children.Add(Text("Datos de sesión",18));
        var block=Text($"Iniciado {began:dd/MM/yyyy HH:mm:ss}    Servidor {Destination()}",14);block.Margin=new(0,22,0,18);session.Children.Add(block);
        var grid=new Grid();grid.ColumnDefinitions.Add(new());grid.ColumnDefinitions.Add(new(){Width=new(16)});grid.ColumnDefinitions.Add(new());
        grid.Children.Add(Card(Text(adapterLabel.Text+"\n\nProtocolo   "+(target=="aws"?"TCP 443":"ICMP"),14)));
        var summaryCard=Card(Text(summaryText,14));Grid.SetColumn(summaryCard,2);grid.Children.Add(summaryCard);
        session.Children.Add(grid);panel.Children.Add(Card(session));
        var eventsPanel=new StackPanel();eventsPanel.Children.Add(Text("Eventos",18));
        var list=new StackPanel{Margin=new(0,22,0,0)};
        foreach(var item in events.Reverse()){var row=Text(item,14);row.Margin=new(0,12,0,12);list.Children.Add(row);}
        if(events.Count==0)list.Children.Add(Text("Sin eventos registrados todavía.",14));
        eventsPanel.Children.Add(list);
        var eventsCard=Card(eventsPanel);eventsCard.MinHeight=340;panel.Children.Add(eventsCard);
	        ShowDrawer("Registros registrados",panel);
    }

    /// <summary>
    /// Each opening creates a fresh SpeedTestPanel. The result is written to the scanner page, so
    /// it stays visible after the drawer closes.
    /// </summary>
    void OpenScanner(){
        var content=new SpeedTestPanel();
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
        var close=Button("Cerrar");var begin=Button("Iniciar prueba");actions.Children.Add(close);actions.Children.Add(begin);
        close.Click+=(_,_)=>CloseDrawer();
        begin.Click+=async(_,_)=>{
            begin.IsEnabled=false;
            // Stored in the shared field so CloseDrawer can cancel it; the finally block clears
            // the field only if no later run has replaced it.
            var scan=scanCancellation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try{var result=await content.Run(scan.Token);scanOutput.Text=$"Descarga {result.Download:0.0} Mbps · Subida {result.Upload:0.0} Mbps";begin.Content="Repetir prueba";AddEvent("Prueba de velocidad completada");}
            catch(OperationCanceledException){scanOutput.Text="Prueba cancelada.";}
            catch(Exception ex){scanOutput.Text="No se completó: "+ex.Message;}
            finally{begin.IsEnabled=true;if(scanCancellation==scan)scanCancellation=null;scan.Dispose();}
        };
        ShowDrawer("Escaneo de conexión",content,actions);
    }

    /// <summary>
    /// Validates the count (1–20) and the host: anything longer than 253 characters, or that
    /// CheckHostName cannot classify as a name or IP address, is rejected. Cancellation ends
    /// silently, other errors show their message, and the button is always re-enabled.
    /// </summary>
    async Task RunTools(Button button){
        if(!int.TryParse(probeCount.Text,out var count)||count is<1 or>20){toolOutput.Text="Cantidad permitida: 1 a 20 sondas.";return;}
        var destination=host.Text.Trim();
        if(destination.Length>253||Uri.CheckHostName(destination)==UriHostNameType.Unknown){toolOutput.Text="Escribe un host o IP válido, sin URL ni parámetros.";return;}
        button.IsEnabled=false;
        try{
            toolSummary.Text="Midiendo "+testMode+"…";
            // MTR ignores the probe count; each progress string replaces the output, and the final
            // trace replaces it once more.
            if(testMode=="MTR")
            {
                toolOutput.Text=await NetworkTests.Trace(destination,new Progress<string>(s=>toolOutput.Text=s),lifetime.Token);
                toolSummary.Text="MTR breve completado";
                return;
            }
            var log=new StringBuilder();
            var values=new List<double>();
            // Probes run one after another, and the log is redrawn after each, so results appear
            // as they arrive.
            for(int i=0;i<count;i++){
	                double? ms=testMode=="Ping"
	                    ?await NetworkTests.Ping(destination,lifetime.Token)
	                    :(await LatencyProbe.MeasureAsync(destination,443,1,lifetime.Token)).MedianMs;
                if(ms!=null)values.Add(ms.Value);
                log.AppendLine($"{i+1}. {destination}{(testMode=="TCPing"?":443/tcp":"/icmp")} · {(ms==null?"Sin respuesta":ms.Value.ToString("0.0")+" ms")}");
                toolOutput.Text=log.ToString();
            }
            toolSummary.Foreground=Brush(values.Count>0?"#67D4B1":"#DCAD5C");
            // Failure share is failed over sent; 10 sent with 8 answers shows 2 failures and 20%.
            // The count is at least 1 here, so the division is safe from zero.
            toolSummary.Text=$"Estado de {testMode}\n\nEnviadas / recibidas   {count}/{values.Count}\n\nFallos    {count-values.Count}\n\nFallo     {100.0*(count-values.Count)/count:0}%\n\n"+(values.Count>0?$"Promedio    {values.Average():0.0} ms\n\nMínimo    {values.Min():0.0} ms\n\nMáximo    {values.Max():0.0} ms":"Sin respuestas");
        }catch(OperationCanceledException){}catch(Exception ex){toolOutput.Text="No se completó: "+ex.Message;}finally{button.IsEnabled=true;}
    }

    /// <summary>
    /// Sizes above 15 get the brighter heading colour and smaller sizes the muted body colour.
    /// </summary>
    static TextBlock Text(string text,double size=14)=>new(){Text=text,FontSize=size,Foreground=Brush(size>15?"#DFE7F1":"#8E9FB5"),TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center};
    /// <summary>
    /// Parses the colour string on every call and returns a new brush each time.
    /// </summary>
    static SolidColorBrush Brush(string value)=>(SolidColorBrush)new BrushConverter().ConvertFromString(value)!;
    static Button Button(string text)=>new(){Content=text,Background=Brush("#1B1F26"),Foreground=Brush("#DEE7F1"),BorderBrush=Brush("#303741"),Margin=new(4),Padding=new(15,12,15,12)};
    static Border Card(UIElement content)=>new(){Child=content,Background=Brush("#111316"),BorderBrush=Brush("#282F39"),BorderThickness=new(1),CornerRadius=new(7),Padding=new(24),Margin=new(0,12,0,12)};

    /// <summary>
    /// Replaces the combo's template with a XAML one. A toggle button is bound two-way to
    /// IsDropDownOpen, and the popup keeps the PART_Popup name the ComboBox looks for. Items render
    /// through an ItemsPresenter in a scroll viewer capped at 360 px.
    /// </summary>
    internal static void StyleCombo(ComboBox combo){
        combo.Foreground=Brush("#DDE6F2");combo.MinHeight=42;
        combo.ItemContainerStyle=new Style(typeof(ComboBoxItem));combo.ItemContainerStyle.Setters.Add(new Setter(Control.BackgroundProperty,Brush("#1C2028")));combo.ItemContainerStyle.Setters.Add(new Setter(Control.ForegroundProperty,Brush("#DDE6F2")));
        combo.Template=(ControlTemplate)System.Windows.Markup.XamlReader.Parse("""
<ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ComboBox"><Grid><ToggleButton IsChecked="{Binding IsDropDownOpen,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}"><ToggleButton.Template><ControlTemplate TargetType="ToggleButton"><Border Background="#1B1F26" BorderBrush="#303741" BorderThickness="1" CornerRadius="5" Padding="12,9"><ContentPresenter/></Border></ControlTemplate></ToggleButton.Template><Grid><ContentPresenter TextElement.Foreground="#DDE6F2" Content="{TemplateBinding SelectionBoxItem}" ContentTemplate="{TemplateBinding ItemTemplate}" ContentTemplateSelector="{TemplateBinding ItemTemplateSelector}" Margin="0,0,20,0"/><TextBlock Text="⌄" Foreground="#DDE6F2" HorizontalAlignment="Right"/></Grid></ToggleButton><Popup x:Name="PART_Popup" IsOpen="{TemplateBinding IsDropDownOpen}" Placement="Bottom" AllowsTransparency="True"><Border Background="#1B1F26" BorderBrush="#343C49" BorderThickness="1" Padding="8" MinWidth="260"><ScrollViewer MaxHeight="360"><ItemsPresenter/></ScrollViewer></Border></Popup></Grid></ControlTemplate>
""");
    }
}
