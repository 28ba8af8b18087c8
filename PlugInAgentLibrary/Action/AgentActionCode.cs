/*
 * Lists the kinds of action an agent can perform.
 */
using System;

namespace PlugInAgentLibrary.Action
{
    public enum AgentActionCode
    {
        Load,
        Unload,
        StationWork,
        AgentWork,
        Rotate,
        Move
    }
}
