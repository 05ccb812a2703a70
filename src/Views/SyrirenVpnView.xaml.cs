/*
 * Shows a VPN region picker with four fixed regions and flag images, a label for the chosen
 * region, and an access badge and note set from a VIP tier.
 */
using System.Windows;
using System.Windows.Controls;
namespace BelraRex.Views;
public partial class SyrirenVpnView : UserControl
{
    /// <summary>
    /// The flag path is built from Code, so each code needs a matching PNG under Assets/Flags in
    /// the Launcher assembly.
    /// </summary>
    private sealed record Region(string Name, string Code, bool Default = false) { public Uri Flag => new($"pack://application:,,,/Launcher;component/Assets/Flags/{Code}.png"); }
    public SyrirenVpnView()
    {
        InitializeComponent();
        Regions.ItemsSource = new Region[] { new("Argentina", "ar"), new("Brasil", "br", true), new("Canadá", "ca"), new("Chile", "cl") };
        SelectedRegion.Text = "Región · Brasil";
    }
    public void UpdateAccess(int? tier)
    {
        // Tiers 1 to 3 count as active; 0 means no VIP, and null or any other number, such as 4,
        // gives the plain badge and the failed-check note.
        bool active = tier is >= 1 and <= 3;
        AccessBadge.Text = active ? $"ACCESO VIP · VIP {tier}" : "ACCESO VIP";
        ConnectionNote.Text = tier switch { >= 1 and <= 3 => "Configuración de nodos pendiente.", 0 => "Necesitas un VIP activo para conectarte.", _ => "No se pudo comprobar el acceso VIP." };
    }
    private void RegionChecked(object sender, RoutedEventArgs e)
    {
        // Senders that are not radio buttons, or whose Tag is not a string, leave the label
        // unchanged.
        if (sender is RadioButton button && button.Tag is string name) SelectedRegion.Text = "Región · " + name;
    }
}
