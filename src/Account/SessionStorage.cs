/*
 * Keeps one LauncherSession on disk as JSON encrypted with Windows DPAPI for the current user.
 * Load returns null instead of throwing when the file is missing, unreadable, encrypted for
 * another user or malformed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelraRex.Account;

public sealed record LauncherSession(string Token, string LoginName, DateTimeOffset ExpiresAt);

public static class SessionStorage
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLix", "Launcher", "session.bin");

    public static void Save(LauncherSession session)
    {
        // File.WriteAllBytes does not create folders, so the directory chain is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(session);
        // With CurrentUser scope and no extra entropy, only the same Windows user can decrypt the
        // file.
        byte[] protectedData = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, protectedData);
    }

    public static LauncherSession? Load()
    {
        try
        {
            byte[] protectedData = File.ReadAllBytes(FilePath);
            byte[] plain = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LauncherSession>(plain);
        }
        catch (Exception exception) when (exception is IOException or CryptographicException or JsonException)
        {
            // Exceptions of any other type still propagate to the caller.
            return null;
        }
    }

    public static void Clear()
    {
        // Calling this when no file exists does nothing.
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
