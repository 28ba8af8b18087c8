/*
 * Runs the rendering engine offline on the sample project. It checks results, progress messages,
 * log output, queuing behind another rendering, canceling and the engine cache. Progress arrives
 * through the result's MessageReceived event. The tests use that event both to record what is
 * reported and to act during a run, either starting a second rendering or canceling.
 */
using Newtonsoft.Json.Linq;
using TaldaZa.Models;
using TaldaZa.Models.Rendering;
using Xunit;

namespace TaldaZa.Tests;

public class RenderingTests
{
    [Fact]
    public async Task RendersWithProgressAndWritesLogs()
    {
        var svc = SampleProject.Offline();
        var s = new SampleProject(svc);
        var result = new RenderingResult(ExecMode.Rendering);
        var seen = new List<(RunningStatus, double)>();
        result.MessageReceived += (o, e) => seen.Add((e.RunningStatus, e.Time));
        s.Project.RenderingCondition.RenderingParameters.Seed = 7;

        await svc.ExecRenderingAsync(result, s.Project);

        Assert.Equal(RunningStatus.Completed, result.RunningStatus);
        Assert.Equal(7, result.Seed);
        // lead time 30 + 60 + 10 = 100 s, one piece every 60 s, goal 5
        Assert.Equal(5, result.BaseResult.Production);
        // Period 600 with sampling 60 gives ten samples from 60 to 600 s. The first piece ends at
        // 100 s and later ones at 160, 220, 280 and 340 s. So the counts run 0, 1, 2, 3, 4 and
        // then stay at the goal of 5 from the 360 s sample on.
        Assert.Equal(600, result.BaseResult.Period);
        // The asserted worktime is 5 pieces times the 30 plus 60 s process times, 450 s. The 10 s
        // Weld setup is not part of it.
        Assert.Equal(5 * 90, result.BaseResult.Worktime);
        var logs = result.StatusLogs["Line"];
        Assert.Equal(10, logs.Count);
        Assert.Equal(new int?[] { 0, 1, 2, 3, 4, 5, 5, 5, 5, 5 }, logs.Select(x => x.Production));
        Assert.Equal(Enumerable.Range(1, 10).Select(x => x * 60.0), result.Summary.Times);
        // Progress starts as Rendering at 0 s, passes 300 s, and ends as Completed at the 600 s
        // period.
        Assert.Equal((RunningStatus.Rendering, 0.0), seen.First());
        Assert.Contains((RunningStatus.Rendering, 300.0), seen);
        Assert.Equal((RunningStatus.Completed, 600.0), seen.Last());

        var whole = JObject.Parse(result.ToJson());
        Assert.Equal(5, (int)whole["baseResult"]["production"]);
        var stream = new MemoryStream();
        Assert.True(await svc.WriteRenderingLogAsync(stream, result, LogMode.StatusLogs));
        var statusLogs = JObject.Parse(System.Text.Encoding.UTF8.GetString(stream.ToArray()));
        // The status-log stream keys lines by a camel-cased name. Index 2 is the 180 s sample,
        // with two pieces.
        Assert.Equal(2, (int)statusLogs["line"][2]["production"]);
        stream = new MemoryStream();
        Assert.True(await svc.WriteRenderingLogAsync(stream, result, LogMode.Result));
        Assert.Equal(result.ToJson(), System.Text.Encoding.UTF8.GetString(stream.ToArray()));

        // A null stream makes the write return false and set LastError, while a null result makes
        // ExecRenderingAsync throw.
        Assert.False(await svc.WriteRenderingLogAsync(null, result, LogMode.PartLogs));
        Assert.NotNull(svc.LastError);
        await Assert.ThrowsAsync<Exception>(() => svc.ExecRenderingAsync(null, s.Project));
    }

