using Microsoft.AspNetCore.Builder;
using Xunit;

namespace TaldaZa.Tests;

// Starts the stand-in web API (stubs/TaldaZaServer) on a free loopback port for one test.
sealed class StandIn : IAsyncDisposable
{
    public WebApplication App;
    public string Address;

    public static async Task<StandIn> StartAsync()
    {
        // Port 0 lets the OS pick a free port, so the real URL can only be read after the app has
        // started.
        var server = new StandIn { App = StandInServer.Build(new[] { "--urls", "http://127.0.0.1:0" }) };
        await server.App.StartAsync();
        server.Address = server.App.Urls.First() + "/";
        return server;
    }

    public Store Store => (Store)App.Services.GetService(typeof(Store));

    public async Task<GDFService> LoginAsync(string user, bool events = false)
    {
        var svc = new GDFService(Address, serverEvnetEnabled: events);
        await svc.Initialization;
        // The password is the user name plus "-pass", so "u1" logs in with "u1-pass".
        Assert.True(await svc.LoginAsync(user, user + "-pass"), svc.LastError?.LastMessage);
        return svc;
    }

    public static async Task Eventually(Func<bool> condition)
    {
        // Polls up to 200 times at 50 ms, about ten seconds, then checks once more so a timeout
        // fails the test.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync() => await App.StopAsync();
}
