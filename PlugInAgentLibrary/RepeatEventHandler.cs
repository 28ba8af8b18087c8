/*
 * Declares a callback type that receives an ILxnModel and a simulation time.
 */
namespace PlugInAgentLibrary
{
    public delegate void RepeatEventHandler(ILxnModel model, double sim_time);
}
