/*
 * Tests the in-memory project model built by SampleProject. The collections refuse duplicates and
 * references to objects outside the project. Removals and Clear calls cascade into the activities,
 * schedules and parts that refer to what was removed. A project must also survive JSON round
 * trips, cloning, change tracking by hash and JSON patch documents. No test server is started
 * here; SampleProject.Offline supplies the service used for loading.
 */
using System.Text;
using TaldaZa.Models;
using Xunit;

namespace TaldaZa.Tests;

public class ProjectDocumentTests
{
    [Fact]
    public void RulesRefuseDuplicatesAndCheckReferences()
    {
        var s = new SampleProject();
        // A second product named Widget is refused, and the list keeps its one entry.
        Assert.Throws<ArgumentException>(() => s.Project.Masters.Products.Add(new Product("Widget")));
        Assert.Single(s.Project.Masters.Products);
        Assert.Throws<ArgumentException>(() => s.Project.ProductionProcesses.Add(new ProductionProcess("Assembly")));
        Assert.Throws<ArgumentException>(() => s.Project.Layouts.Add(new Layout("Floor")));
        // Each station may have only one status entry in the rendering condition.
        Assert.Throws<ArgumentException>(() => s.Project.RenderingCondition.StationStatus.Add(new StationStatus(s.S1)));

        // an activity must refer to a process and a station that are in the project
        var loose = new Process("Loose");
        // A Process never added to a production process is not in the project, so an activity for
        // it is refused and the existing activity stays the only one.
        Assert.Throws<ArgumentException>(() => s.Project.StationActivities.Add(new StationActivity(loose, s.S1)));
        Assert.Single(s.Project.StationActivities);

        // a product outside Masters.Products is refused
        var stranger = new Product("Stranger");
        // Goal checks its product at construction, so a product not in Masters.Products throws
        // there.
        Assert.Throws<ArgumentException>(() => new Goal(stranger));
        Assert.Throws<ArgumentException>(() => s.Cut.Add(stranger));
        // Connect on a process with no parent throws a plain Exception; Assert.Throws checks the
        // exact type, so it is not an ArgumentException.
        Assert.Throws<Exception>(() => new Process("Free").Connect(s.Weld));
    }

    [Fact]
    public void ProductionPerProductAndConnections()
    {
        var s = new SampleProject();
        // In the sample, Cut feeds Weld, so Weld is final, and only a final process accepts a
        // final production count.
        Assert.True(s.Weld.IsFinal);
        Assert.False(s.Cut.IsFinal);
        Assert.Equal(1, s.Weld.GetFinalProduction());
        Assert.True(s.Weld.SetFinalProduction(3));
        Assert.Equal(3, s.Weld.GetFinalProduction());
        Assert.False(s.Cut.SetFinalProduction(3));

        // Add creates a per-product variant of Cut that keeps Cut's connection to Weld; adding the
        // same product again throws.
        var forWidget = s.Cut.Add(s.Widget);
        Assert.Same(forWidget, s.Cut.Get(s.Widget));
        Assert.Equal(s.Weld, forWidget.Outputs.Single().Destination);
        Assert.Throws<ArgumentException>(() => s.Cut.Add(s.Widget));

        var gadget = new Product("Gadget");
        // Adding a product to a production process also registers it in Masters.Products.
        s.Assembly.Products.Add(gadget);
        Assert.Contains(gadget, s.Project.Masters.Products);
        // Change moves the variant to another product, and Get then finds it under the new
        // product.
        forWidget.Change(gadget);
        Assert.Same(forWidget, s.Cut.Get(gadget));

        // Disconnect reports whether a connection was there, so a second call returns false.
        Assert.True(s.Cut.Disconnect(s.Weld));
        Assert.False(s.Cut.Disconnect(s.Weld));
        Assert.True(s.Cut.Remove(gadget));
        Assert.Null(s.Cut.Get(gadget));

        // each base process has its own variants: another's use of a product does not count
        var weldGadget = s.Weld.Add(gadget);
        var cutWidget = s.Cut.Add(s.Widget);
        Assert.Throws<ArgumentException>(() => s.Cut.Remove(gadget));
        cutWidget.Change(gadget);
        Assert.Same(cutWidget, s.Cut.Get(gadget));
        // Changing a second Cut variant to gadget throws because Cut already has one for it, while
        // Weld's own gadget variant is left untouched.
        Assert.Throws<ArgumentException>(() => s.Cut.Add(s.Widget).Change(gadget));
        Assert.Same(weldGadget, s.Weld.Get(gadget));
    }

