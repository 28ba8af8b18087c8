// Stand-in for the reactor engine TaldaZa.Reactor.GDRService, which is not to be had here.
// It is not a simulator: it computes a plain production curve from the project so that
// GDFService.ExecRenderingAsync runs end to end (progress, cancel, cache, patch, logs).
// Each production process yields its first piece after its lead time (the sum of its
// processes' Worktime + Setup), then one piece per cycle (its largest Worktime), up to the
// goal of the active production schedule for its products, where there is one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TaldaZa.Models;
using TaldaZa.Models.Rendering;

namespace TaldaZa.Reactor
{
    public sealed class GDRService
    {
        internal const int DefaultPeriod = 3600;
        internal const int DefaultStep = 60;

        public event EventHandler<double> MessageReceived;

        Project last;

        public double Execute(Project project, CancellationToken token, ref RenderingResult result)
        {
            project = project ?? last ?? throw new ArgumentNullException(nameof(project));
            last = project;

            var parameters = project.RenderingCondition.RenderingParameters;
            double period = parameters?.Period ?? DefaultPeriod;
            double step = parameters?.Sampling ?? parameters?.DataInterval ?? DefaultStep;
            if (step <= 0) step = DefaultStep;

            var conditions = project.RenderingCondition;
            var schedule = conditions.ProductionSchedules.ElementAtOrDefault(conditions.ProductionScheduleIndex);

            var lines = new List<(double lead, double cycle, int? goal, double work)>();
            foreach (var pp in project.ProductionProcesses)
            {
                var processes = pp.Processes.Where(x => x.Product == null).ToList();
                if (processes.Count == 0) continue;
                var goals = schedule?.Goals.Where(x => x.Product != null && pp.Products.Contains(x.Product)).ToList();
                lines.Add((processes.Sum(x => x.Worktime + x.Setup),
                           processes.Max(x => x.Worktime),
                           goals?.Count > 0 ? goals.Sum(x => x.Production) : (int?)null,
                           processes.Sum(x => x.Worktime)));
            }

            int Finished((double lead, double cycle, int? goal, double work) line, double t)
            {
                if (t < line.lead) return 0;
                var count = line.cycle > 0 ? 1 + (int)Math.Floor((t - line.lead) / line.cycle) : 1;
                return line.goal.HasValue ? Math.Min(count, line.goal.Value) : count;
            }

            var logs = new List<StatusLog>();
            result.StatusLogs[project.Name] = logs;
            result.Summary.Times.Clear();

            var time = 0.0;
            while (time < period)
            {
                if (token.IsCancellationRequested)
                {
                    result.RunningStatus = RunningStatus.Canceled;
                    return time;
                }
                time = Math.Min(time + step, period);
                logs.Add(new StatusLog(time) { Production = lines.Sum(x => Finished(x, time)) });
                result.Summary.Times.Add(time);
                MessageReceived?.Invoke(this, time);
            }

            result.BaseResult = new BaseResult
            {
                Production = lines.Sum(x => Finished(x, period)),
                Period = period,
                Worktime = lines.Sum(x => Finished(x, period) * x.work)
            };
            result.RunningStatus = RunningStatus.Completed;
            return period;
        }
    }
}
