/*
 * Builds a WPF panel that shows memory use, lets the user trim application memory by hand or by a
 * timed routine, and keeps a list of excluded applications. The constructor loads preferences,
 * builds three cards and writes every control change back to BoostPreferences at once. A
 * three-second DispatcherTimer, started on the first Loaded event and stopped when the owning
 * window closes, refreshes the readout. When the routine is on and MemoryTrimPolicy.Due allows it,
 * the timer calls Clean either on the tick a game process first appears or while memory load is 80
 * or more. The tick and Clean share the cleaning flag, and Clean stamps LastTrim, which the next
 * due check reads.
 */
using BelraRex.Performance;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelraRex.Views;

/// <summary>
/// Trims the working sets of running applications, on demand or by a routine.
/// It never terminates applications.
/// </summary>
public sealed class RamBoostView : StackPanel
{
    private readonly TextBlock usage;
    private readonly TextBlock state;
    private readonly TextBlock result;
    private readonly ProgressBar bar;
    private readonly StackPanel exceptions;
    private readonly BoostPreferences preferences;
    /// <summary>
    /// Called afresh on each tick and each clean, so changes to the game list are picked up without
    /// rebuilding the view.
    /// </summary>
    private readonly Func<IEnumerable<string>> gamePaths;
    private readonly System.Windows.Threading.DispatcherTimer timer;
    /// <summary>
    /// cleaning is set for the whole of Clean so a button press and a timer tick cannot start two
    /// trims at once; hadGame holds the game state seen on the previous tick so that a game start
    /// is detected only once.
    /// </summary>
    private bool cleaning, hadGame;

