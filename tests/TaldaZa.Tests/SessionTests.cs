/*
 * Covers the GDFService session lifecycle against the StandIn server. It tests login by address,
 * refused passwords, service names resolved through a location server with a GUID or bearer token,
 * token refresh, and language-dependent agent models and icons. The tests await Initialization
 * before anything else and read failures back through LastError.
 */
using System.Globalization;
using TaldaZa.Models;
using Xunit;

namespace TaldaZa.Tests;

public class SessionTests
{
    [Fact]
    public async Task LoginWithServerAddressLoadsTheSession()
    {
        await using var server = await StandIn.StartAsync();
        var svc = new GDFService(server.Address, serverEvnetEnabled: false);
        var iconEvents = 0;
        svc.IconListLoaded += () => iconEvents++;
        // Initialization prepares the session but does not log anyone in; that takes LoginAsync.
        await svc.Initialization;
        Assert.False(svc.IsLoggedIn);

        Assert.True(await svc.LoginAsync("alice", "alice-pass"));
        Assert.True(svc.IsLoggedIn);
        Assert.Equal("alice", svc.LoginUserName);
        Assert.NotNull(svc.PVDO);
        Assert.NotNull(svc.ReactorService);
        Assert.Contains(AgentModel.Items, x => x.Name == "Forklift");
        Assert.Empty(svc.ProjectList);
        // The icon list loads after login without blocking it, so the state is polled until
        // Completed.
        await StandIn.Eventually(() => svc.IconListLoadingState == "Completed");
        Assert.True(iconEvents > 0);
        // A second login on a session that is already logged in returns false.
        Assert.False(await svc.LoginAsync("alice", "alice-pass"));

        // Logoff clears PVDO and the icon loading state, and later server calls such as
        // GetProjectListAsync return null.
        svc.Logoff();
        Assert.False(svc.IsLoggedIn);
        Assert.Null(svc.PVDO);
        Assert.Null(svc.IconListLoadingState);
        Assert.Null(await svc.GetProjectListAsync());
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        await using var server = await StandIn.StartAsync();
        var svc = new GDFService(server.Address, serverEvnetEnabled: false);
        await svc.Initialization;
        Assert.False(await svc.LoginAsync("alice", "wrong"));
        Assert.False(svc.IsLoggedIn);
        // The message has a detail in parentheses after the fixed text, so only the part before it
        // is compared.
        Assert.Equal("Authentication failed", svc.LastError.LastMessage.Split(" (")[0]);
        await Assert.ThrowsAsync<UriFormatException>(() => new GDFService("http://[bad", serverEvnetEnabled: false).Initialization);
    }

    [Fact]
    public async Task NamedServiceThroughTheLocationServer()
    {
        await using var server = await StandIn.StartAsync();
        // Service names are resolved through the location server read from this variable. The
        // variable is reset in finally so later tests do not see it.
        Environment.SetEnvironmentVariable("TALDAZA_LOCATION_URI", server.Address + "location");
        try
        {
            // a GUID feature: the location server hands over the user's token
            var byGuid = new GDFService("taldaza", "6f1c2a3b-4d5e-4f60-8a7b-9c0d1e2f3a4b", serverEvnetEnabled: false);
            await byGuid.Initialization;
            Assert.True(byGuid.IsLoggedIn);
            Assert.Equal("alice", byGuid.LoginUserName);
            Assert.NotNull(byGuid.PVDO);
            Assert.True(await byGuid.RefreshAuthAsync(null));

            // a bearer feature: the token is used as it is
            var token = server.Store.Issue(server.Store.FindUser("bob"), server.Address);
            var byBearer = new GDFService("taldaza", (string)token["access_token"], serverEvnetEnabled: false);
            await byBearer.Initialization;
            Assert.True(byBearer.IsLoggedIn);
            Assert.NotNull(await byBearer.GetProjectListAsync());

            // A service name alone resolves the server but leaves the session logged out until
            // LoginAsync.
            var plain = new GDFService("taldaza", serverEvnetEnabled: false);
            await plain.Initialization;
            Assert.False(plain.IsLoggedIn);
            Assert.True(await plain.LoginAsync("carol", "carol-pass"));

            // An unknown GUID leaves the session without a token, so the first server call returns
            // null with code 401.
            var unknown = new GDFService("taldaza", "00000000-0000-0000-0000-000000000000", serverEvnetEnabled: false);
            await unknown.Initialization;
            Assert.Null(await unknown.GetProjectListAsync());
            Assert.Equal(401, unknown.LastError.LastCode);

            await Assert.ThrowsAsync<NotSupportedException>(() => new GDFService("", serverEvnetEnabled: false).Initialization);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TALDAZA_LOCATION_URI", null);
        }
    }

    [Fact]
    public async Task RefreshAuthRenewsTheToken()
    {
        await using var server = await StandIn.StartAsync();
        var svc = await server.LoginAsync("bob");
        var before = svc.policy.Token.Access_token;
        // Refreshing with the password issues a new access token that still works for server
        // calls.
        Assert.True(await svc.RefreshAuthAsync("bob-pass"));
        Assert.NotEqual(before, svc.policy.Token.Access_token);
        Assert.NotNull(await svc.GetProjectListAsync());

        // A wrong password fails with the same message as a failed login, and refresh also fails
        // after Logoff.
        Assert.False(await svc.RefreshAuthAsync("wrong"));
        Assert.Equal("Authentication failed", svc.LastError.LastMessage.Split(" (")[0]);
        svc.Logoff();
        Assert.False(await svc.RefreshAuthAsync("bob-pass"));
    }

    [Fact]
    public async Task AgentModelsFollowTheLanguage()
    {
        await using var server = await StandIn.StartAsync();
        var svc = await server.LoginAsync("carol");
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            // Setting Language reloads the agent models in that language. ReloadAgentModelsAsync
            // follows CurrentUICulture instead, so the same model's Header changes between the
            // two.
            svc.Language = new CultureInfo("ja-JP");
            await StandIn.Eventually(() => AgentModel.Items.FirstOrDefault(x => x.Name == "Forklift")?.Header == "フォークリフト");
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            await svc.ReloadAgentModelsAsync();
            Assert.Equal("Forklift", AgentModel.Items.First(x => x.Name == "Forklift").Header);
            Assert.Equal("Completed", AgentModel.LoadingState);
        }
        finally
        {
            // CurrentUICulture is restored so later code on this thread keeps its culture.
            CultureInfo.CurrentUICulture = culture;
        }

        await StandIn.Eventually(() => svc.IconListLoadingState == "Completed");
        await svc.ReloadIconImageDataAsync();
        await StandIn.Eventually(() => svc.IconListLoadingState == "Completed");
        var project = new Project("Icons");
        // After cloning, the member added without an icon carries the Worker icon with its image
        // data.
        Assert.True(svc.SetIconList(project));
        project.Assets.Members.Add(new Member("Robot") { WorkingHourGroup = new WorkingHourGroup("Day"), Agent = new Agent() });
        var loaded = project.Clone();
        Assert.Equal("Worker", loaded.Assets.Members[0].Icon.Name);
        Assert.NotNull(loaded.Assets.Members[0].Icon.Data);
    }
}
