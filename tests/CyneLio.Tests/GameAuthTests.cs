/*
 * Tests of the game account client against BackendStub. They sign in, persist the session to a
 * file, restore it in a new instance and sign out. They also cover wrong passwords, disabled
 * accounts, a session ended from another instance, and account management that only an
 * administrator may use. Every client shares the stub's URL and certificate hash, and instances
 * given the same session path share that session file.
 */
using CyneLio.Stubs;
using PritaLio.Tray;

namespace CyneLio.Tests;

public class GameAuthTests
{
    /// <summary>
    /// Both byte-transform delegates are identity functions here, so the session file holds the
    /// bytes unchanged.
    /// </summary>
    private static GameAuthClient Client(BackendStub stub, string sessionPath) =>
        new(new GameAuthBootstrap(stub.AuthenticationUrl, stub.CertificateSha256), sessionPath, bytes => bytes, bytes => bytes);

    [Fact]
    public async Task SignInIsRestoredRefreshedAndEndedBySignOut()
    {
        await using var stub = await BackendStub.StartAsync();
        stub.AddAccount("player", "password1", isAdministrator: false);
        // Each test uses a fresh temporary folder so that session files never collide.
        var session = Path.Combine(Directory.CreateTempSubdirectory().FullName, "game-session.dpapi");
        using (var first = Client(stub, session))
        {
            await first.LoginAsync("player", "password1", CancellationToken.None);
            Assert.Equal(("player", false), (first.Username, first.IsAdministrator));
            // The access token is accepted by the controller's pair enrollment, which returns a
            // six-character customer code.
            var token = await first.GetFreshAccessTokenAsync(CancellationToken.None);
            var controller = new PritaLio.WindowsService.ControllerConfig(stub.ControllerUrl, stub.CertificateSha256, stub.ControllerCredential);
            var pair = await PritaLio.WindowsService.ControllerEnrollmentClient.CreatePairAsync(controller, token, CancellationToken.None);
            Assert.Equal(6, pair.CustomerCode.Length);
            Assert.True(await first.ValidateCurrentAccountAsync(CancellationToken.None));
        }
        // A new instance restores the session from the file written by the first one.
        using var restored = Client(stub, session);
        Assert.True(await restored.RestoreSessionAsync(CancellationToken.None));
        Assert.Equal("player", restored.Username);
        Assert.True(await restored.ValidateCurrentAccountAsync(CancellationToken.None));
        // Logout deletes the session file, so a later instance has nothing to restore.
        await restored.LogoutAsync(CancellationToken.None);
        Assert.False(File.Exists(session));
        using var afterLogout = Client(stub, session);
        Assert.False(await afterLogout.RestoreSessionAsync(CancellationToken.None));
    }

    [Fact]
    public async Task WrongPasswordAndDisabledAccountsAreRefused()
    {
        await using var stub = await BackendStub.StartAsync();
        stub.AddAccount("player", "password1", isAdministrator: false);
        using var client = Client(stub, Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.dpapi"));
        // A wrong password throws InvalidOperationException. Once the account is disabled,
        // validation throws GameAccountInvalidException and a new login throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginAsync("player", "wrong-password", CancellationToken.None));
        await client.LoginAsync("player", "password1", CancellationToken.None);
        stub.DisableAccount("player");
        await Assert.ThrowsAsync<GameAccountInvalidException>(() => client.ValidateCurrentAccountAsync(CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginAsync("player", "password1", CancellationToken.None));
    }

    [Fact]
    public async Task ARefusedRefreshDuringValidationEndsTheSessionOrReportsTheDisabledAccount()
    {
        await using var stub = await BackendStub.StartAsync();
        stub.AccessLifetime = TimeSpan.FromSeconds(30);
        stub.AddAccount("player", "password1", isAdministrator: false);
        stub.AddAccount("friend", "password2", isAdministrator: false);
        var directory = Directory.CreateTempSubdirectory().FullName;
        using var player = Client(stub, Path.Combine(directory, "player.dpapi"));
        await player.LoginAsync("player", "password1", CancellationToken.None);
        // A second instance restores the same file and logs out. After that, the first instance's
        // validation returns false rather than throwing.
        using (var elsewhere = Client(stub, Path.Combine(directory, "player.dpapi")))
        {
            Assert.True(await elsewhere.RestoreSessionAsync(CancellationToken.None));
            await elsewhere.LogoutAsync(CancellationToken.None);
        }
        Assert.False(await player.ValidateCurrentAccountAsync(CancellationToken.None));

        using var friend = Client(stub, Path.Combine(directory, "friend.dpapi"));
        await friend.LoginAsync("friend", "password2", CancellationToken.None);
        // A disabled account is reported with an exception instead of false.
        stub.DisableAccount("friend");
        await Assert.ThrowsAsync<GameAccountInvalidException>(() => friend.ValidateCurrentAccountAsync(CancellationToken.None));
    }

    [Fact]
    public async Task OnlyAnAdministratorCreatesListsAndDisablesAccounts()
    {
        await using var stub = await BackendStub.StartAsync();
        stub.AddAccount("admin", "adminpass1", isAdministrator: true);
        var directory = Directory.CreateTempSubdirectory().FullName;
        using var admin = Client(stub, Path.Combine(directory, "admin.dpapi"));
        await admin.LoginAsync("admin", "adminpass1", CancellationToken.None);
        Assert.True(admin.IsAdministrator);
        // Create returns the new username; creating the same name again throws.
        Assert.Equal("friend", await admin.CreateAccountAsync("friend", "password2", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.CreateAccountAsync("friend", "password2", CancellationToken.None));

        using var friend = Client(stub, Path.Combine(directory, "friend.dpapi"));
        await friend.LoginAsync("friend", "password2", CancellationToken.None);
        // A non-administrator can neither create nor list accounts.
        await Assert.ThrowsAsync<InvalidOperationException>(() => friend.CreateAccountAsync("other", "password3", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => friend.ListAccountsAsync(CancellationToken.None));

        await admin.DisableAccountAsync("friend", CancellationToken.None);
        var accounts = await admin.ListAccountsAsync(CancellationToken.None);
        // The list holds both accounts in this order, with only the disabled friend flagged.
        Assert.Equal([("admin", false), ("friend", true)], accounts.Select(account => (account.Username, account.Disabled)));
        await Assert.ThrowsAsync<GameAccountInvalidException>(() => friend.ValidateCurrentAccountAsync(CancellationToken.None));
    }
}
