/*
 * Units in which an action's Worktime value is expressed.
 */
using System;

namespace PlugInAgentLibrary.Action
{
    public enum UnitOfWorktime
    {
        PcPerSec,
        Sec,
    }
}
