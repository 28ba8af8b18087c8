// The SDK's start: sign in, build a small project in code, save it, list the projects,
// load it back, render it locally, write the rendering log, log off.
// dotnet run --project example -- <server address> <user> <password>
using TaldaZa;
using TaldaZa.Models;
using TaldaZa.Models.Rendering;

// Exactly three positional arguments are needed, and a usage error exits with 2 so callers can
// tell it from a failed step, which exits with 1.
if (args.Length < 3)
{
    Console.WriteLine("usage: dotnet run --project example -- <server address> <user> <password>");
    return 2;
}

var svc = new GDFService(args[0]);
try
{
    // Any exception from the service's start-up is caught here and ends the run before login is
    // tried.
    await svc.Initialization;
}
catch (Exception e)
{
    Console.WriteLine($"Cannot start a session with {args[0]}: {e.Message}");
    return 1;
}
if (!await svc.LoginAsync(args[1], args[2]))
    return Fail("Login");

var project = new Project("Example line");
svc.SetIconList(project);
var widget = new Product("Widget");
project.Masters.Products.Add(widget);
var assembly = new ProductionProcess("Assembly");
project.ProductionProcesses.Add(assembly);
assembly.Products.Add(widget);
var cut = new Process("Cut") { Worktime = 30 };
var weld = new Process("Weld") { Worktime = 60, Setup = 10 };
assembly.Processes.Add(cut);
assembly.Processes.Add(weld);
// The cut process is connected to weld, and weld is marked as the final step of the assembly.
cut.Connect(weld);
weld.IsFinal = true;
var layout = new Layout("Floor");
project.Layouts.Add(layout);
var welder = new Station("Welder");
layout.Stations.Add(welder);
// The activity ties the weld process to the welder station for the widget product.
project.StationActivities.Add(new StationActivity(weld, welder, widget));
var schedule = new ProductionSchedule();
schedule.Goals.Add(new Goal(widget) { Production = 10 });
project.RenderingCondition.ProductionSchedules.Add(schedule);
project.RenderingCondition.RenderingParameters = new RenderingParameters { Period = 900, Sampling = 60 };

if (!await svc.UpdateAsync(project))
    return Fail("Save");
Console.WriteLine($"Saved project {project.Id}, version {project.Version}");

if (!await svc.RefreshProjectListAsync())
    return Fail("List");
foreach (var info in svc.ProjectList)
    Console.WriteLine($"  {info.Id,4}  {info.Name}  ({info.Owner}, {info.Updated:u})");

// Reading Id.Value relies on the successful save having filled in the nullable Id.
var loaded = await svc.GetProjectAsync(project.Id.Value);
if (loaded == null)
    return Fail("Load");

// The handler is attached before rendering starts, so every status message is printed as it
// arrives.
var result = new RenderingResult(ExecMode.Rendering);
result.MessageReceived += (s, e) => Console.WriteLine($"  {e.RunningStatus} {e.Time} s");
await svc.ExecRenderingAsync(result, loaded);
// Any status other than Completed counts as a failure.
if (result.RunningStatus != RunningStatus.Completed)
    return Fail("Rendering");
Console.WriteLine($"Production {result.BaseResult.Production} in {result.BaseResult.Period} s, worktime {result.BaseResult.Worktime} s");

// The using block closes the file even when Fail returns early.
using (var file = File.Create("rendering-log.json"))
{
    if (!await svc.WriteRenderingLogAsync(file, result, LogMode.StatusLogs))
        return Fail("Writing the log");
}
Console.WriteLine("Rendering log written to rendering-log.json");

// This line is reached only when every earlier step succeeded.
svc.Logoff();
return 0;

int Fail(string what)
{
    // If LastError is null, the message part prints as empty.
    Console.WriteLine($"{what} failed: {svc.LastError?.LastMessage}");
    return 1;
}
