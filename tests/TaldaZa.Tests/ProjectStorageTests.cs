/*
 * Runs project storage against a fresh test server and a signed-in GDFService session. It covers
 * saving, listing and paging, searching by text and tags, and loading with modules and background
 * images. It also covers version conflicts, renaming, export and import, deletion, sharing between
 * users and PVDO jobs. Failing calls here return false or null and leave a status code and message
 * in LastError, which the tests read after each one. SaveNew builds a sample project, tags it and
 * saves it, and it fails the test with the session's last message if the save is refused.
 */
using System.Text;
using TaldaZa.Models;
using Xunit;

namespace TaldaZa.Tests;

public class ProjectStorageTests
{
    static async Task<Project> SaveNew(GDFService svc, string name, params string[] tags)
    {
        var s = new SampleProject(svc, name);
        foreach (var tag in tags) s.Project.Tags.Add(tag);
        Assert.True(await svc.UpdateAsync(s.Project), svc.LastError?.LastMessage);
        return s.Project;
    }

    [Fact]
    public async Task SaveListSearchAndPage()
    {
        await using var server = await StandIn.StartAsync();
        var svc = await server.LoginAsync("alice");
        var first = await SaveNew(svc, "Press line", "press");
        Assert.NotNull(first.Id);
        Assert.Equal("alice", first.Owner);
        // A first save gives Version "1" and ids to nested objects too, and it leaves the project
        // unchanged.
        Assert.Equal("1", first.Version);
        Assert.NotNull(first.ProductionProcesses[0].Id);
        Assert.False(first.IsChanged());
        await SaveNew(svc, "Paint line", "paint");
        await SaveNew(svc, "Press cell", "press", "cell");

        // the session's own list follows every save
        Assert.Equal(new[] { "Press cell", "Paint line", "Press line" }, svc.ProjectList.Select(x => x.Name));
        Assert.All(svc.ProjectList, x => Assert.True(x.IsOwner));

        // A second session for the same user reads the list and summary from the server; the tags
        // come back sorted and without repeats, though press was given twice.
        var other = await server.LoginAsync("alice");
        Assert.Equal(3, other.ProjectSummary.MyProjects);
        Assert.Equal(new[] { "cell", "paint", "press" }, other.ProjectSummary.Tags);
        Assert.Equal(new[] { "Press cell", "Paint line", "Press line" }, other.ProjectList.Select(x => x.Name));

        // The text query press matches the two Press projects, the tags filter narrows the list to
        // the one tagged cell, and since nothing is shared the shared list is empty.
        Assert.Equal(new[] { "Press cell", "Press line" }, (await svc.GetProjectListAsync("press")).Select(x => x.Name));
        Assert.Equal(new[] { "Press cell" }, (await svc.GetProjectListAsync(tags: new[] { "cell" })).Select(x => x.Name));
        Assert.Empty(await svc.GetProjectListAsync(shared: true));

        // two at a time: the next page starts after the last one fetched
        var paged = new GDFService(server.Address, fetchProjectCount: 2, serverEvnetEnabled: false);
        await paged.Initialization;
        Assert.True(await paged.LoginAsync("alice", "alice-pass"));
        Assert.Equal(new[] { "Press cell", "Paint line" }, paged.ProjectList.Select(x => x.Name));
        // RefreshProjectListAsync(false) appends the next page, which holds the one remaining
        // project, for three in all.
        Assert.True(await paged.RefreshProjectListAsync(false));
        Assert.Equal(new[] { "Press cell", "Paint line", "Press line" }, paged.ProjectList.Select(x => x.Name));
        // once all are loaded, a refresh starts again from the newest page
        Assert.True(await paged.RefreshProjectListAsync());
        Assert.Equal(2, paged.ProjectList.Length);

        // A page size of 0 loads no list at sign-in, but the summary still counts all three.
        var summaryOnly = new GDFService(server.Address, fetchProjectCount: 0, serverEvnetEnabled: false);
        await summaryOnly.Initialization;
        Assert.True(await summaryOnly.LoginAsync("alice", "alice-pass"));
        Assert.Empty(summaryOnly.ProjectList);
        Assert.Equal(3, summaryOnly.ProjectSummary.Total);
    }