    [Fact]
    public void RemovalsCascade()
    {
        var s = new SampleProject();
        // Removing S2 drops the transport activity that points at it; the station activity on S1
        // stays.
        s.Floor.Stations.Remove(s.S2);
        Assert.Empty(s.Project.TransportActivities);
        Assert.Single(s.Project.StationActivities);

        // Removing a member takes it out of the activity's assignments, but removing a tooling
        // keeps the tooling activity and only clears its Tooling.
        s.Project.Assets.Members.Remove(s.Alice);
        Assert.Empty(s.Project.StationActivities.Single().Assignments);

        s.Project.Assets.Toolings.Remove(s.Jig);
        Assert.Null(s.Project.StationActivities.Single().ToolingActivities.Single().Tooling);

        // Removing the product cascades furthest: its activities, its entry in the production
        // process, the schedule's goals and orders, and its part in PartsList all go.
        s.Project.Masters.Products.Remove(s.Widget);
        Assert.Empty(s.Project.StationActivities);
        Assert.Empty(s.Assembly.Products);
        var schedule = s.Project.RenderingCondition.ProductionSchedules.Single();
        Assert.Empty(schedule.Goals);
        Assert.Empty(schedule.Orders);
        Assert.DoesNotContain(s.Project.PartsList, p => p.Name == "Widget");

        // a production process that is in no project yet
        var loose = new ProductionProcess("Loose");
        var step = new Process("Step");
        loose.Processes.Add(step);
        Assert.True(loose.Processes.Remove(step));
        Assert.Null(step.Parent);
        loose.Processes.Add(step);
        loose.Processes.Clear(); // threw before: no project to take activities from
    }

    [Fact]
    public void ClearingCascadesLikeRemoving()
    {
        var s = new SampleProject();
        // Bolt is used twice, as a Cut input and as a Weld input, so removing one InOut must not
        // drop it from PartsList while the other still holds it.
        Part bolt = new("B1", "Bolt"), nut = new("N1", "Nut"), scrap = new("S1", "Scrap");
        var input = new InOut();
        s.Cut.Inputs.Add(input);
        input.Materials.Add(new Material(bolt));
        input.Materials.Add(new Material(nut));
        var output = new InOut();
        s.Weld.Outputs.Add(output);
        output.Materials.Add(new Material(scrap));
        var rest = new InOut();
        s.Weld.Inputs.Add(rest);
        rest.Materials.Add(new Material(bolt));

        // clearing one side of a process leaves the other side's parts alone
        s.Weld.Inputs.Clear();
        Assert.Null(rest.Parent);
        Assert.Same(s.Weld, output.Parent);
        Assert.Contains(scrap, s.Project.PartsList);
        // bolt.Parents lists the InOuts that still use it; after Weld's inputs are cleared, only
        // Cut's input remains.
        Assert.Equal(new[] { input }, bolt.Parents);

        s.Cut.Inputs.Clear();
        Assert.Null(input.Parent);
        // With Cut's input cleared too, bolt and nut have no users left and leave PartsList.
        Assert.DoesNotContain(bolt, s.Project.PartsList);
        Assert.DoesNotContain(nut, s.Project.PartsList);

        var again = new InOut();
        s.Cut.Inputs.Add(again);
        again.Materials.Add(new Material(bolt));
        again.Materials.Add(new Material(nut));
        // Clearing all processes detaches them and removes every part with an Id, along with all
        // station and transport activities.
        s.Assembly.Processes.Clear();
        Assert.Null(s.Cut.Parent);
        Assert.Null(s.Weld.Parent);
        Assert.DoesNotContain(s.Project.PartsList, p => p.Id != null);
        Assert.Empty(s.Project.StationActivities);
        Assert.Empty(s.Project.TransportActivities);

        s = new SampleProject();
        // Clearing stations cascades as removing each would: the activities and station statuses
        // that refer to them go.
        s.Floor.Stations.Clear();
        Assert.Null(s.S1.Parent);
        Assert.Null(s.S2.Parent);
        Assert.Empty(s.Project.StationActivities);
        Assert.Empty(s.Project.TransportActivities);
        Assert.Empty(s.Project.RenderingCondition.StationStatus);
        // A layout in no project still supports Remove, which clears the station's Parent.
        var floor = new Layout("Loose");
        var station = new Station("Loose");
        floor.Stations.Add(station);
        Assert.True(floor.Stations.Remove(station));
        Assert.Null(station.Parent);

        s = new SampleProject();
        var variant = s.Cut.Add(s.Widget);
        // Clearing Masters.Products also removes the Widget variant from the process list and the
        // activities; the product can then be added again through the production process, which
        // puts it back into Masters.
        s.Project.Masters.Products.Clear();
        Assert.DoesNotContain(variant, s.Assembly.Processes);
        Assert.Empty(s.Project.StationActivities);
        Assert.Throws<ArgumentException>(() => new Goal(s.Widget));
        s.Assembly.Products.Add(s.Widget);
        Assert.Same(s.Widget, s.Project.Masters.Products.Single());
    }

