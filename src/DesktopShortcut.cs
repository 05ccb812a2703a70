/*
 * Creates a desktop shortcut to Launcher.exe in the given root through late-bound WScript.Shell
 * COM calls, and does nothing if that executable is absent. Both COM objects are released in
 * finally even when Save throws.
 */
using System.Runtime.InteropServices;
using System.IO;

namespace BelraRex;

/// <summary>Creates the one installer shortcut without adding a .NET COM-interop project reference.</summary>
public static class DesktopShortcut
{
    public static void Create(string root)
    {
        var launcher = Path.Combine(root, "Launcher.exe");
        if (!File.Exists(launcher)) return;
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("No se puede crear el acceso directo.");
        object shell = Activator.CreateInstance(shellType)!;
        object? shortcut = null;
        try
        {
            shortcut = ((dynamic)shell).CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Syriren Project.lnk"));
            dynamic link = shortcut!;
            link.TargetPath = launcher;
            link.WorkingDirectory = root;
            // ",0" selects the first icon resource inside the executable.
            link.IconLocation = launcher + ",0";
            link.Description = "Syriren Project · Clásico y Moderno";
            link.Save();
        }
        finally
        {
            // shortcut stays null if CreateShortcut threw, so only the shell object is released
            // then.
            if (shortcut is not null) Marshal.FinalReleaseComObject(shortcut);
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
