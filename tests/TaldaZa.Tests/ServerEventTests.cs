/*
 * Checks that project changes saved in one session reach another session through server events.
 * Two sessions log in with events on. The second session's ProjectListUpdated handler records each
 * change mode and project name. The test waits for that record to grow after each save, rename,
 * unsharing, resharing and delete, and checks that unshared projects send nothing.
 */
using System.Collections.Concurrent;
using TaldaZa.Models;
using Xunit;

namespace TaldaZa.Tests;

public class ServerEventTests
{
    [Fact]
    public async Task ProjectChangesReachTheOtherSession()
    {
        await using var server = await StandIn.StartAsync();
        var alice = await server.LoginAsync("alice", events: true);
        var bob = await server.LoginAsync("bob", events: true);
        Assert.Equal("Connected", alice.ConnectionState);
        Assert.Equal("Connected", bob.ConnectionState);
        var hub = (Hub)server.App.Services.GetService(typeof(Hub));
        // The hub counts one live event connection for the second user until that session logs
        // off.
        Assert.Equal(1, hub.Connected("bob"));

        var seen = new ConcurrentQueue<(ChangedMode mode, string name)>();
        bob.ProjectListUpdated += (mode, items) => seen.Enqueue((mode, items.Single().Name));

        var s = new SampleProject(alice, "Shared line");
        s.Project.Access = Shared.ReadOnly;
        Assert.True(await alice.UpdateAsync(s.Project));
        await StandIn.Eventually(() => seen.Count == 1);
        Assert.Equal((ChangedMode.Created, "Shared line"), seen.Last());
        Assert.Equal("Shared line", bob.ProjectList.Single().Name);
        // The other session's summary counts the read-only project as shared by someone else.
        Assert.Equal(1, bob.ProjectSummary.SharedByOthers);

        var info = alice.ProjectList.Single();
        info.Name = "Renamed line";
        Assert.NotNull(await alice.UpdateProjectsAsync(new[] { info }));
        await StandIn.Eventually(() => seen.Count == 2);
        Assert.Equal((ChangedMode.Updated, "Renamed line"), seen.Last());
        Assert.Equal("Renamed line", bob.ProjectList.Single().Name);

        // no longer shared: bob is told, and the project leaves his list
        s.Project.Access = Shared.Denied;
        Assert.True(await alice.UpdateAsync(s.Project));
        await StandIn.Eventually(() => seen.Count == 3);
        Assert.Empty(bob.ProjectList);
        // Sharing read-only again is the fourth change and puts the project back in the other
        // session's list.
        s.Project.Access = Shared.ReadOnly;
        Assert.True(await alice.UpdateAsync(s.Project));
        await StandIn.Eventually(() => seen.Count == 4 && bob.ProjectList.Length == 1);

        Assert.True(await alice.DeleteAsync(alice.ProjectList.Single()));
        await StandIn.Eventually(() => seen.Count == 5);
        Assert.Equal(ChangedMode.Deleted, seen.Last().mode);
        Assert.Empty(bob.ProjectList);

        // a project that is not shared is not sent to others
        await alice.UpdateAsync(new SampleProject(alice, "Private").Project);
        // A fixed delay gives an unwanted event time to arrive; the count must stay at five.
        await Task.Delay(300);
        Assert.Equal(5, seen.Count);

        bob.Logoff();
        await StandIn.Eventually(() => bob.ConnectionState == "Disconnected" && hub.Connected("bob") == 0);
    }
}
