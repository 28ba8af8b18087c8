/*
 * Classifies a moment of simulation time within an agent's working schedule.
 */
namespace PlugInAgentLibrary
{
    public enum WorkingTimeCode
    {
        OperationTime = 0,
        OutOfHours = 1,
        RestingTime = 2,
        DayOff = 3,
    }
}
