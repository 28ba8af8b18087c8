/*
 * Contract for a function unit at a work point. It holds the agents currently on it, a list of
 * agent actions and a count of agents allowed to wait. It also holds properties and property
 * tables that are set from converted data and read back by type.
 */
using System;
using System.Collections.Generic;

namespace PlugInAgentLibrary.Property
{
    public interface IPlugInFunctionUnit
    {
        string Name { get; }
        string WorkPoint { get; }
        int EnableWaitAgentCount { get; }

        bool IsPlugInFunctionUnit(string unit_name);
        void SetEnableWaitAgentCount(int nCount);

        HashSet<IPlugInAgentOwner> OnUnitAgents { get; }

        /// <summary>
        /// Action.AgentAction resolves to the PlugInAgentLibrary.Action namespace, not to
        /// System.Action.
        /// </summary>
        List<Action.AgentAction> AgentActions { get; }

        void AddAgentAction(Action.AgentAction agentAction);
        void SetProperty(PlugInProperty plugInProperty);
        void SetPropertyOfTable(PlugInPropertyTable plugInPropertyTable);

        void UpdateToEnableMovingStatus(bool bStatus);

        string GetStringParameter(string name);
        double? GetDoubleParameter(string name);
        int? GetIntParameter(string name);
        bool? GetBoolParameter(string name);

        List<Dictionary<string, bool>> GetBoolParametersOfTable(string name);
        List<Dictionary<string, string>> GetStringParametersOfTable(string name);
        List<Dictionary<string, double>> GetDoubleParametersOfTable(string name);
        List<Dictionary<string, int>> GetIntParametersOfTable(string name);
    }
}
