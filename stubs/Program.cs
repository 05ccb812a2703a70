// Stand-in for the launcher's servers, for local runs and tests: the accounts API under
// /launcher-api/, the patch host under /patch/, the game server's TCP port and an A2S_INFO
// responder on UDP, all on this machine. Settings live in appsettings.json.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Extensions.FileProviders;

await using var standIn = await BelraRex.Stubs.StandIn.Start(args);
await standIn.App.WaitForShutdownAsync();

namespace BelraRex.Stubs
{
    public sealed record Subserver(int Id, string Name, bool Available, int[] Ports);

    public sealed class StandInSettings
    {
        /// <summary>Folder served under /patch/; relative paths start at the content root.</summary>
        public string PatchFolder { get; set; } = "";
        /// <summary>0 takes any free port, as the tests do.</summary>
        public int GamePort { get; set; }
        public int QueryPort { get; set; }
        public string ServerName { get; set; } = "";
        public Subserver[] Servers { get; set; } = [];
    }

    public sealed class StandIn : IAsyncDisposable
    {
        private static readonly byte[] Query = [0xFF, 0xFF, 0xFF, 0xFF, .. Encoding.ASCII.GetBytes("TSource Engine Query\0")];
        private readonly TcpListener game;
        private readonly UdpClient status;
        private readonly CancellationTokenSource stop = new();

        private StandIn(WebApplication app, StandInSettings settings)
        {
            App = app;
            game = new TcpListener(IPAddress.Loopback, settings.GamePort);
            status = new UdpClient(new IPEndPoint(IPAddress.Loopback, settings.QueryPort));
        }

        public WebApplication App { get; }
        public AccountStore Accounts { get; } = new();
        public string AccountsApiUrl => App.Urls.First() + "/launcher-api/";
        public string ManifestUrl => App.Urls.First() + "/patch/manifest.json";
        public int GamePort => ((IPEndPoint)game.LocalEndpoint).Port;
        public int QueryPort => ((IPEndPoint)status.Client.LocalEndPoint!).Port;

        /// <summary>
        /// Builds and starts everything. Settings come from the configuration's StandIn section
        /// unless given; the addresses come from its Urls (the tests pass --urls).
        /// </summary>
        public static async Task<StandIn> Start(string[] args, StandInSettings? settings = null)
        {
            var builder = WebApplication.CreateBuilder(args);
            settings ??= builder.Configuration.GetSection("StandIn").Get<StandInSettings>() ?? new();
            var app = builder.Build();
            var standIn = new StandIn(app, settings);
            standIn.MapAccounts(settings);
            standIn.MapPatches(Path.Combine(builder.Environment.ContentRootPath, settings.PatchFolder));
            await app.StartAsync();
            standIn.game.Start();
            _ = standIn.AcceptGame();
            _ = standIn.AnswerQueries(settings.ServerName);
            return standIn;
        }

        private void MapAccounts(StandInSettings settings)
        {
            var api = App.MapGroup("/launcher-api");
            api.MapPost("/register", (RegisterRequest body) =>
                string.IsNullOrWhiteSpace(body.LoginName) || string.IsNullOrEmpty(body.Password) || string.IsNullOrWhiteSpace(body.Email)
                    ? Results.BadRequest(new { message = "Completa el usuario, la contraseña y el correo." })
                    : Accounts.Register(body.LoginName, body.Password, body.Email) ? Results.Ok() : Results.Conflict());
            api.MapPost("/login", (LoginRequest body) =>
                Accounts.Login(body.LoginName ?? "", body.Password ?? "", body.Remember) is { } session ? Results.Ok(session) : Results.Unauthorized());
            api.MapGet("/session", (HttpRequest request) =>
                Accounts.Find(request) is { } found ? Results.Ok(new { loginName = found.Account.LoginName, expiresAt = found.ExpiresAt }) : Results.Unauthorized());
            api.MapGet("/profile", (HttpRequest request) =>
                Accounts.Find(request)?.Account is { } account
                    ? Results.Ok(new { loginName = account.LoginName, email = account.Email, vipTier = account.VipTier, vipExpires = account.VipExpires })
                    : Results.Unauthorized());
            // Ends the token if it is still known; an old one needs no ending, so both answer 204.
            api.MapPost("/logout", (HttpRequest request) => { Accounts.Logout(request); return Results.NoContent(); });
            api.MapGet("/servers", () => settings.Servers);
        }

