using BelraRex.Account;
using BelraRex.Stubs;

namespace BelraRex.Tests;

public class SignInTests
{
    private static Task<StandIn> Servers() =>
        StandIn.Start(["--urls=https://127.0.0.1:0"], new() { PatchFolder = Directory.CreateTempSubdirectory().FullName });

    [Fact]
    public async Task SignInChecksSessionReadsProfileAndSignsOut()
    {
        await using var servers = await Servers();
        using var api = new AccountClient(servers.AccountsApiUrl);
        await api.Register("ana", "clave-ana", "ana@example.com");
        // A wrong password yields one generic message that also covers unavailable accounts.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Login("ana", "otra", true));
        Assert.Equal("Usuario o contraseña incorrectos, o cuenta no disponible.", wrong.Message);

        var session = await api.Login("ana", "clave-ana", true);
        Assert.True(await api.Validate(session));
        var profile = await api.Profile(session);
        Assert.Equal(("ana", "ana@example.com", "Cuenta normal"), (profile.LoginName, profile.Email, profile.Status));
        // Tier 2 with expiry long.MaxValue shows as a permanent VIP in the next profile read.
        servers.Accounts.SetVip("ana", 2, long.MaxValue);
        profile = await api.Profile(session);
        Assert.Equal(("VIP 2", "VIP permanente"), (profile.Status, profile.Expiry));

        await api.Logout(session);
        // After logout the same session fails validation and the profile read throws.
        Assert.False(await api.Validate(session));
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.Profile(session));
    }

    [Fact]
    public async Task CreateAccountSignsInAndRefusesTakenOrIncompleteData()
    {
        await using var servers = await Servers();
        using var api = new AccountClient(servers.AccountsApiUrl);
        // CreateAccount returns a session that is already valid, with no separate login.
        var session = await api.CreateAccount("luis", "luis@example.com", "clave-luis");
        Assert.Equal("luis", session.LoginName);
        Assert.True(await api.Validate(session));

        var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => api.CreateAccount("luis", "otro@example.com", "x"));
        Assert.Equal("Ese usuario ya está registrado.", taken.Message);
        // An empty email is enough for the incomplete-data message.
        var incomplete = await Assert.ThrowsAsync<InvalidOperationException>(() => api.CreateAccount("eva", "", "clave-eva"));
        Assert.Equal("Completa el usuario, la contraseña y el correo.", incomplete.Message);
    }
}
