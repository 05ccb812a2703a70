/*
 * Finds and starts the game client that belongs to an installation root. Both the classic and the
 * default executable paths come from LauncherSettings. IsRunning looks for such a client among
 * running processes. Start prepares missing ini files from templates and stores the chosen
 * graphics backend before launching the client.
 */
using System.Diagnostics;
using System.IO;

namespace BelraRex.Core;

public static class ClientProcess {
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern bool WritePrivateProfileString(string section, string key, string value, string path);

    public static bool IsRunning(string root, LauncherSettings settings) {
        // A process counts only when its executable sits in the root or in either client's folder.
        var expected = new[] { Path.GetFullPath(root), Path.GetDirectoryName(settings.Executable(root, true))!, Path.GetDirectoryName(settings.Executable(root, false))! };
        // Each Process object is disposed, including the ones that are skipped.
        foreach (var process in Process.GetProcesses()) using (process) {
                // The launcher itself is excluded, because it may sit in the same folder as the
                // client.
                if (process.Id == Environment.ProcessId) continue;
                try {
                    var path = process.MainModule?.FileName;
                    if (path is null || !expected.Contains(Path.GetDirectoryName(path), StringComparer.OrdinalIgnoreCase)) continue;
                    var name = Path.GetFileNameWithoutExtension(path);
                    if (name.Equals("Main", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Jugar", StringComparison.OrdinalIgnoreCase) || path.Equals(settings.Executable(root, true), StringComparison.OrdinalIgnoreCase) || path.Equals(settings.Executable(root, false), StringComparison.OrdinalIgnoreCase)) return true;
                } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
        return false;
    }

    public static void Start(string root, LauncherSettings settings, bool classic, string backend) {
        var executable = settings.Executable(root, classic);
        if (!File.Exists(executable)) throw new FileNotFoundException(classic ? "Selecciona primero el cliente Clásico en Opciones del launcher." : "No se encontró Jugar.exe junto al launcher.");
        // Comparing against the running launcher's own path keeps a misconfigured setting from
        // relaunching the launcher.
        if (string.Equals(executable, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("El cliente seleccionado es el propio launcher.");
        var directory = Path.GetDirectoryName(executable)!;
        foreach (var file in new[] { "config.ini", "boost.ini", "Performance.ini" }) {
            var target = Path.Combine(directory, file); var template = target + ".template";
            // A template is copied only when the real file is missing, so user edits are never
            // overwritten.
            if (!File.Exists(target) && File.Exists(template)) File.Copy(template, target);
        }
        if (!classic) {
            // Only these two backend names are written. Any other value is refused before
            // config.ini is touched.
            if (backend is not ("vulkan" or "direct3d12")) throw new InvalidDataException("Motor gráfico no válido.");
            var config = Path.Combine(directory, "config.ini");
            // WritePrivateProfileString returns false on failure, so it is turned into an
            // exception. Running it after the template copy means the key is added to the
            // template's content.
            if (!WritePrivateProfileString("Render", "Backend", backend, config)) throw new IOException("No se pudo guardar el motor gráfico en config.ini.");
        }
        Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = directory, UseShellExecute = true });
    }
}