    [Fact]
    public void JsonRoundTripRebuildsReferences()
    {
        var svc = SampleProject.Offline();
        var s = new SampleProject(svc);
        var view = new AssetView("Welding") { Asset = s.Weld };
        s.Project.AssetViews.Add(view);
        // The JSON stores references such as process, station, tooling and group by key or
        // position, and loading must turn each back into the very object in the loaded project,
        // which the Assert.Same checks below confirm.
        var json = s.Project.SerializeToJson();

        var loaded = svc.LoadProject(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        Assert.NotNull(loaded);
        Assert.Equal("Line", loaded.Name);
        var cut = loaded.ProductionProcesses.Single().Processes[0];
        var weld = loaded.ProductionProcesses.Single().Processes[1];
        Assert.Equal(weld, cut.Outputs.Single().Destination);
        Assert.True(weld.IsFinal);

        var activity = loaded.StationActivities.Single();
        Assert.Same(cut, activity.Process);
        Assert.Same(loaded.Layouts[0].Stations[0], activity.Station);
        Assert.Same(loaded.Masters.Products[0], activity.Product);
        Assert.Same(loaded.Assets.Members[0], activity.Assignments.Single());
        Assert.Same(loaded.Assets.Toolings[0], activity.ToolingActivities.Single().Tooling);
        Assert.Equal(2, activity.ToolingActivities.Single().Quantity);

        var transport = loaded.TransportActivities.Single();
        Assert.Same(weld, transport.NextProcess);
        Assert.Same(loaded.Layouts[0].Stations[1], transport.NextStation);
        Assert.Same(loaded.Masters.WorkingHourGroups[0], transport.Assignments.Single());

        var schedule = loaded.RenderingCondition.ProductionSchedules.Single();
        Assert.Same(loaded.Masters.Products[0], schedule.Goals.Single().Product);
        Assert.Same(weld, schedule.Orders.Single().Process);
        Assert.Same(loaded.Layouts[0].Stations[1], schedule.Orders.Single().Station);
        var status = loaded.RenderingCondition.StationStatus.Single();
        Assert.Same(loaded.Layouts[0].Stations[0], status.Station);
        Assert.Same(loaded.Assets.Toolings[0], status.Toolings.Single());
        Assert.Same(loaded.Layouts[0].Stations[0].Ports[0], loaded.Layouts[0].Nodes[0].Arcs[0].Destination);
        Assert.Same(weld, loaded.AssetViews.Single().Asset);
        Assert.Same(loaded.Masters.WorkingHourGroups[0], loaded.Assets.Members[0].WorkingHourGroup);
        Assert.Same(loaded.Assets.Agents[0], loaded.Assets.Members[0].Agent);
        // A freshly loaded project counts as unchanged, and serializing it again gives the same
        // JSON text.
        Assert.False(loaded.IsChanged());
        Assert.Equal(json, loaded.SerializeToJson());

        // Clone rebuilds references inside the copy, so the clone's activity points at the clone's
        // own process.
        var clone = loaded.Clone();
        Assert.NotSame(loaded, clone);
        Assert.Equal(json, clone.SerializeToJson());
        Assert.Same(clone.ProductionProcesses[0].Processes[0], clone.StationActivities[0].Process);

        // Invalid JSON makes LoadProject return null and record the error in LastError instead of
        // throwing.
        Assert.Null(svc.LoadProject(new MemoryStream(Encoding.UTF8.GetBytes("{ not json"))));
        Assert.NotNull(svc.LastError);
    }

    [Fact]
    public void ModuleMappingsFollowTheirProject()
    {
        var parent = new SampleProject(name: "Parent");
        var child = new SampleProject(name: "Child");
        child.Project.Id = 42;
        var view = new AssetView("Cut view") { Asset = parent.Cut };
        parent.Project.AssetViews.Add(view);
        var module = new Module("Sub") { Project = child.Project, Layout = parent.Floor };
        parent.Project.Modules.Add(module);
        var mapping = new Mapping { Asset = child.Weld, View = view };
        module.Mappings.Add(mapping);

        // The module is saved as references, not nested objects: the project as its Id 42, the
        // layout as its index 0 in the parent, the mapping asset as production process name and
        // process index (Weld is index 1 in Assembly), and the view as its name.
        var json = Newtonsoft.Json.Linq.JObject.Parse(parent.Project.SerializeToJson());
        var saved = json["modules"][0];
        Assert.Equal(42, (int)saved["project"]);
        Assert.Equal(0, (int)saved["layout"]);
        Assert.Equal("Assembly:1", (string)saved["mappings"][0]["asset"]);
        Assert.Equal("Cut view", (string)saved["mappings"][0]["view"]);
        // Adding the module to Modules sets its Parent to the parent project.
        Assert.Same(parent.Project, module.Parent);
    }

    [Fact]
    public void ChangesAreTracked()
    {
        var svc = SampleProject.Offline();
        var s = new SampleProject(svc);
        // A new project has no stored hash, so it counts as changed until InitHash records its
        // current state.
        Assert.True(s.Project.IsChanged());
        s.Project.InitHash();
        Assert.False(s.Project.IsChanged());
        s.Weld.Worktime = 45;
        Assert.True(s.Project.IsChanged());
        // Tracking compares hashes, not an edit log: setting Worktime back to 60 makes the project
        // unchanged again.
        s.Weld.Worktime = 60;
        Assert.False(s.Project.IsChanged());
    }

    [Fact]
    public void PatchDocumentsApply()
    {
        var svc = SampleProject.Offline();
        var s = new SampleProject(svc);
        s.Project.InitHash();
        var before = s.Project.Clone();
        s.Weld.Worktime = 90;
        s.Floor.Stations.Add(new Station("S3"));

        // the changes since InitHash, applied to the project as it was
        var doc = s.Project.CreatePatchDoc();
        // The patch holds no move or copy operations, the JSON Patch operations that carry a from
        // member.
        Assert.DoesNotContain("\"from\"", doc);
        var patched = before.Patch(doc);
        // Both sides are serialized with the same arguments so that the whole projects compare as
        // text.
        Assert.Equal(s.Project.SerializeToJson(true, true), patched.SerializeToJson(true, true));
        Assert.Equal(90, patched.ProductionProcesses[0].Processes[1].Worktime);
        Assert.Equal(3, patched.Layouts[0].Stations.Count);
        // By default Patch takes the patched state as the new baseline; passing false keeps the
        // old hash, so the result counts as changed.
        Assert.False(patched.IsChanged());
        var kept = before.Patch(doc, false);
        Assert.True(kept.IsChanged());

        // a document made against another project turns this one into it
        var back = s.Project.CreatePatchDoc(before);
        Assert.Equal(before.SerializeToJson(true, true), s.Project.Patch(back).SerializeToJson(true, true));
        // A project compared with itself gives null rather than an empty document.
        Assert.Null(patched.CreatePatchDoc(patched));

        // A null document is refused with a plain Exception, and a path to a member that does not
        // exist throws as well.
        var e = Assert.Throws<Exception>(() => s.Project.Patch(null));
        Assert.Equal("Invalid PatchDocument specified.", e.Message);
        Assert.ThrowsAny<Exception>(() => s.Project.Patch("[{\"op\":\"replace\",\"path\":\"/noSuchMember/x\",\"value\":1}]"));
    }
}
