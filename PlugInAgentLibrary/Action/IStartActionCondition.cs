/*
 * Contract for a condition that gates an action's start, checked and updated against simulation
 * time.
 */
using System;

namespace PlugInAgentLibrary.Action
{
    public interface IStartActionCondition
    {
        bool HasInventoryCondition { get; }

        IStartActionCondition Clone(ILxnModel model);
        bool IsSatisfyCondition(double sim_time);

        double GetNextStartTime();

        void UpdateCondition(double sim_time);
    }
}
