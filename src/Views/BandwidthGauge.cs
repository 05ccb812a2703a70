/*
 * Arc gauge for a rate in Mbps: a fixed grey arc with a gold arc drawn over it up to a logarithmic
 * fraction of 0–10,000, with the number and unit centred inside. Arc maps a fraction to a point on
 * a 240-degree circle, and both arcs are built from its samples at steps of 0.01.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BelraRex.Views;

public sealed class BandwidthGauge : StackPanel
{
    private readonly TextBlock value;
    private readonly Polyline active;
    public BandwidthGauge(string label)
    {
        value = RamBoostView.Label("—", 30);
        active = new() { StrokeThickness = 10, Stroke = RamBoostView.Color("#D8B35F"), StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        HorizontalAlignment = HorizontalAlignment.Center; Margin = new Thickness(4); Width = 225;
        Canvas canvas = new() { Width = 220, Height = 145 };
        Polyline background = new() { StrokeThickness = 10, Stroke = RamBoostView.Color("#2B323D"), StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        for (int i = 0; i <= 100; i++) background.Points.Add(Arc(i / 100.0));
        canvas.Children.Add(background); canvas.Children.Add(active);
        value.Width = 220; value.TextAlignment = TextAlignment.Center; Canvas.SetTop(value, 71); canvas.Children.Add(value);
        TextBlock unit = RamBoostView.Label("Mbps", 13); unit.Width = 220; unit.TextAlignment = TextAlignment.Center; Canvas.SetTop(unit, 110); canvas.Children.Add(unit);
        Children.Add(canvas);
        TextBlock text = RamBoostView.Label(label, 15); text.TextAlignment = TextAlignment.Center; Children.Add(text);
    }
    private static Point Arc(double fraction)
    {
        // Centre (110,95), radius 86, WPF y pointing down: fraction 0 gives 150° at (35.5,138),
        // 0.5 gives 270° at the top (110,9), and 1 gives 390° at (184.5,138).
        double angle = (150 + 240 * fraction) * Math.PI / 180;
        return new Point(110 + 86 * Math.Cos(angle), 95 + 86 * Math.Sin(angle));
    }
    public void SetValue(double mbps)
    {
        value.Text = mbps.ToString("0.0");
        active.Points.Clear();
        // With 99 Mbps this is log10(100)/log10(10001) = 2/4.00004 ≈ 0.5, so points 0..50 reach
        // the top; rates above 10,000 clamp to the full arc, and 0 leaves a single point.
        double fraction = Math.Clamp(Math.Log10(1 + mbps) / Math.Log10(10001), 0, 1);
        for (int i = 0; i <= 100 * fraction; i++) active.Points.Add(Arc(i / 100.0));
        ToolTip = "Escala logarítmica: 0–10.000 Mbps";
    }
}