    [Fact]
    public async Task GetProjectWithModuleAndBackground()
    {
        await using var server = await StandIn.StartAsync();
        var svc = await server.LoginAsync("alice");
        var child = new SampleProject(svc, "Child");
        var parent = new SampleProject(svc, "Parent");
        var view = new AssetView("Cut view") { Asset = parent.Cut };
        parent.Project.AssetViews.Add(view);
        var module = new Module("Sub") { Project = child.Project, Layout = parent.Floor };
        parent.Project.Modules.Add(module);
        module.Mappings.Add(new Mapping { Asset = child.Weld, View = view });
        // Random bytes from a fixed seed make a 3,100,000-byte image, so the body stays large and
        // the results repeat from run to run.
        var image = new byte[3_100_000];
        new Random(1).NextBytes(image);
        parent.Floor.Background = new ImageInfo { Data = image, Opacity = 0.5 };

        // the module project is saved first; the body is over the gzip threshold
        Assert.True(await svc.UpdateAsync(parent.Project), svc.LastError?.LastMessage);
        // Saving the parent saves the child module project too, so both get ids and the list holds
        // two entries.
        Assert.NotNull(child.Project.Id);
        Assert.Equal(2, svc.ProjectList.Length);

        var loaded = await svc.GetProjectAsync(parent.Project.Id.Value);
        // After a load, projectUri is the server address plus v1/Projects/ and the id.
        Assert.Equal(new Uri(server.Address + "v1/Projects/" + parent.Project.Id), svc.projectUri);
        var loadedModule = loaded.Modules.Single();
        Assert.Equal("Child", loadedModule.Project.Name);
        Assert.Same(loaded.Layouts[0], loadedModule.Layout);
        var mapping = loadedModule.Mappings.Single();
        Assert.Same(loadedModule.Project.ProductionProcesses[0].Processes[1], mapping.Asset);
        Assert.Same(loaded.AssetViews[0], mapping.View);
        // the image comes after the project, and loading it is no change
        await StandIn.Eventually(() => loaded.Layouts[0].Background.Data != null && !loaded.IsChanged());
        Assert.Equal(image, loaded.Layouts[0].Background.Data);

        // An unknown id gives null and a 404 in LastError.
        Assert.Null(await svc.GetProjectAsync(999));
        Assert.Equal(404, svc.LastError.LastCode);
    }

    [Fact]
    public async Task UpdateChangedUnchangedAndAsNew()
    {
        await using var server = await StandIn.StartAsync();
        var svc = await server.LoginAsync("alice");
        var project = await SaveNew(svc, "Line");
        var id = project.Id;

        // A changed save keeps the Id and bumps Version from 1 to 2.
        project.ProductionProcesses[0].Processes[0].Worktime = 42;
        Assert.True(await svc.UpdateAsync(project));
        Assert.Equal(id, project.Id);
        Assert.Equal("2", project.Version);
        Assert.Equal(42, (await svc.GetProjectAsync(id.Value)).ProductionProcesses[0].Processes[0].Worktime);

        // Saving with no change is refused as a warning with code 304, not as an error.
        Assert.False(await svc.UpdateAsync(project));
        Assert.True(svc.LastError.IsWarning);
        Assert.Equal(304, svc.LastError.LastCode);

        // another session makes the same change: the server has it already and answers 304
        var elsewhere = await server.LoginAsync("alice");
        var copy = await elsewhere.GetProjectAsync(id.Value);
        copy.ProductionProcesses[0].Processes[0].Worktime = 43;
        Assert.True(await svc.UpdateAsync(copy) == false && svc.LastError.LastMessage.Contains("invalid icon data"));
        project.ProductionProcesses[0].Processes[0].Worktime = 43;
        Assert.True(await svc.UpdateAsync(project));
        Assert.False(await elsewhere.UpdateAsync(copy));
        Assert.True(elsewhere.LastError.IsWarning);
        Assert.Equal(304, elsewhere.LastError.LastCode);

        // Passing true saves the project as a new one: it gets a new Id, and the list grows to two
        // entries.
        Assert.True(await svc.UpdateAsync(project, true));
        Assert.NotEqual(id, project.Id);
        Assert.Equal(2, svc.ProjectList.Length);
    }

