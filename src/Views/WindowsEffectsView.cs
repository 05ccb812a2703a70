/*
 * Builds a WPF panel in code with one checkbox per entry of WindowsVisualEffects.Options, keyed by
 * each option's Get value. Preset buttons only change the checkboxes, and nothing reaches Windows
 * until Apply sends the full key-to-checked map. Reload runs on Loaded and after Apply or Restore,
 * so the boxes show what Windows reports rather than what was clicked. All buttons are made by
 * AddAction, which catches exceptions and shows them in the status line.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BelraRex.Performance;
namespace BelraRex.Views;
public sealed class WindowsEffectsView : StackPanel {
 /// <summary>
 /// Dictionary.Add throws on a duplicate key, so two options sharing a Get value would make the
 /// constructor throw.
 /// </summary>
 private readonly Dictionary<uint,CheckBox> toggles=new(); private readonly TextBlock status=new(){Foreground=Brushes.LightGray,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,14,0,12)};
 public WindowsEffectsView(){ Children.Add(new TextBlock{Text="EFECTOS VISUALES DE WINDOWS",Foreground=Brushes.Wheat,FontSize=20,Margin=new Thickness(0,24,0,12)}); var presets=new WrapPanel(); Children.Add(presets);
  AddAction(presets,"Mejor rendimiento",()=>{foreach(var t in toggles.Values)t.IsChecked=false;status.Text="Selección preparada. Pulsa Aplicar.";});
  AddAction(presets,"Mejor apariencia",()=>{foreach(var t in toggles.Values)t.IsChecked=true;status.Text="Selección preparada. Pulsa Aplicar.";});
  // Opens the Windows performance options dialog from the system directory through the shell; no
  // settings are read back afterwards.
  AddAction(presets,"Opciones completas de Windows",()=>Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"SystemPropertiesPerformance.exe")){UseShellExecute=true}));
  var grid=new UniformGrid{Columns=3}; Children.Add(grid);
  // FindResource throws if no "ToggleCard" style is found in the application's resources.
  foreach(var option in WindowsVisualEffects.Options){var toggle=new CheckBox{Content=option.Title,Style=(Style)Application.Current.FindResource("ToggleCard"),Margin=new Thickness(6),Foreground=Brushes.WhiteSmoke,FontSize=15,ToolTip="ON: efecto activado · OFF: efecto desactivado"};toggles.Add(option.Get,toggle);grid.Children.Add(toggle);}
  Children.Add(status); var actions=new WrapPanel(); Children.Add(actions);
  // IsChecked==true maps an unchecked or indeterminate (null) box to false before applying.
  AddAction(actions,"Aplicar efectos de Windows",()=>{WindowsVisualEffects.Apply(toggles.ToDictionary(entry=>entry.Key,entry=>entry.Value.IsChecked==true));Reload();status.Text="Aplicado a Windows. Estado comprobado de nuevo.";});
  AddAction(actions,"Restaurar anteriores",()=>{WindowsVisualEffects.Restore();Reload();status.Text="Configuración anterior restaurada.";});
  Loaded+=(_,_)=>Reload(); }
 /// <summary>
 /// Each option is read in its own try. A Win32Exception disables only that box and replaces its
 /// tooltip, while any other exception stops the loop.
 /// </summary>
 private void Reload() { foreach(var option in WindowsVisualEffects.Options) try {toggles[option.Get].IsChecked=WindowsVisualEffects.Read(option); toggles[option.Get].IsEnabled=true;} catch(System.ComponentModel.Win32Exception) {toggles[option.Get].IsEnabled=false; toggles[option.Get].ToolTip="Windows no permite consultar este efecto.";}}
 /// <summary>
 /// If the action throws, the status line shows the exception message instead of the action's own
 /// success text.
 /// </summary>
 private void AddAction(Panel panel,string title,Action action){ var button=new Button{Content=title,Margin=new Thickness(0,4,12,12),Padding=new Thickness(18,12,18,12)}; panel.Children.Add(button); button.Click+= (_,_)=>{try{action();}catch(Exception ex){status.Text="No se completó: "+ex.Message;}}; }
}