        /// <summary>
        /// Files are served as they are, with Range support; manifest.json is generated from the
        /// folder's files only when the folder has none.
        /// </summary>
        private void MapPatches(string folder)
        {
            folder = Directory.CreateDirectory(folder).FullName;
            App.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(folder),
                RequestPath = "/patch",
                ServeUnknownFileTypes = true,
                DefaultContentType = "application/octet-stream",
            });
            // Static files skip a path that has an endpoint, so this one serves a real manifest.json too.
            App.MapGet("/patch/manifest.json", async () =>
            {
                if (File.Exists(Path.Combine(folder, "manifest.json")))
                    return Results.File(Path.Combine(folder, "manifest.json"), "application/json");
                var files = new List<object>();
                var lines = new StringBuilder();
                foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                {
                    await using var stream = File.OpenRead(path);
                    var sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
                    var relative = Path.GetRelativePath(folder, path).Replace('\\', '/');
                    files.Add(new { path = relative, size = stream.Length, sha256 });
                    lines.Append(relative).Append(' ').AppendLine(sha256);
                }
                // The version follows the content, so any changed file gives a new one.
                var version = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(lines.ToString())))[..12];
                return Results.Ok(new { version, bundles = Array.Empty<object>(), files });
            });
        }

        /// <summary>LatencyProbe times only the connect, so each connection is closed at once.</summary>
        private async Task AcceptGame()
        {
            try
            {
                while (true) (await game.AcceptTcpClientAsync(stop.Token)).Dispose();
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// A2S_INFO: a query without this run's challenge gets the challenge ('A'); one carrying it
        /// gets the info reply ('I') with the configured name.
        /// </summary>
        private async Task AnswerQueries(string name)
        {
            var challenge = RandomNumberGenerator.GetBytes(4);
            static byte[] Text(string value) => [.. Encoding.UTF8.GetBytes(value), 0];
            byte[] info =
            [
                0xFF, 0xFF, 0xFF, 0xFF, (byte)'I', 48, .. Text(name), .. Text(""), .. Text("cstrike"), .. Text("Counter-Strike"),
                10, 0, 0, 32, 0, (byte)'d', (byte)(OperatingSystem.IsWindows() ? 'w' : 'l'), 0, 0, .. Text("1.0.0.0"),
            ];
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    var packet = await status.ReceiveAsync(stop.Token);
                    var data = packet.Buffer.AsSpan();
                    if (!data.StartsWith(Query)) continue;
                    byte[] reply = data[Query.Length..].SequenceEqual(challenge) ? info : [0xFF, 0xFF, 0xFF, 0xFF, (byte)'A', .. challenge];
                    await status.SendAsync(reply, packet.RemoteEndPoint, stop.Token);
                }
                // A client that went away (ICMP unreachable) must not stop the responder.
                catch (SocketException) { }
                catch (OperationCanceledException) { }
            }
        }

        public async ValueTask DisposeAsync()
        {
            stop.Cancel();
            game.Stop();
            status.Dispose();
            await App.DisposeAsync();
        }

        private sealed record RegisterRequest([property: JsonPropertyName("login_name")] string? LoginName, string? Password, string? Email);
        private sealed record LoginRequest([property: JsonPropertyName("login_name")] string? LoginName, string? Password, bool Remember);
    }

    /// <summary>
    /// Accounts and their tokens, in memory only. Passwords are kept as salted PBKDF2 hashes.
    /// </summary>
    public sealed class AccountStore
    {
        private readonly ConcurrentDictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, (Account Account, DateTimeOffset ExpiresAt)> tokens = new();

        internal sealed record Account(string LoginName, string Email, byte[] Salt, byte[] Hash)
        {
            public int VipTier { get; set; }
            public long VipExpires { get; set; }
        }

        internal bool Register(string name, string password, string email)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            return accounts.TryAdd(name, new(name, email, salt, Hash(password, salt)));
        }

        /// <summary>A remembered session lasts 30 days, any other 12 hours.</summary>
        internal object? Login(string name, string password, bool remember)
        {
            if (!accounts.TryGetValue(name, out var account) || !CryptographicOperations.FixedTimeEquals(account.Hash, Hash(password, account.Salt)))
                return null;
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var expiresAt = DateTimeOffset.UtcNow + (remember ? TimeSpan.FromDays(30) : TimeSpan.FromHours(12));
            tokens[token] = (account, expiresAt);
            return new { token, loginName = account.LoginName, expiresAt };
        }

        /// <summary>The account behind the request's bearer token, or null when the token is unknown or expired.</summary>
        internal (Account Account, DateTimeOffset ExpiresAt)? Find(HttpRequest request) =>
            tokens.TryGetValue(Bearer(request), out var found) && found.ExpiresAt > DateTimeOffset.UtcNow ? found : null;

        internal void Logout(HttpRequest request) => tokens.TryRemove(Bearer(request), out _);

        /// <summary>
        /// VIP is bought, so no request or setting reaches this: only a test's own call sets a tier
        /// (expiry in Unix seconds, long.MaxValue for permanent).
        /// </summary>
        public void SetVip(string name, int tier, long expires) => (accounts[name].VipTier, accounts[name].VipExpires) = (tier, expires);

        private static string Bearer(HttpRequest request) =>
            request.Headers.Authorization.ToString() is var value && value.StartsWith("Bearer ") ? value["Bearer ".Length..] : "";

        private static byte[] Hash(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
    }
}
