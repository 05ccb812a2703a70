/*
 * Asks whether to exclude the fixed install folder from Microsoft Defender, with No as the
 * default. On Yes, the folder is checked first, then an elevated PowerShell command is run and its
 * exit code is reported. Launch, link and access errors become an information message and never
 * stop installation.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using BelraRex.Core;

namespace BelraRex;

/// <summary>Offers the single optional Defender exclusion for the fixed install path.</summary>
public static class DefenderExclusion
{
    /// <summary>Ask once; require administrator and leave failures as normal installation context.</summary>
    public static void Offer()
    {
        if (MessageBox.Show("¿Quieres excluir C:\\SYRIREN PROJECT de Microsoft Defender?\n\nEs opcional. Defender dejará de analizar TODOS los archivos de esta carpeta, incluidos los que se añadan después. No guardes otros programas aquí. Windows pedirá permiso de administrador.\n\nElige No para instalar con la protección habitual.", "Syriren Project · Exclusión opcional", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes) Apply();
    }

    private static void Apply()
    {
        try
        {
            // This runs before elevation, so if it throws one of the caught exception types, no
            // administrator prompt appears.
            UpdatePaths.RejectLinks(InstallerLocation.DefaultDirectory, InstallerLocation.DefaultDirectory);
            var script = @"$ErrorActionPreference = 'Stop'; try { Add-MpPreference -ExclusionPath 'C:\SYRIREN PROJECT' -ErrorAction Stop; exit 0 } catch { exit 1 }";
            // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode. The quoted
            // path then needs no command-line escaping.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            // Verb "runas" only works with UseShellExecute true. Declining the UAC prompt throws
            // Win32Exception, which the catch below handles. The full System32 path avoids a PATH
            // lookup.
            using var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + encoded) { UseShellExecute = true, Verb = "runas" });
            if (process is null) throw new IOException("No se pudo abrir la configuración de Defender.");
            // The script's own catch maps any Add-MpPreference error to exit code 1, so 0 means
            // the exclusion was added.
            process.WaitForExit();
            MessageBox.Show(process.ExitCode == 0 ? "Se añadió la exclusión. Puedes quitarla en Seguridad de Windows → Protección contra virus → Exclusiones." : "Defender no permitió añadir la exclusión. La instalación continuará con la protección habitual.", "Syriren Project", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException) { MessageBox.Show("No se añadió la exclusión. La instalación continuará.\n" + exception.Message, "Syriren Project", MessageBoxButton.OK, MessageBoxImage.Information); }
    }
}
