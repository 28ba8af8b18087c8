/*
 * Enums for rendering runs: the execution mode, a run's status from waiting to completed, error or
 * canceled, and the log kinds.
 */
namespace TaldaZa.Models.Rendering
{
    public enum ExecMode
    {
        Minimum,
        Rendering
    }

    public enum RunningStatus
    {
        Waiting,
        Rendering,
        Completed,
        Error,
        Canceled
    }

    public enum LogMode
    {
        Result,
        PartLogs,
        StatusLogs,
        FlowLogs,
        LeadTimes
    }
}
