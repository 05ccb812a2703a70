/*
 * Serves the header bar. The account status is refreshed on demand and every three minutes, and
 * feeds the VIP label, the membership card and VPN access. Profile, help, FAQ and notification
 * drawers are built in code and placed over the window's root grid, with one overlay replacing any
 * previous one. A keyword search switches pages. Outside links open only for absolute https URLs.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelraRex.Account;
using BelraRex.Core;

namespace BelraRex;

public partial class MainWindow
{
    private async Task RefreshAccountProfile()
    {
        // Without a token this returns early and leaves the previous profile and labels unchanged.
        if (accountSession is null || string.IsNullOrEmpty(accountSession.Token))
        {
            return;
        }
        try
        {
            using var api = new AccountClient(settings.AccountsApiUrl);
            // The result is stored in the profile field, which MembershipCard and
            // OpenAccountProfile read.
            profile = await api.Profile(accountSession);
            VipStatus.Text = profile.Status;
            VipStatus.ToolTip = null;
            // Any tier above zero gets the VIP colour; tier zero gets the plain one.
            VipStatus.Foreground = new SolidColorBrush(profile.VipTier > 0 ? Color.FromRgb(231, 190, 92) : Color.FromRgb(135, 192, 175));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Clearing profile makes the membership card show "unavailable" and passes a null tier
            // to the VPN panel below.
            profile = null;
            VipStatus.Text = "Estado no disponible";
            VipStatus.ToolTip = "No se pudo consultar el estado de la cuenta. Reintenta desde Perfil.";
        }
        // This runs on both success and handled failure, so VPN access always follows the latest
        // outcome.
        VpnPanel.UpdateAccess(profile?.VipTier);
    }

    private void StartProfileRefresh()
    {
        // Only one timer is created, however many times a session is set.
        if (profileTimer is not null)
        {
            return;
        }
        profileTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
        profileTimer.Tick += async (_, _) => await RefreshAccountProfile();
        profileTimer.Start();
        Closed += (_, _) => profileTimer.Stop();
    }

    private async void OpenAccountProfile(object sender, RoutedEventArgs e)
    {
        // The profile is awaited first so the email and membership shown are current. A failed
        // fetch shows "not available".
        await RefreshAccountProfile();
        var content = new StackPanel();
        // Missing values show a dash for the user and "No disponible" for the email.
        content.Children.Add(HeaderCard("Mis datos", "Usuario: " + (accountSession?.LoginName ?? "—") + "\n\nCorreo electrónico: " + (profile?.Email ?? "No disponible")));
        content.Children.Add(MembershipCard());
        OpenHeaderDrawer("Perfil", content);
    }

    private void OpenHelpCenter(object sender, RoutedEventArgs e) => OpenHelpCards();

    private void OpenNotifications(object sender, RoutedEventArgs e)
    {
        var content = new StackPanel();
        var mark = HeaderButton("Marcar todo como leído");
        // The button only disables itself; no notification state is kept.
        mark.Click += (_, _) => mark.IsEnabled = false;
        content.Children.Add(mark);
        content.Children.Add(HeaderCard("Bandeja de entrada", "No tienes notificaciones nuevas."));
        OpenHeaderDrawer("Bandeja de entrada", content);
    }

    private void BeginHeaderSearch(object sender, KeyboardFocusChangedEventArgs e)
    {
        // "Buscar…" acts as placeholder text held in Text. It is cleared on focus and put back
        // when the box is left blank.
        if (HeaderSearch.Text == "Buscar…")
        {
            HeaderSearch.Clear();
        }
    }

    private void EndHeaderSearch(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(HeaderSearch.Text))
        {
            HeaderSearch.Text = "Buscar…";
        }
    }

    private void SearchHeader(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        // The query is lowercased and matched by substring, and the first branch that matches
        // wins. "vpn dns" goes to boost, because "dns" is checked first. "ajustes de red" goes to
        // network, because "red" comes before "ajuste". No match, including the placeholder, goes
        // home.
        string query = HeaderSearch.Text.Trim().ToLowerInvariant();
        if (query.Contains("dns") || query.Contains("ram") || query.Contains("boost"))
        {
            NavBoost.IsChecked = true;
        }
        else if (query.Contains("vpn"))
        {
            NavVpn.IsChecked = true;
        }
        else if (query.Contains("red") || query.Contains("ping") || query.Contains("conex"))
        {
            NavNetwork.IsChecked = true;
        }
        else if (query.Contains("biblioteca") || query.Contains("cliente") || query.Contains("jugar"))
        {
            NavClient.IsChecked = true;
        }
        else if (query.Contains("rendimiento"))
        {
            NavPerformance.IsChecked = true;
        }
        else if (query.Contains("ajuste") || query.Contains("opcion"))
        {
            NavSettings.IsChecked = true;
        }
        else if (query.Contains("perfil") || query.Contains("vip"))
        {
            // A profile search opens the drawer rather than a page. The async call is not awaited
            // here.
            OpenAccountProfile(sender, new RoutedEventArgs());
        }
        else
        {
            NavHome.IsChecked = true;
        }
        // Marking Enter as handled keeps it from reaching other handlers.
        e.Handled = true;
    }

    private void OpenHeaderDrawer(string title, UIElement content)
    {
        // This relies on the window content being a Border whose child is a Grid; otherwise the
        // casts throw.
        var layoutRoot = (Grid)((Border)Content).Child;
        // Any open drawer is removed first, so only one overlay exists at a time.
        if (headerOverlay is not null)
        {
            layoutRoot.Children.Remove(headerOverlay);
        }
        headerOverlay = new Grid();
        // The overlay spans two columns so the shade covers the whole layout.
        Grid.SetColumnSpan(headerOverlay, 2);
        var shade = new Border { Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)) };
        headerOverlay.Children.Add(shade);
        // Clicking the shade removes whatever overlay the field holds at that moment.
        shade.MouseLeftButtonDown += (_, _) => layoutRoot.Children.Remove(headerOverlay);
        var panel = new DockPanel { Margin = new Thickness(26) };
        var header = new DockPanel();
        var close = new Button { Content = "×", FontSize = 25, Width = 36, Height = 36, Style = (Style)FindResource("HeaderIcon") };
        // The close button and sign-out are docked right before the title is added, so the title,
        // as last child, fills the remaining space.
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        // The sign-out button appears only in the drawer titled "Perfil".
        if (title == "Perfil")
        {
            var signOut = HeaderButton("Cerrar sesión  ↪");
            signOut.Margin = new Thickness(0, 0, 12, 0);
            signOut.Click += SignOut;
            DockPanel.SetDock(signOut, Dock.Right);
            header.Children.Add(signOut);
        }
        header.Children.Add(new TextBlock { Text = title, FontSize = 21, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        close.Click += (_, _) => layoutRoot.Children.Remove(headerOverlay);
        panel.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        headerOverlay.Children.Add(new Border
        {
            Width = 590,
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = new SolidColorBrush(Color.FromRgb(17, 19, 23)),
            Child = panel
        });
        layoutRoot.Children.Add(headerOverlay);
    }

    private static Border HeaderCard(string title, string detail)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, FontSize = 17, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 20) });
        stack.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(154, 174, 195)), FontSize = 14 });
        return new Border
        {
            Child = stack,
            Padding = new Thickness(24),
            Margin = new Thickness(0, 24, 0, 0),
            BorderBrush = new SolidColorBrush(Color.FromRgb(50, 58, 70)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7)
        };
    }

    private static Button HeaderButton(string text)
    {
        return new Button
        {
            Content = text,
            Margin = new Thickness(0, 16, 0, 0),
            Padding = new Thickness(16, 12, 16, 12),
            Background = new SolidColorBrush(Color.FromRgb(17, 20, 25)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(65, 75, 89))
        };
    }

    private Border MembershipCard()
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "Detalles de la cuenta", FontSize = 17, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 30) });
        // There are three cases. No profile shows "unavailable". Tier zero shows "no
        // subscription". Any other tier shows the server's status text and expiry.
        var status = new TextBlock { Text = profile is null ? "Estado no disponible" : profile.VipTier == 0 ? "Sin suscripción" : profile.Status, TextAlignment = TextAlignment.Center, Foreground = Brushes.White, FontSize = 16, Margin = new Thickness(0, 15, 0, 14) };
        stack.Children.Add(status);
        stack.Children.Add(new TextBlock { Text = profile is null ? "No se pudo consultar el estado de la cuenta." : profile.VipTier == 0 ? "No tienes un plan activo." : profile.Expiry, TextAlignment = TextAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(135, 155, 178)), Margin = new Thickness(0, 0, 0, 16) });
        // With a null profile this comparison is false, so the subscribe button appears only for a
        // known tier-zero account.
        if (profile?.VipTier == 0)
        {
            var action = new Button { Content = "Suscríbete ahora", Background = new SolidColorBrush(Color.FromRgb(246, 39, 46)), Foreground = Brushes.White, BorderBrush = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(20, 13, 20, 13) };
            action.Click += (_, _) => OpenHelpLink(settings.VipPurchaseUrl);
            stack.Children.Add(action);
        }
        return new Border
        {
            Child = stack,
            MinHeight = 245,
            VerticalAlignment = VerticalAlignment.Top,
            Padding = new Thickness(24),
            Margin = new Thickness(0, 24, 0, 0),
            BorderBrush = new SolidColorBrush(Color.FromRgb(50, 58, 70)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7)
        };
    }

    private void OpenHelpCards()
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = "Obtén ayuda a través de los siguientes canales", Foreground = new SolidColorBrush(Color.FromRgb(142, 159, 180)), Margin = new Thickness(0, 12, 0, 4) });
        // FAQ passes external false, so it shows an inward arrow and opens another drawer instead
        // of a link.
        content.Children.Add(HelpTile("?", "FAQ", "Preguntas frecuentes", OpenFrequentlyAsked, false));
        content.Children.Add(HelpTile("\uE8F2", "Soporte", "Habla con soporte", () => OpenHelpLink(settings.SupportUrl)));
        content.Children.Add(HelpTile("\uE902", "Discord", "Únete a la comunidad", () => OpenHelpLink(settings.DiscordUrl)));
        content.Children.Add(HelpTile("\uE774", "Web oficial", "Visita MU Syriren", () => OpenHelpLink(settings.WebsiteUrl)));
        OpenHeaderDrawer("Centro de ayuda", content);
    }

    private void OpenFrequentlyAsked()
    {
        var content = new StackPanel();
        content.Children.Add(HeaderCard("Cuenta y acceso", "Usa tu cuenta de MU Syriren para entrar al launcher y al juego."));
        content.Children.Add(HeaderCard("PC Boost", "Selecciona los cambios y pulsa Aplicar. Puedes restaurar los valores anteriores."));
        content.Children.Add(HeaderCard("Red y DNS", "Las mediciones no cambian la ruta del juego. Elegir un DNS es una acción separada y conserva un respaldo."));
        OpenHeaderDrawer("Preguntas frecuentes", content);
    }

    private Button HelpTile(string icon, string title, string subtitle, Action action, bool external = true)
    {
        var grid = new Grid { Width = 450 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        // "?" is drawn in Segoe UI; the other icons are glyphs from the Segoe MDL2 Assets font.
        var glyph = new TextBlock { Text = icon, FontSize = 22, FontFamily = new FontFamily(icon == "?" ? "Segoe UI" : "Segoe MDL2 Assets"), Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(new Border { Child = glyph, Width = 36, Height = 38, Background = new SolidColorBrush(Color.FromRgb(28, 33, 41)), CornerRadius = new CornerRadius(4) });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = title, FontSize = 15, Foreground = Brushes.White });
        text.Children.Add(new TextBlock { Text = subtitle, FontSize = 14, Foreground = new SolidColorBrush(Color.FromRgb(135, 155, 178)), Margin = new Thickness(0, 7, 0, 0) });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var arrow = new TextBlock { Text = external ? "↗" : "›", FontSize = 23, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(arrow, 2);
        grid.Children.Add(arrow);
        var button = new Button { Content = grid, Height = 94, Margin = new Thickness(0, 22, 0, 0), Padding = new Thickness(22, 16, 22, 16), Background = new SolidColorBrush(Color.FromRgb(17, 20, 25)), BorderBrush = new SolidColorBrush(Color.FromRgb(50, 59, 71)) };
        // The tile runs the action it was given.
        button.Click += (_, _) => action();
        return button;
    }

    private void OpenHelpLink(string address)
    {
        // Only absolute https addresses open. An empty, relative, http or malformed value shows
        // the configuration message instead.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            MessageBox.Show(this, "El enlace no está configurado correctamente.", "SYRIREN PROJECT");
            return;
        }
        try
        {
            // AbsoluteUri passes the parsed, normalized form to the shell, not the raw input
            // string.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(this, "No se pudo abrir el navegador.", "SYRIREN PROJECT");
        }
    }
}