    public RamBoostView(Func<IEnumerable<string>> paths)
    {
        gamePaths = paths;
        preferences = BoostPreferences.Load();
        // Keeps the interval between 1 and 24 hours; a clamped value that is not one of the combo
        // box items (for example 5) leaves the box with no selection.
        preferences.TrimIntervalHours = Math.Clamp(preferences.TrimIntervalHours, 1, 24);
        usage = Label("");
        state = Label("");
        result = Label("Listo para limpiar memoria recuperable de aplicaciones. No se cierran programas.");
        // The 0–100 range lets memory.Load be assigned directly in Refresh.
        bar = new ProgressBar { Maximum = 100, Height = 24, Margin = new Thickness(0, 24, 0, 20), Foreground = Color("#B58D42"), Background = Color("#20242B"), BorderThickness = new Thickness(0) };
        exceptions = new StackPanel();
        timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

        var hero = new StackPanel();
        var top = new DockPanel();
        var clean = Button("✦  Limpiar");
        clean.Background = Color("#B38B3E"); clean.Foreground = Color("#FFFFFF");
        DockPanel.SetDock(clean, Dock.Right); top.Children.Add(clean);
        // Clean catches its own exceptions, so this handler needs no try block.
        clean.Click += async (_, _) => await Clean();
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        var name = Label("Limpiador de RAM", 19); name.FontWeight = FontWeights.SemiBold; title.Children.Add(name);
        state.Margin = new Thickness(20, 3, 0, 0); title.Children.Add(state);
        top.Children.Add(title); hero.Children.Add(top); hero.Children.Add(bar); hero.Children.Add(usage);
        Children.Add(Card(hero));

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Children.Add(grid);

        var routine = new StackPanel();
        var automation = new StackPanel { Orientation = Orientation.Horizontal };
        automation.Children.Add(Label("Rutina", 17));
        var automatic = new CheckBox
        {
            Content = "Automatizar limpiezas",
            IsChecked = preferences.AutomaticMemoryTrim,
            Foreground = Color("#D9E1EC"), Margin = new Thickness(24, 0, 0, 0)
        };
        // Replaces the check box look with a switch: the trigger on IsChecked recolors the track
        // and moves the dot from left to right.
        automatic.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"CheckBox\"><StackPanel Orientation=\"Horizontal\"><Border x:Name=\"track\" Width=\"36\" Height=\"20\" CornerRadius=\"10\" Background=\"#242830\" Margin=\"0,0,14,0\"><Ellipse x:Name=\"dot\" Width=\"15\" Height=\"15\" Fill=\"#E4E7EC\" HorizontalAlignment=\"Left\" Margin=\"3,0\"/></Border><ContentPresenter VerticalAlignment=\"Center\"/></StackPanel><ControlTemplate.Triggers><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"track\" Property=\"Background\" Value=\"#B78D3B\"/><Setter TargetName=\"dot\" Property=\"HorizontalAlignment\" Value=\"Right\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        automation.Children.Add(automatic);
        routine.Children.Add(automation);
        var when = Label("Ejecutar cuando:", 14);
        when.Foreground = Color("#8899AF");
        when.Margin = new Thickness(0, 28, 0, 18);
        routine.Children.Add(when);
        var onGame = new RadioButton
        {
            Content = "Comienza una sesión de juego",
            GroupName = "RamRoutine",
            IsChecked = preferences.TrimOnGameStart,
            Foreground = Color("#D9E1EC"),
            Margin = new Thickness(0, 0, 0, 20)
        };
        var threshold = new RadioButton
        {
            Content = "Hay presión de memoria (80% o más)",
            GroupName = "RamRoutine",
            IsChecked = !preferences.TrimOnGameStart,
            Foreground = Color("#D9E1EC"),
            Margin = new Thickness(0, 0, 0, 18)
        };
        routine.Children.Add(onGame);
        routine.Children.Add(threshold);
        var interval = new ComboBox
        {
            ItemsSource = new[] { 1, 3, 6, 12, 24 },
            SelectedItem = preferences.TrimIntervalHours,
            Height = 36,
            Width = 180,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        routine.Children.Add(Label("Intervalo mínimo entre limpiezas (horas)", 13));
        // The toggle button is bound two-way to IsDropDownOpen so clicking it opens the list, and
        // the popup is named PART_Popup because ComboBox looks up that part by name.
        interval.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ComboBox\"><Grid><ToggleButton Background=\"#1B1F25\" Foreground=\"#DDE4EE\" IsChecked=\"{Binding IsDropDownOpen,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}\"><ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\"><Border Background=\"#1B1F25\" CornerRadius=\"5\" Padding=\"12,8\"><Grid><ContentPresenter/><TextBlock Text=\"⌄\" HorizontalAlignment=\"Right\" Foreground=\"#DDE4EE\"/></Grid></Border></ControlTemplate></ToggleButton.Template><ContentPresenter Content=\"{TemplateBinding SelectionBoxItem}\" HorizontalAlignment=\"Left\"/></ToggleButton><Popup x:Name=\"PART_Popup\" IsOpen=\"{TemplateBinding IsDropDownOpen}\" Placement=\"Bottom\" AllowsTransparency=\"True\"><Border Background=\"#1B1F25\" Padding=\"12\" MinWidth=\"180\"><ItemsPresenter/></Border></Popup></Grid></ControlTemplate>");
        interval.Foreground = Color("#DDE4EE");
        routine.Children.Add(interval);
        void Save(object sender, RoutedEventArgs e)
        {
            preferences.AutomaticMemoryTrim = automatic.IsChecked == true;
            preferences.TrimOnGameStart = onGame.IsChecked == true;
            // A missing or non-integer selection is saved as 12 hours.
            preferences.TrimIntervalHours = interval.SelectedItem is int hours ? hours : 12;
            preferences.Save();
        }
        // All three settings are rewritten on every event. Radio buttons only need Checked,
        // because checking one unchecks the other and fires its own Checked.
        automatic.Checked += Save;
        automatic.Unchecked += Save;
        onGame.Checked += Save;
        threshold.Checked += Save;
        interval.SelectionChanged += Save;
        var note = Label("Se ejecuta mientras el launcher esté abierto. La rutina comienza desactivada hasta que la habilites.", 13);
        note.Foreground = Color("#8899AF"); note.Margin = new Thickness(0, 22, 0, 0);
        routine.Children.Add(note);
        grid.Children.Add(Card(routine));

        var list = new StackPanel();
        var header = new DockPanel();
        var add = Button("+  Agregar aplicación");
        DockPanel.SetDock(add, Dock.Right);
        header.Children.Add(add); header.Children.Add(Label("Lista de excepciones", 17));
        list.Children.Add(header);
        list.Children.Add(exceptions);
        var listBorder = Card(list);
        Grid.SetColumn(listBorder, 2);
        grid.Children.Add(listBorder);
        add.Click += (_, _) =>
        {
            var dialog = new MemoryExclusionWindow
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() == true)
            {
                // Merges new paths while dropping duplicates that differ only in case; "C:\A.exe"
                // already listed and "c:\a.exe" chosen again leave one entry, the earlier one.
                preferences.ExcludedApplications = preferences.ExcludedApplications
                    .Concat(dialog.SelectedPaths)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                preferences.Save();
                RefreshExceptions();
            }
        };

