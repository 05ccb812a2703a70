/*
 * Connects the settings dashboard to save, reset and start-with-Windows callbacks, applies the
 * saved window size and probe interval, and manages an optional tray icon. The close button and
 * closing the window may hide to the tray instead of exiting. A server that stops answering can
 * raise a tray alert.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using BelraRex.Core;

namespace BelraRex;

public partial class MainWindow
{
    private void ConfigureGeneralSettings()
    {
        // The last two callbacks both open the boost page.
        SettingsDashboard.Configure(general, SaveGeneralSettings, enabled =>
        {
            GeneralPreferences.SetStartup(enabled, Environment.ProcessPath);
        }, ResetGeneralSettings, () => NavBoost.IsChecked = true, () => NavBoost.IsChecked = true);
        ApplyGeneralWindowSize();
        NetworkWorkbench.SetProbeSeconds(general.ProbeSeconds);
        // The dashboard, size and probe interval are reapplied on every call, including after a
        // reset. The Closed handler that disposes the tray is attached only once, so repeated
        // resets do not stack it.
        if (generalHooksRegistered)
        {
            return;
        }
        generalHooksRegistered = true;
        Closed += (_, _) => tray?.Dispose();
    }

    private void SaveGeneralSettings()
    {
        general.Save();
        ApplyGeneralWindowSize();
        NetworkWorkbench.SetProbeSeconds(general.ProbeSeconds);
        if (general.CloseToTray && IsLoaded)
        {
            EnsureTray();
        }
    }

    private void ApplyGeneralWindowSize()
    {
        // The size is clamped between the minimum and the work area minus 30. Math.Max keeps the
        // upper bound from dropping below the minimum on small screens, where Math.Clamp would
        // throw.
        Width = Math.Clamp(general.WindowWidth, MinWidth, Math.Max(MinWidth, SystemParameters.WorkArea.Width - 30));
        Height = Math.Clamp(general.WindowHeight, MinHeight, Math.Max(MinHeight, SystemParameters.WorkArea.Height - 30));
    }

    private void ResetGeneralSettings()
    {
        try
        {
            // The startup entry is removed before defaults are saved and the dashboard is rebuilt
            // with the new object. Any failure is shown and leaves the earlier state as it was
            // reached.
            GeneralPreferences.SetStartup(false, Environment.ProcessPath);
            general = new GeneralPreferences();
            general.Save();
            ConfigureGeneralSettings();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "SYRIREN PROJECT");
        }
    }

    private void EnsureTray()
    {
        try
        {
            // The tray is created once and then reused. If creation fails, tray stays null and the
            // error appears in the status line.
            tray ??= new LauncherTray(this);
        }
        catch (Exception ex)
        {
            UpdateStatus.Text = ex.Message;
        }
    }

    private bool HideToTray()
    {
        EnsureTray();
        // Returning false when no tray exists lets the caller close normally instead of hiding a
        // window that could not be brought back.
        if (tray is null)
        {
            return false;
        }
        Hide();
        return true;
    }

    private void HeaderCloseClick(object sender, RoutedEventArgs e)
    {
        if (general.CloseToTray && HideToTray())
        {
            return;
        }
        ExitClick(sender, e);
    }

    private void NotifyServerStatus(bool online)
    {
        // The first measurement is only recorded. An alert needs a real change, alerts turned on,
        // and the server now offline. So null→false gives no alert, true→false gives an alert, and
        // false→true gives none.
        bool changed = lastServerOnline is not null && lastServerOnline != online;
        lastServerOnline = online;
        if (!changed || !general.ServerAlerts || online)
        {
            return;
        }
        EnsureTray();
        tray?.Notify("MU Syriren", "El servidor no respondió a la última medición. Revisa tu conexión o su estado.");
    }
}
