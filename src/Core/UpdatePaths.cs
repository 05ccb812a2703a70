/*
 * Guards manifest-driven writes and downloads. Resolve turns a manifest path into a full path
 * under the client root or throws, and RejectLinks refuses any reparse point between the target
 * and the root. DownloadUri and WithVersion build the HTTPS request address.
 */
using System.IO;
namespace BelraRex.Core;

public static class UpdatePaths
{
    /// <summary>
    /// Names are matched by file name only, case-insensitively and at any depth, so sub/Config.INI
    /// is refused too.
    /// </summary>
    private static readonly string[] ProtectedNames =
        ["config.ini", "launcher.json", "launcher.exe", "preferences.json"];

    public static string Resolve(string root, string relative)
    {
        var normalized = relative.Replace('\\', '/');
        // Empty segments catch a//b and trailing slashes, and colons block drive letters and
        // stream names. Trailing dots or spaces are refused because Windows strips them from
        // names.
        if (string.IsNullOrWhiteSpace(normalized) || normalized.StartsWith('/') ||
            normalized.Contains(':') ||
            normalized.Split('/').Any(p => p is "" or "." or ".." ||
                IsDeviceName(p) ||
                p.EndsWith('.') || p.EndsWith(' ') ||
                p.IndexOfAny("<>\"|?*".ToCharArray()) >= 0))
            throw new InvalidDataException($"Ruta de actualización no válida: {relative}");

        var inLauncherFolder = normalized.Split('/')
            .Any(p => p.StartsWith(".launcher", StringComparison.OrdinalIgnoreCase));
        if (inLauncherFolder || ProtectedNames.Contains(Path.GetFileName(normalized),
            StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException(
                $"El actualizador no debe reemplazar {relative}.");

        // The trailing separator keeps the prefix test exact, so root C:\Game does not accept
        // C:\GameData\x.
        var rootPath = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(rootPath, normalized));
        if (!target.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "El archivo está fuera de la carpeta del cliente.");
        RejectLinks(root, target);

        return target;
    }

    private static bool IsDeviceName(string part)
    {
        // Only the text before the first dot counts, so nul.txt is a device name; COM1 to COM9 and
        // LPT1 to LPT9 match, while COM0 and COM10 do not.
        var basePart = part.Split('.')[0].ToUpperInvariant();
        if (basePart is "CON" or "PRN" or "AUX" or "NUL")
            return true;
        return (basePart.StartsWith("COM") || basePart.StartsWith("LPT")) &&
            basePart.Length == 4 && basePart[3] is >= '1' and <= '9';
    }

    public static void RejectLinks(string root, string target)
    {
        // Walks upward from the target itself, skipping parts that do not exist yet, and checks
        // the root last before stopping; a target outside the root ends when GetDirectoryName
        // returns null.
        for (var current = target; current is not null;
             current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) &
                    FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException(
                    $"No se puede actualizar el enlace {Path.GetRelativePath(root, current)}. " +
                    "Usa una instalación sin enlaces en C:\\GAME PROJECT.");
            if (string.Equals(current.TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
                return;
        }
    }

    public static Uri DownloadUri(Uri manifest, string relative)
    {
        // A relative path can resolve to another host or scheme, so the scheme, the authority and
        // the absence of user info are checked after resolving.
        var uri = new Uri(manifest, relative);
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Authority != manifest.Authority ||
            !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidDataException("Las descargas deben usar HTTPS en el mismo dominio que el manifiesto.");
        return uri;
    }

    public static Uri WithVersion(Uri uri, string version)
    {
        var builder = new UriBuilder(uri);
        // UriBuilder.Query includes the leading "?", which is dropped before appending: "?a=1"
        // becomes "a=1&syriren_version=...".
        builder.Query = (builder.Query.Length > 1 ? builder.Query[1..] + "&" : "") +
            "syriren_version=" + Uri.EscapeDataString(version);
        return builder.Uri;
    }
}