        result.Margin = new Thickness(0, 18, 0, 12);
        result.Foreground = Color("#9CACC0");
        Children.Add(result);

        RefreshExceptions();
        Refresh();
        // Each tick refreshes the readout before deciding whether to trim, and any error is shown
        // in the result line instead of escaping the timer.
        timer.Tick += async (_, _) =>
        {
            try
            {
                Refresh();
                bool running = GameRunning();
                // start is true only on the tick where a game is found after a tick without one,
                // so a game that stays open does not trigger repeated trims.
                bool start = running && !hadGame;
                hadGame = running;
                // Nothing happens unless the routine is enabled, no clean is running and enough
                // time has passed since LastTrim.
                if (preferences.AutomaticMemoryTrim &&
                    !cleaning &&
                    MemoryTrimPolicy.Due(preferences.LastTrim, DateTimeOffset.UtcNow, preferences.TrimIntervalHours))
                {
                    // With the game-start option the trim waits for the start edge; otherwise it
                    // runs whenever load is 80 or more on a due tick.
                    if (preferences.TrimOnGameStart ? start : MemoryTools.Snapshot().Load >= 80)
                        await Clean();
                }
            }
            catch (Exception exception)
            {
                result.Text = $"No se pudo actualizar RAM: {exception.Message}";
            }
        };
        bool attached = false;
        Loaded += (_, _) =>
        {
            // Loaded can fire again when the view is re-added to the tree; the flag stops a second
            // Closed handler and a repeated hadGame reset.
            if (attached) return;
            attached = true;
            // Seeding hadGame means a game already running when the view loads is not counted as a
            // new start.
            hadGame = GameRunning();
            timer.Start();
            var window = Window.GetWindow(this);
            if (window is not null)
                window.Closed += (_, _) => timer.Stop();
        };
    }

    private bool GameRunning()
    {
        // Game paths are made absolute so they compare with a process's full module path, ignoring
        // case.
        var paths = gamePaths().Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only processes named "Main" are checked.
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("Main"))
        {
            using (process)
            {
                try
                {
                    // Processes whose module cannot be read or that have exited throw here and are
                    // skipped.
                    if (process.MainModule?.FileName is { } path && paths.Contains(path)) return true;
                }
                catch (System.ComponentModel.Win32Exception) { }
                catch (InvalidOperationException) { }
            }
        }
        return false;
    }

    private async Task Clean()
    {
        if (cleaning) return;
        cleaning = true;
        try
        {
            var before = MemoryTools.Snapshot();
            result.Text = "Limpiando memoria recuperable…";
            // The second set passed to TrimSelected combines the saved exceptions with the current
            // game paths, compared without regard to case.
            var excluded = preferences.ExcludedApplications.Concat(gamePaths()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The trim runs on a worker thread so the UI stays responsive; its return value is
            // shown as the count of processes.
            var count = await Task.Run(() => MemoryTools.TrimSelected(MemoryTools.Applications().Select(a => a.Path).ToHashSet(StringComparer.OrdinalIgnoreCase), excluded));
            // Stamped and saved at once so the timer's due check sees the new time even if the
            // later lines fail.
            preferences.LastTrim = DateTimeOffset.UtcNow;
            preferences.Save();
            // Waits briefly before the second snapshot, which is compared with the one taken
            // before the trim.
            await Task.Delay(400);
            // Bytes over 1048576 give MB; 4 GiB available before and 4.5 GiB after gives 512,
            // printed as "+512" by the format, with "0" when unchanged.
            var change = (MemoryTools.Snapshot().Available - (double)before.Available) / 1048576.0;
            result.Text = $"Completado: {count} procesos atendidos. Cambio de RAM disponible: {change:+0;-0;0} MB. Las excepciones se conservaron. La memoria puede volver a cargarse.";
            Refresh();
        }
        catch (Exception e) { result.Text = "No se completó la limpieza: " + e.Message; }
        finally { cleaning = false; }
    }

    private void Refresh()
    {
        var memory = MemoryTools.Snapshot();
        double gib = 1073741824.0;
        bar.Value = memory.Load;
        // With Total 16 GiB and Available 4 GiB this shows Used 12.0, Libre 4.0 and 16 in total.
        usage.Text = $"● Usado {(memory.Total - memory.Available) / gib:F1} GB       ○ Libre {memory.Available / gib:F1} GB                              {memory.Total / gib:F0} GB en total";
        state.Text = memory.Load >= 80 ? "● Presión de memoria" : "● Memoria disponible";
        state.Foreground = Color(memory.Load >= 80 ? "#D5BA64" : "#71C6A3");
    }

    private void RefreshExceptions()
    {
        exceptions.Children.Clear();
        // The placeholder is added only for an empty list; the loop below then adds no rows.
        if (preferences.ExcludedApplications.Count == 0)
        {
            var empty = Label("ⓘ\n\nNo se han añadido excepciones\nMantén tus aplicaciones esenciales intactas.", 14);
            empty.TextAlignment = TextAlignment.Center; empty.Foreground = Color("#91A1B6");
            empty.Margin = new Thickness(0, 48, 0, 34);
            exceptions.Children.Add(empty);
        }
        // Loops over a copy because each remove handler changes the list and rebuilds these rows.
        foreach (var path in preferences.ExcludedApplications.ToList())
        {
            var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var remove = Button("Quitar");
            DockPanel.SetDock(remove, Dock.Right); row.Children.Add(remove);
            var label = Label(Path.GetFileName(path), 14);
            label.ToolTip = path;
            label.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(label);
            exceptions.Children.Add(row);
            // Each handler captures its own path, removes that entry, saves and redraws the list.
            remove.Click += (_, _) =>
            {
                preferences.ExcludedApplications.Remove(path);
                preferences.Save();
                RefreshExceptions();
            };
        }
    }

    /// <summary>
    /// BrushConverter parses strings such as "#B58D42"; the result is cast straight to
    /// SolidColorBrush.
    /// </summary>
    internal static SolidColorBrush Color(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    internal static TextBlock Label(string text, double size = 14) => new()
    { Text = text, FontSize = size, Foreground = Color("#E0E7F1"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

    internal static Button Button(string text) => new()
    { Content = text, Padding = new Thickness(16, 11, 16, 11), Margin = new Thickness(4), Background = Color("#1B1F25"), Foreground = Color("#DAE3EF"), BorderBrush = Color("#434B56") };

    /// <summary>
    /// Wraps a section in the shared rounded, padded background used by all three cards.
    /// </summary>
    private static Border Card(UIElement child) => new()
    { Child = child, Background = Color("#111316"), CornerRadius = new CornerRadius(7), Padding = new Thickness(24), Margin = new Thickness(0, 12, 0, 12) };
}
