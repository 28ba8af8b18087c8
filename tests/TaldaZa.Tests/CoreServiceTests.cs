/*
 * Exercises CoreService sign-in against a fresh test server per test: a user name and password
 * grant, a bearer token fetched separately from the token endpoint, and refused attempts. After
 * each sign-in the tests check the profile, the role and the role-specific data the service fills
 * in, and that project saves and loads go through the same session. Each server is disposed
 * through await using, so no server state carries from one test to the next.
 */
using IdentityModel.Client;
using TaldaZa.Models;
using Xunit;

namespace TaldaZa.Tests;

public class CoreServiceTests
{
    [Fact]
    public async Task PasswordSignInFillsTheProfile()
    {
        await using var server = await StandIn.StartAsync();
        // server.Address ends with a slash, since it is joined directly with relative paths
        // elsewhere, so the slash is trimmed before the address is used as the authority.
        var core = new CoreService(authority: server.Address.TrimEnd('/'));
        Assert.True(await core.LoginAsync("alice", "alice-pass", "api1"));
        Assert.True(core.IsLoggedIn);
        Assert.Equal("alice", core.policy.Profile.UniqueId);
        Assert.Equal(1, core.policy.Profile.MainProjectId);
        Assert.Equal("alice@example.com", core.policy.Profile.MainProjectContact);
        Assert.NotNull(core.PVDO);
        Assert.NotNull(core.ReactorService);
        Assert.NotNull(core.policy.RefreshTokenOption);

        // one token store: the session lists and loads the web API's projects
        var s = new SampleProject(core, "Core line");
        Assert.True(await core.UpdateAsync(s.Project));
        Assert.Equal("Core line", (await core.GetProjectAsync(s.Project.Id.Value)).Name);
        // The server event connection comes up asynchronously, so the state is polled until it
        // reads Connected rather than checked once.
        await StandIn.Eventually(() => core.ConnectionState == "Connected");
    }

    /// <summary>
    /// Gets an access token without CoreService: the discovery document gives the token endpoint,
    /// then a password grant is sent whose password is the user name plus "-pass", as the sign-in
    /// above also uses.
    /// </summary>
    static async Task<string> PasswordGrant(string authority, string user)
    {
        var http = new HttpClient();
        var disco = await http.GetDiscoveryDocumentAsync(authority);
        var token = await http.RequestPasswordTokenAsync(new PasswordTokenRequest
        {
            Address = disco.TokenEndpoint, ClientId = "client", UserName = user, Password = user + "-pass", Scope = "api1"
        });
        // The token's error text is the assertion message, so a failed grant reports why.
        Assert.False(token.IsError, token.Error);
        return token.AccessToken;
    }

    [Fact]
    public async Task BearerTokenSignInTakesTheRole()
    {
        await using var server = await StandIn.StartAsync();
        var authority = server.Address.TrimEnd('/');
        var alice = await server.LoginAsync("alice");
        Assert.True(await alice.UpdateAsync(new SampleProject(alice, "Seen").Project));

        // Server events are turned off, so these three sessions open no event connection.
        var pvdo = new CoreService(serverEvnetEnabled: false, authority: authority);
        Assert.True(await pvdo.LoginAsync(await PasswordGrant(authority, "alice")));
        Assert.Equal(UserRole.PVDO, pvdo.policy.Profile.Role);
        Assert.Equal("alice", pvdo.LoginUserName);
        Assert.Equal("Seen", pvdo.ProjectList.Single().Name);
        Assert.Contains(AgentModel.Items, x => x.Name == "Conveyor");

        var pvad = new CoreService(serverEvnetEnabled: false, authority: authority);
        Assert.True(await pvad.LoginAsync(await PasswordGrant(authority, "bob")));
        Assert.Equal(UserRole.PVAD, pvad.policy.Profile.Role);
        // A PVAD sign-in also fills activePVADs, here with the two ids the test server gives that
        // user.
        Assert.Equal(new[] { 3, 5 }, pvad.activePVADs);

        var general = new CoreService(serverEvnetEnabled: false, authority: authority);
        Assert.True(await general.LoginAsync(await PasswordGrant(authority, "carol")));
        Assert.Equal(UserRole.General, general.policy.Profile.Role);
    }

    [Fact]
    public async Task RefusedSignIns()
    {
        await using var server = await StandIn.StartAsync();
        var authority = server.Address.TrimEnd('/');
        // A wrong password surfaces the token endpoint's error code as the exception message.
        var e = await Assert.ThrowsAsync<HttpRequestException>(() => new CoreService(authority: authority).LoginAsync("alice", "wrong", "api1"));
        Assert.Equal("invalid_grant", e.Message);
        // A string that is not a valid token is reported as expired.
        e = await Assert.ThrowsAsync<HttpRequestException>(() => new CoreService(authority: authority).LoginAsync("not-a-token"));
        Assert.Equal("Login bearer token is expired.", e.Message);
        // An authority where no server answers fails with an HttpRequestException as well.
        await Assert.ThrowsAsync<HttpRequestException>(() => new CoreService(authority: "http://127.0.0.1:9").LoginAsync("alice", "alice-pass", "api1"));
    }
}
