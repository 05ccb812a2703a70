/*
 * Sign-in and registration dialog that first tries a stored session on load, then validates the
 * form and sends either an account-creation or a login request through one AccountClient. The
 * window closes with DialogResult true and Session set when either path succeeds, and Registered
 * records that the session came from a new account. The registering flag, flipped by ToggleMode,
 * decides which fields show, which checks run and which client call is made.
 */
using BelraRex.Account;
using System.Net.Http;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BelraRex.Views;

public partial class AccountWindow : Window
{
    private readonly AccountClient accounts;
    private bool registering;
    public LauncherSession? Session { get; private set; }
    public bool Registered { get; private set; }
    public AccountWindow(string apiUrl)
    {
        accounts = new(apiUrl);
        InitializeComponent();
        // XAML sets the design size inside InitializeComponent, so these clamps must run after it;
        // a 1400-wide design on a 1366-wide work area becomes 1336.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 30);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 30);
        Closed += (_, _) => accounts.Dispose();
    }
    private async void LoadedAccount(object sender, RoutedEventArgs e)
    {
        // With no stored session the form is left as it is; otherwise Submit stays disabled until
        // the check ends.
        LauncherSession? session = SessionStorage.Load();
        if (session is null) return;
        Submit.IsEnabled = false;
        ErrorMessage.Text = "Comprobando sesión guardada…";
        try
        {
            // A valid session closes the dialog at once, while a rejected one is deleted from
            // storage.
            if (await accounts.Validate(session))
            {
                Session = session;
                DialogResult = true;
                return;
            }
            SessionStorage.Clear();
        }
        catch (HttpRequestException)
        {
            ErrorMessage.Text = "No se pudo comprobar la sesión. Revisa tu conexión.";
        }
        catch (TaskCanceledException)
        {
            ErrorMessage.Text = "No se pudo comprobar la sesión. Revisa tu conexión.";
        }
        finally
        {
            Submit.IsEnabled = true;
            // Session stays null unless validation succeeded, so in every other case the status
            // text ends as this sign-in prompt.
            if (Session is null) ErrorMessage.Text = "Inicia sesión para continuar.";
        }
    }
    private void DragTitle(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }
    private void CloseAccount(object sender, RoutedEventArgs e)
    {
        Close();
    }
    private void MinimizeAccount(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }
    private void ToggleMode(object sender, RoutedEventArgs e)
    {
        registering = !registering;
        Heading.Text = registering ? "Crear cuenta" : "Inicia sesión";
        Submit.Content = registering ? "CREAR CUENTA" : "INICIAR SESIÓN";
        SwitchMode.Content = registering ? "Ya tengo una cuenta" : "¿No tienes cuenta? Crear cuenta";
        EmailPanel.Visibility = ConfirmPanel.Visibility = registering ? Visibility.Visible : Visibility.Collapsed;
        Password.Clear();
        ConfirmPassword.Clear();
        ErrorMessage.Text = "";
    }
    private async void SubmitAccount(object sender, RoutedEventArgs e)
    {
        // Trim applies to this check only; the login name is sent as typed.
        if (LoginName.Text.Trim().Length == 0 || Password.Password.Length == 0)
        {
            ErrorMessage.Text = "El usuario y la contraseña son obligatorios";
            return;
        }
        if (registering)
        {
            // Clearing first means any text afterwards comes from a failed check, and only the
            // first failing rule is shown: a 3-character password that also mismatches reports
            // just the length message.
            ErrorMessage.Text = "";
            if (string.IsNullOrWhiteSpace(Email.Text)) ErrorMessage.Text = "El email es obligatorio";
            else if (Password.Password.Length < 4) ErrorMessage.Text = "La contraseña es demasiado corta";
            else if (!string.Equals(Password.Password, ConfirmPassword.Password, StringComparison.Ordinal)) ErrorMessage.Text = "Las contraseñas no coinciden";
            else if (AcceptTerms.IsChecked != true) ErrorMessage.Text = "Debes aceptar las condiciones";
            if (ErrorMessage.Text.Length > 0) return;
        }
        Submit.IsEnabled = false;
        ErrorMessage.Text = registering ? "Creando cuenta…" : "Iniciando sesión…";
        try
        {
            // Only a login with the remember box checked stores the session, an unchecked login
            // clears any stored one, and a new account is not saved here.
            Session = registering
                ? await accounts.CreateAccount(LoginName.Text, Email.Text, Password.Password)
                : await accounts.Login(LoginName.Text, Password.Password, RememberSession.IsChecked == true);
            if (registering) Registered = true;
            else if (RememberSession.IsChecked == true) SessionStorage.Save(Session);
            else SessionStorage.Clear();
            DialogResult = true;
        }
        catch (HttpRequestException)
        {
            ErrorMessage.Text = "No se pudo conectar con el servidor. Revisa tu conexión.";
        }
        catch (TaskCanceledException)
        {
            ErrorMessage.Text = "No se pudo conectar con el servidor. Revisa tu conexión.";
        }
        catch (InvalidOperationException ex)
        {
            // Other client failures are shown by their message text as is.
            ErrorMessage.Text = ex.Message;
        }
        finally { Submit.IsEnabled = true; }
    }
}