    [Fact]
    public async Task ParallelRenderingsWaitTheirTurn()
    {
        var svc = SampleProject.Offline();
        var s = new SampleProject(svc);
        var first = new RenderingResult();
        var second = new RenderingResult();
        var waiting = new TaskCompletionSource();
        second.MessageReceived += (o, e) => { if (e.RunningStatus == RunningStatus.Waiting) waiting.TrySetResult(); };
        Task secondRun = null;
        // On the first progress message, this handler starts the second run and blocks until that
        // run reports Waiting. So the second run must queue while the first is still running. The
        // null check keeps later messages from starting it again.
        first.MessageReceived += (o, e) =>
        {
            if (secondRun != null) return;
            secondRun = svc.ExecRenderingAsync(second, s.Project);
            // The timeout keeps a second run that never waits from hanging the test; the
            // IsCompleted assertion then fails instead.
            waiting.Task.Wait(TimeSpan.FromSeconds(10));
        };

        await svc.ExecRenderingAsync(first, s.Project);
        await secondRun;
        Assert.True(waiting.Task.IsCompleted);
        Assert.Equal(RunningStatus.Completed, first.RunningStatus);
        Assert.Equal(RunningStatus.Completed, second.RunningStatus);
    }

    [Fact]
    public async Task CancelStopsTheRendering()
    {
        var svc = SampleProject.Offline();
        var s = new SampleProject(svc);
        var result = new RenderingResult();
        // Canceling once a message reaches 120 s leaves only the 60 and 120 s samples, and a
        // canceled run has no BaseResult.
        result.MessageReceived += (o, e) => { if (e.Time >= 120) result.Cancel(); };

        await svc.ExecRenderingAsync(result, s.Project);

        Assert.Equal(RunningStatus.Canceled, result.RunningStatus);
        Assert.Null(result.BaseResult);
        Assert.Equal(2, result.StatusLogs["Line"].Count);

        var again = new RenderingResult();
        again.Cancel();
        await svc.ExecRenderingAsync(again, s.Project);
        Assert.Equal(RunningStatus.Canceled, again.RunningStatus);
    }

    [Fact]
    public async Task CachedInstanceAndPatchedRun()
    {
        var svc = SampleProject.Offline();
        // Clearing first makes the first run below start a new engine rather than reuse one cached
        // by another test.
        svc.ClearCache();
        var s = new SampleProject(svc);
        s.Project.Id = 9001;
        s.Project.InitHash();
        var first = new RenderingResult();
        await svc.ExecRenderingAsync(first, s.Project);
        Assert.Equal(5, first.BaseResult.Production);

        // unchanged: the cached engine renders the project it rendered last
        var second = new RenderingResult();
        await svc.ExecRenderingAsync(second, s.Project);
        Assert.Equal(RunningStatus.Completed, second.RunningStatus);
        Assert.Equal(5, second.BaseResult.Production);

        // a patched run renders the base project with the patch applied
        var changed = s.Project.Clone();
        changed.RenderingCondition.ProductionSchedules[0].Goals[0].Production = 2;
        var patch = s.Project.CreatePatchDoc(changed);
        var third = new RenderingResult();
        // The patch lowers the goal to 2 only for this run; the project object keeps its goal of
        // 5.
        await svc.ExecRenderingAsync(third, s.Project, patch);
        Assert.Equal(2, third.BaseResult.Production);
        Assert.Equal(5, s.Project.RenderingCondition.ProductionSchedules[0].Goals[0].Production);

        var broken = new RenderingResult();
        // Text that is not a patch document ends the run in Error and sets LastError instead of
        // throwing.
        await svc.ExecRenderingAsync(broken, s.Project, "not a patch");
        Assert.Equal(RunningStatus.Error, broken.RunningStatus);
        Assert.NotNull(svc.LastError);

        // after ClearCache a new engine is given the project again
        svc.ClearCache();
        var fresh = new RenderingResult();
        await svc.ExecRenderingAsync(fresh, s.Project);
        Assert.Equal(RunningStatus.Completed, fresh.RunningStatus);
    }
}
