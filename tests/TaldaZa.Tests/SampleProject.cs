/*
 * Builds one small project with a product, a two-process production line, a two-station layout, a
 * member, a tooling, activities, a production schedule and rendering parameters. The rendering,
 * reactor and event tests all use it. Each part stays reachable through the public fields, so
 * tests can change or clone the project and check the rendered numbers against these settings.
 */
using TaldaZa.Models;

namespace TaldaZa.Tests;

// A small project built in code the way a caller builds one.
sealed class SampleProject
{
    public Project Project;
    public Product Widget;
    public ProductionProcess Assembly;
    public Process Cut, Weld;
    public Layout Floor;
    public Station S1, S2;
    public Member Alice;
    public Tooling Jig;
    public WorkingHourGroup Day;

    // A session for the jobs that need no server: nothing listens on this port.
    public static GDFService Offline() => new GDFService("http://127.0.0.1:9", serverEvnetEnabled: false);

    /// <summary>
    /// The session is optional; without one no icon list is set on the project. The default name is
    /// the key RenderingTests use to read the status logs.
    /// </summary>
    public SampleProject(GDFService svc = null, string name = "Line")
    {
        Project = new Project(name);
        svc?.SetIconList(Project);
        Widget = new Product("Widget");
        Project.Masters.Products.Add(Widget);

        Assembly = new ProductionProcess("Assembly");
        Project.ProductionProcesses.Add(Assembly);
        Assembly.Products.Add(Widget);
        Cut = new Process("Cut") { Worktime = 30 };
        Weld = new Process("Weld") { Worktime = 60, Setup = 10 };
        Assembly.Processes.Add(Cut);
        Assembly.Processes.Add(Weld);
        // Cut feeds Weld, and Weld is marked final, so a widget counts as produced after both
        // processes.
        Cut.Connect(Weld);
        Weld.IsFinal = true;

        Floor = new Layout("Floor");
        Project.Layouts.Add(Floor);
        S1 = new Station("S1");
        S2 = new Station("S2");
        Floor.Stations.Add(S1);
        Floor.Stations.Add(S2);
        var port = new Port("P1");
        S1.Ports.Add(port);
        var node = new Node("N1");
        Floor.Nodes.Add(node);
        node.Arcs.Add(new Arc("A1") { Destination = port });

        Day = new WorkingHourGroup("Day") { Worktime = new Worktime("Shift") };
        Alice = new Member("Alice") { WorkingHourGroup = Day, Agent = new Agent("Operator") };
        Project.Assets.Members.Add(Alice);
        Jig = new Tooling("Jig");
        Project.Assets.Toolings.Add(Jig);

        var activity = new StationActivity(Cut, S1, Widget);
        activity.Assignments.Add(Alice);
        activity.ToolingActivities.Add(new ToolingActivity(Jig, 2));
        Project.StationActivities.Add(activity);
        var transport = new TransportActivity(Cut, S1, Weld, S2, Widget);
        transport.Assignments.Add(Day);
        Project.TransportActivities.Add(transport);

        var schedule = new ProductionSchedule();
        // The goal of 5 widgets, together with the 600 s period and 60 s sampling below, produces
        // the five pieces and ten samples that the rendering tests assert.
        schedule.Goals.Add(new Goal(Widget) { Production = 5 });
        schedule.Orders.Add(new Order(Widget) { Lotsize = 2, Process = Weld, Station = S2 });
        Project.RenderingCondition.ProductionSchedules.Add(schedule);
        var status = new StationStatus(S1);
        Project.RenderingCondition.StationStatus.Add(status);
        status.Toolings.Add(Jig);
        Project.RenderingCondition.RenderingParameters = new RenderingParameters { Period = 600, Sampling = 60 };
    }
}
