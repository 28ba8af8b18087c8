/*
 * Contract for the simulated entity that hosts a plug-in agent: its identity and work point, its
 * previous and current action, its ordered action schedule, and its reserved and loaded parts
 * grouped by string key. Parameters are read by type, with nullable results for value types, and
 * table parameters come back as a list of dictionaries. Actions can be appended with a time or
 * inserted at an index.
 */
using PlugInAgentLibrary.Action;
using PlugInAgentLibrary.Property;
using System.Collections.Generic;

namespace PlugInAgentLibrary
{
    public interface IPlugInAgentOwner
    {
        string Id { get; }
        string Name { get; }
        string WorkPoint { get; }
        
        AgentAction PreviousAction { get; }
        AgentAction CurrentAction { get; }

        List<AgentAction> ActionSchedule { get; }

        Dictionary<string, List<PlugInPartInfo>> ReservedLoadPartTable { get; }
        Dictionary<string, List<PlugInPartInfo>> LoadedPartTable { get; }

        /// <summary>
        /// attribute is optional and defaults to null.
        /// </summary>
        void UpdateAgentStatusCode(AgentStatusCode code, double sim_time, string attribute = null);

        bool IsCurrentStatus(AgentStatusCode code);

        AgentStatusCode GetAgentStatusCode(AgentAction agentAction);

        void AddAction(AgentAction action, double sim_time);
        void InsertAction(int nIndex, AgentAction action);

        void CreateMoveAndRotateActions(string[] viaPoints);

        void UpdateParameter<T>(string name, T value);

        string GetStringParameter(string name);
        double? GetDoubleParameter(string name);
        int? GetIntParameter(string name);
        bool? GetBoolParameter(string name);

        void StartWorktime(double sim_time);
        void EndWorktime(double sim_time);

        List<Dictionary<string, bool>> GetBoolParametersOfTable(string name);
        List<Dictionary<string, string>> GetStringParametersOfTable(string name);
        List<Dictionary<string, double>> GetDoubleParametersOfTable(string name);
        List<Dictionary<string, int>> GetIntParametersOfTable(string name);

        bool HasLoadedParts();
        /// <summary>
        /// partId is optional and defaults to null.
        /// </summary>
        int CountLoadedPart(string partId = null);
    }
}
