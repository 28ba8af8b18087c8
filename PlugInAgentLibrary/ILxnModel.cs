/*
 * Declares the services the simulation model offers to plug-in agents. Most members take the
 * IPlugInAgentOwner so the model knows which agent is asking. These services cover path creation,
 * placement, signals, finding and creating function units, shortest paths and distances,
 * working-time codes, checks on whether actions can run, tracking of executed time, and
 * repeat-event registration. AgentAction.Clone and IPlugInAgent.Clone receive an ILxnModel, the
 * model of the copy.
 */
using PlugInAgentLibrary.Action;
using PlugInAgentLibrary.Convert;
using PlugInAgentLibrary.Property;
using System;
using System.Collections.Generic;

namespace PlugInAgentLibrary
{
    public interface ILxnModel
    {
        /// <summary>
        /// Three path builders: direct station-to-station links with a fixed move time, and
        /// arc-based paths for mobile and stationary agents that take a speed and a max_size.
        /// </summary>
        void CreateDirectConnectionTypePlugInAgentPath(IPlugInAgentOwner owner, string stationId, string nextStationId, double moveTime);
        void CreateMobileTypePlugInAgentPath(IPlugInAgentOwner owner, List<CvPlugInArc> arcs, double speed, double max_size, bool isCommonPath);
        void CreatePlugInStationaryTypeAgentPath(IPlugInAgentOwner owner, List<CvPlugInArc> arcs, double speed, double max_size);

        /// <summary>
        /// angle is optional and defaults to null.
        /// </summary>
        void SetInitialPosition(IPlugInAgentOwner plugInAgentOwner, string placeId, double? angle = null);

        string[] GetPortIdsOnStation(string stationId);

        /// <summary>
        /// on defaults to true.
        /// </summary>
        void UpdatePlugInAgentSignal(IPlugInAgentOwner owner, double sim_time, string signal, bool on = true);
        bool GetPlugInAgentSignal(IPlugInAgentOwner owner, string signal);

        int UnitCodeOfLength { get; }

        int Seed { get; }
        double CurrentTime { get; }

        List<IPlugInFunctionUnit> GetPlugInFunctionUnits(IPlugInAgentOwner owner);
        IPlugInFunctionUnit GetPlugInFunctionUnit(IPlugInAgentOwner owner, string placeId);

        IPlugInFunctionUnit GetCurrentFunctionUnitOfPlugInAgent(IPlugInAgentOwner owner);
        Tuple<double, double> GetLocationOnLayout(string placeId);

        HashSet<PlugInSelectType> GetPlugInSelectTypesOfPlugInAgent(IPlugInAgentOwner owner);

        void SetPlugInSelectTypeOfPlugInAgent(IPlugInAgentOwner owner, PlugInSelectType type);

        /// <summary>
        /// CalculateDistance has two overloads: one for a pair of place ids and one for a whole
        /// path array, such as the one GetShortestPath returns.
        /// </summary>
        string[] GetShortestPath(IPlugInAgentOwner owner, string start, string end);
        double CalculateDistance(string start, string end);

        double CalculateDistance(string[] path);

        double GetRotateAngle(IPlugInAgentOwner owner, string destinationId);

        bool IsCompletedTransportAndProduction(string placeId, string partId);

        Dictionary<string,int> GetProcessPartInfos(string processId, string previousProcessId);

        IPlugInFunctionUnit CreateIPlugInFunctionUnitIfNA(IPlugInAgentOwner owner, CvPlugInFunctionUnit cvPlugInFunctionUnit);
        IPlugInFunctionUnit CreateBasePlugInFunctionUnitIfNA(IPlugInAgentOwner owner, string unitName, string placeId);

        WorkingTimeCode GetCurrentWorkingTimeCode(IPlugInAgentOwner owner, double sim_time);

        int GetBafferSpace(IPlugInFunctionUnit unit, string partId);

        double GetNextStartOperationTime(IPlugInAgentOwner owner, double sim_time);

        bool IsWaitedAgent(IPlugInFunctionUnit unit, IPlugInAgentOwner owner);

        bool IsArrived(IPlugInAgentOwner owner, IPlugInFunctionUnit unit);

        bool IsEnabledLoading(IPlugInAgentOwner owner, IPlugInFunctionUnit unit);

        bool HasActionOnPlugInFunctionUnit(IPlugInAgentOwner owner, IPlugInFunctionUnit unit);

        /// <summary>
        /// The result is nullable, so the model may report no value for a select type.
        /// </summary>
        double? CalculateSelectVolumn(IPlugInAgentOwner owner, AgentAction action, PlugInSelectType selectType);

        bool CanExecuteAction(IPlugInAgentOwner owner, AgentAction agentAction, double sim_time);

        bool CanExecuteLoadAction(IPlugInAgentOwner owner, AgentAction agentAction);

        bool CanExecuteUnloadAction(IPlugInAgentOwner owner, AgentAction agentAction);

        double GetExecutedTime(IPlugInAgentOwner owner, AgentAction action);

        void UpdateExecutedTime(IPlugInAgentOwner owner, AgentAction action, double time);

        /// <summary>
        /// Repeat events are added and removed per owner and handler.
        /// </summary>
        void AddRepeatEventOfBasePlugInAgent(IPlugInAgentOwner owner, double sim_time, RepeatEventHandler handler);
        void RemoveRepeatEventOfBasePlugInAgent(IPlugInAgentOwner owner, RepeatEventHandler handler);
    }
}
