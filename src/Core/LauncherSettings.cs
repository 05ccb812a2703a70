/*
 * Holds launcher configuration saved as indented JSON in the install root, and per-user player
 * choices stored under local application data. Load writes the settings file with defaults on
 * first run and repairs a blank community link. Executable picks the client binary to start from
 * the configuration plus which files exist on disk.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelraRex.Core;

public sealed class LauncherSettings
{
    /// <summary>
    /// These options are shared, and case-insensitive property names let hand-edited files load
    /// whatever their casing.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public string ModernExecutable { get; set; } = "Vulkan/Jugar.exe";
    public string ClassicExecutable { get; set; } = "Classic/Jugar.exe";
    public string ManifestUrl { get; set; } =
        "https://patch.gameserver.example/windows/manifest.json";
    public string ServerHost { get; set; } = "203.0.113.10";
    public int ServerPort { get; set; } = 44405;
    public string WebsiteUrl { get; set; } = "https://gameserver.example";
    public string DiscordUrl { get; set; } = "https://discord.gg/EXAMPLE";
    public string WhatsAppUrl { get; set; } =
        "https://chat.whatsapp.com/EXAMPLE";
    public string FacebookUrl { get; set; } =
        "https://www.facebook.com/EXAMPLE";
    public string VipPurchaseUrl { get; set; } =
        "https://gameserver.example/usercp/coins";
    public string SupportUrl { get; set; } = "https://gameserver.example/Soporte/";
    public string AccountsApiUrl { get; set; } =
        "https://ws.gameserver.example/launcher-api/";
    public bool DefenderPromptShown { get; set; }

    public static LauncherSettings Load(string root)
    {
        var path = Path.Combine(root, "launcher.json");
        if (!File.Exists(path))
        {
            var settings = new LauncherSettings();
            settings.Save(root);
            return settings;
        }

        // A JSON literal null deserializes to null and is rejected; missing properties keep their
        // initializer defaults.
        var loaded = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path), JsonOptions) ??
            throw new InvalidDataException("La configuración del launcher está vacía.");
        if (string.IsNullOrWhiteSpace(loaded.DiscordUrl))
        {
            loaded.DiscordUrl = "https://discord.gg/EXAMPLE";
        }

        return loaded;
    }

    public void Save(string root) =>
        File.WriteAllText(Path.Combine(root, "launcher.json"), JsonSerializer.Serialize(this, JsonOptions));

    public string Executable(string root, bool classic)
    {
        var relative = classic ? ClassicExecutable : ModernExecutable;
        // Only the modern client with one of the two stock paths is redirected; custom paths and
        // the classic client are used as configured. For example, a configured Jugar.exe with
        // root/Vulkan/Main.exe present yields root/Vulkan/Jugar.exe.
        if (!classic &&
            (relative == "Jugar.exe" || relative == "Vulkan/Jugar.exe"))
        {
            if (File.Exists(Path.Combine(root, "Vulkan", "Main.exe")))
            {
                relative = "Vulkan/Jugar.exe";
            }
            else if (File.Exists(Path.Combine(root, "Main.exe")))
            {
                relative = "Jugar.exe";
            }
        }

        return Path.GetFullPath(Path.Combine(root, relative));
    }
}

public sealed class PlayerPreferences
{
    /// <summary>
    /// This stays true when a saved file omits the property; Load sets it false only when no usable
    /// file exists.
    /// </summary>
    public bool HasSelectedClient { get; set; } = true;
    public string Backend { get; set; } = "vulkan";
    public bool Classic { get; set; }
    public bool Remember { get; set; }

    private static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GameProject",
            "Launcher",
            "preferences.json");

    public static PlayerPreferences Load()
    {
        try
        {
            // A missing file or folder surfaces as an IOException subtype and malformed JSON as a
            // JsonException; both fall back to defaults marked as not yet selected.
            return JsonSerializer.Deserialize<PlayerPreferences>(File.ReadAllText(FilePath)) ??
                new PlayerPreferences { HasSelectedClient = false };
        }
        catch (IOException)
        {
        }
        catch (JsonException)
        {
        }

        return new PlayerPreferences { HasSelectedClient = false };
    }

    public void Save()
    {
        // The folder is created first because WriteAllText does not create directories.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
