/*
 * Builds a fixed 400x88 logo layout in code and lets the Viewbox base class scale it uniformly to
 * whatever space it gets. Two layers share one Grid cell. The first is a horizontal row of
 * lettering with a vector figure between the two words. The second is a strip aligned to the
 * bottom, with a gold caption between two hairlines.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BelraRex.Views;

public sealed class CounterStrikeWordmark : Viewbox
{
    public CounterStrikeWordmark()
    {
        Grid grid = new() { Width = 400, Height = 88 };
        StackPanel word = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        word.Children.Add(Lettering("Counter", 36));
        // The figure's own Viewbox fits the path geometry into 40x45 whatever coordinates its data
        // uses.
        Viewbox figure = new()
        {
            Width = 40,
            Height = 45,
            Margin = new Thickness(3, 0, 2, 0),
            Child = new Path
            {
                Data = Geometry.Parse("F1 M13,7 C11,3 15,0 19,1 C22,2 24,5 22,9 L20,12 L24,14 L30,11 L37,11 L37,9 L41,9 L41,12 L49,12 L49,15 L38,15 L36,20 L33,19 L32,16 L25,20 L20,18 L18,27 L23,32 L27,42 L23,45 L18,36 L13,32 L9,38 L6,46 L1,45 L3,36 L8,27 L9,17 L5,24 L2,22 L6,13 L12,10 Z"),
                Fill = Brushes.WhiteSmoke,
                Stretch = Stretch.Uniform
            }
        };
        word.Children.Add(figure);
        word.Children.Add(Lettering("Strike 1.6", 36));
        grid.Children.Add(word);
        // The strip is 260 wide with a fixed 160 middle column, so each star column gets 50 and
        // holds a 1-pixel gold line centred vertically beside the caption.
        Grid syriren = new() { Width = 260, Height = 28, VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(20, 0, 0, 0) };
        syriren.ColumnDefinitions.Add(new ColumnDefinition());
        syriren.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        syriren.ColumnDefinitions.Add(new ColumnDefinition());
        SolidColorBrush gold = new(Color.FromRgb(231, 199, 119));
        syriren.Children.Add(new Border { Height = 1, Background = gold, VerticalAlignment = VerticalAlignment.Center });
        TextBlock text = new() { Text = "P A R I S", FontFamily = new FontFamily("Georgia"), FontSize = 24, Foreground = gold, TextAlignment = TextAlignment.Center };
        Grid.SetColumn(text, 1);
        syriren.Children.Add(text);
        Border right = new() { Height = 1, Background = gold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(right, 2);
        syriren.Children.Add(right);
        grid.Children.Add(syriren);
        Child = grid;
        Stretch = Stretch.Uniform;
    }
    /// <summary>
    /// Shared style for both words; WPF falls back to another font if Bahnschrift SemiCondensed is
    /// not installed.
    /// </summary>
    private static UIElement Lettering(string text, double size) => new TextBlock
    {
        Text = text,
        FontFamily = new FontFamily("Bahnschrift SemiCondensed"),
        FontWeight = FontWeights.Bold,
        FontSize = size,
        Foreground = new SolidColorBrush(Color.FromRgb(244, 236, 217))
    };
}