    [Fact]
    public async Task InfosDeleteExportImport()
    {
        await using var server = await StandIn.StartAsync();
        var svc = await server.LoginAsync("alice");
        await SaveNew(svc, "One");
        await SaveNew(svc, "Two");
        var info = svc.ProjectList.First(x => x.Name == "One");
        info.Name = "First";
        info.Tags.Add("renamed");
        // UpdateProjectsAsync sends only the info records, with name and tags, and returns the
        // updated ones; the new tag also reaches the summary.
        var updated = await svc.UpdateProjectsAsync(new[] { info });
        Assert.Equal("First", updated.Single().Name);
        Assert.Equal("First", (await svc.GetProjectAsync(info.Id)).Name);
        Assert.Contains("renamed", svc.ProjectSummary.Tags);
        // Sending the same info again changes nothing, so it gives null with a warning.
        Assert.Null(await svc.UpdateProjectsAsync(new[] { info }));
        Assert.True(svc.LastError.IsWarning);

        // Export and Import copy every listed project as new projects owned by the importer, so
        // the list doubles to four and the contents come across.
        var exported = await svc.Export(svc.ProjectList);
        var imported = await svc.Import(exported);
        Assert.Equal(2, imported.Length);
        Assert.All(imported, x => Assert.True(x.IsOwner));
        Assert.Equal(4, svc.ProjectList.Length);
        var copy = await svc.GetProjectAsync(imported.First(x => x.Name == "First").Id);
        Assert.Equal("Weld", copy.ProductionProcesses[0].Processes[1].Name);

        // A deleted project can't be loaded, deleting it again gives 404, and a stream not made by
        // Export gives 400.
        Assert.True(await svc.DeleteAsync(info));
        Assert.Equal(3, svc.ProjectList.Length);
        Assert.Null(await svc.GetProjectAsync(info.Id));
        Assert.False(await svc.DeleteAsync(info));
        Assert.Equal(404, svc.LastError.LastCode);
        Assert.Null(await svc.Import(new MemoryStream(Encoding.UTF8.GetBytes("not exported"))));
        Assert.Equal(400, svc.LastError.LastCode);
    }

    [Fact]
    public async Task OthersSeeOnlySharedProjects()
    {
        await using var server = await StandIn.StartAsync();
        var alice = await server.LoginAsync("alice");
        var project = await SaveNew(alice, "Shared line");
        var bob = await server.LoginAsync("bob");
        // A project that is not shared is hidden from another user: it is neither listed nor
        // loadable.
        Assert.Empty(bob.ProjectList);
        Assert.Null(await bob.GetProjectAsync(project.Id.Value));

        // ReadOnly sharing makes the project appear in the other user's refreshed list, marked as
        // not owned.
        project.Access = Shared.ReadOnly;
        Assert.True(await alice.UpdateAsync(project));
        Assert.True(await bob.RefreshProjectListAsync());
        var seen = bob.ProjectList.Single();
        Assert.False(seen.IsOwner);

        var copy = await bob.GetProjectAsync(project.Id.Value);
        copy.Access = Shared.ReadWrite;
        // A non-owner can't change Access, and the message names the project; with ReadOnly, other
        // changes and deletion are refused with 403.
        Assert.False(await bob.UpdateAsync(copy));
        Assert.Equal("Shared line: Only the project owner can change the Access property.", bob.LastError.LastMessage);
        copy.Access = Shared.ReadOnly;
        copy.Desc = "bob was here";
        Assert.False(await bob.UpdateAsync(copy));
        Assert.Equal(403, bob.LastError.LastCode);
        Assert.False(await bob.DeleteAsync(seen));
        Assert.Equal(403, bob.LastError.LastCode);

        // ReadWrite lets the other user save changes, which the owner then loads.
        project.Access = Shared.ReadWrite;
        Assert.True(await alice.UpdateAsync(project));
        copy = await bob.GetProjectAsync(project.Id.Value);
        copy.Desc = "bob was here";
        Assert.True(await bob.UpdateAsync(copy), bob.LastError?.LastMessage);
        Assert.Equal("bob was here", (await alice.GetProjectAsync(project.Id.Value)).Desc);
    }

    [Fact]
    public async Task PvdoJobs()
    {
        await using var server = await StandIn.StartAsync();
        var svc = await server.LoginAsync("alice");
        var unsaved = new SampleProject(svc).Project;
        // A project without an Id can't be run, so ExecAsync gives null with a message.
        Assert.Null(await svc.PVDO.ExecAsync(unsaved, new { steps = 3 }));
        Assert.Equal("This project has not saved", svc.LastError.LastMessage);

        var project = await SaveNew(svc, "Line");
        // ExecAsync returns the job id; results and cancel return JSON text with the job state,
        // and results also carry the data sent; an unknown job id gives 404.
        var id = (int)await svc.PVDO.ExecAsync(project, new { steps = 3 });
        var results = Newtonsoft.Json.Linq.JObject.Parse((string)await svc.PVDO.GetResultsAsync(id));
        Assert.Equal("Queued", (string)results["state"]);
        Assert.Equal(3, (int)results["data"]["steps"]);
        var canceled = Newtonsoft.Json.Linq.JObject.Parse((string)await svc.PVDO.CancelAsync(id));
        Assert.Equal("Canceled", (string)canceled["state"]);
        Assert.Null(await svc.PVDO.GetResultsAsync(id + 1));
        Assert.Equal(404, svc.LastError.LastCode);
    }
}
