/*
 * Wraps an HTTPS account API for registering, signing in, checking and ending sessions, and
 * reading the account profile. One HttpClient with a fixed base address and timeout serves every
 * call. Each call except Validate sends its response through Check, which turns any non-success
 * status into an InvalidOperationException carrying a Spanish message for the user. The session
 * calls send the session token as a Bearer header.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace BelraRex.Account;

public sealed class AccountClient : IDisposable
{
    private readonly HttpClient http;

    public AccountClient(string address)
    {
        // Trimming and then adding one slash makes relative paths resolve under the base path: a
        // base ending in /api becomes /api/, so "login" resolves to /api/login instead of
        // replacing the last segment.
        var uri = new Uri(address.TrimEnd('/') + "/");
        // Plain HTTP addresses are rejected, and so are addresses that carry user info.
        if (uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidOperationException("La API de cuentas requiere HTTPS.");
        // Redirects are not followed, so a 3xx response reaches Check as a non-success status and
        // gets the generic message.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        http = new HttpClient(handler) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(20) };
    }

    public async Task Register(string name, string password, string email)
    {
        // The JSON keys come from the anonymous object: login_name is named explicitly, while
        // password and email take the parameter names.
        using var response = await http.PostAsJsonAsync("register", new { login_name = name, password, email });
        await Check(response);
    }

    public async Task<LauncherSession> Login(string name, string password, bool remember)
    {
        using var response = await http.PostAsJsonAsync("login", new { login_name = name, password, remember });
        await Check(response);
        // A body that deserializes to null becomes an IOException rather than a null session.
        return await response.Content.ReadFromJsonAsync<LauncherSession>()
            ?? throw new IOException("Respuesta de sesión inválida.");
    }

    /// <summary>
    /// Registers the account, then signs in with the same name and password without remembering
    /// the session.
    /// </summary>
    public async Task<LauncherSession> CreateAccount(string name, string email, string password)
    {
        await Register(name, password, email);
        return await Login(name, password, false);
    }

    public async Task<bool> Validate(LauncherSession session)
    {
        // A session that has expired locally returns false without a network call. Any non-success
        // status from the server also yields false, not an exception.
        if (session.ExpiresAt <= DateTimeOffset.UtcNow) return false;
        using var request = new HttpRequestMessage(HttpMethod.Get, "session");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        using var response = await http.SendAsync(request);
        return response.IsSuccessStatusCode;
    }

    public async Task<AccountProfile> Profile(LauncherSession session)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "profile");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        using var response = await http.SendAsync(request);
        // The status is checked before the body is read, so an error body is never parsed as a
        // profile.
        await Check(response);
        return await response.Content.ReadFromJsonAsync<AccountProfile>() ?? throw new IOException("Perfil de cuenta inválido.");
    }

    public async Task Logout(LauncherSession session)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "logout");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        using var response = await http.SendAsync(request);
        await Check(response);
    }

    private static async Task Check(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        // A status with no specific mapping, such as 500, gets the generic connection hint.
        string message = response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "Usuario o contraseña incorrectos, o cuenta no disponible.",
            System.Net.HttpStatusCode.Conflict => "Ese usuario ya está registrado.",
            System.Net.HttpStatusCode.TooManyRequests => "Demasiados intentos. Espera unos minutos antes de reintentar.",
            _ => "No se pudo completar la operación. Revisa tu conexión e inténtalo de nuevo.",
        };
        // A 400 carries a server-written message in its body, which overrides the mapped text; a
        // null, empty or non-JSON body or a null message falls back to the generic hint.
        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            try { message = (await response.Content.ReadFromJsonAsync<ApiError>())?.Message ?? "Revisa los datos ingresados."; }
            catch (System.Text.Json.JsonException) { message = "Revisa los datos ingresados."; }
        throw new InvalidOperationException(message);
    }

    public void Dispose() => http.Dispose();
    private sealed record ApiError(string Message);
}

/// <summary>
/// VipExpires is read as Unix seconds, with long.MaxValue marking a permanent VIP.
/// </summary>
public sealed record AccountProfile(string LoginName, string Email, int VipTier, long VipExpires)
{
    /// <summary>
    /// Only tiers 1 to 3 are shown as VIP. A tier of 0, 4 or a negative value shows as a normal
    /// account.
    /// </summary>
    public string Status => VipTier is >= 1 and <= 3 ? "VIP " + VipTier : "Cuenta normal";
    public string Expiry => VipTier == 0 ? "Sin VIP activo" : VipExpires == long.MaxValue ? "VIP permanente" : DateTimeOffset.FromUnixTimeSeconds(VipExpires).ToLocalTime().ToString("dd/MM/yyyy HH:mm");
}
