/*
 * Holds converted input data for a plug-in agent, which IPlugInAgent.Convert receives: agent-level
 * properties and tables, operation-area arcs, and function units. Arcs and nodes share a base that
 * holds an id and a name. Each function unit owns its own property set and tables. Values added to
 * a unit are parsed by type into separate dictionaries, so each typed getter sees only the keys
 * added under that type.
 */
using PlugInAgentLibrary.Property;
using System;
using System.Collections.Generic;

namespace PlugInAgentLibrary.Convert
{
    public sealed class CvPlugInAgent
    {
        
        public PlugInProperty CvPlugInProperty { get; private set; }

        public List<PlugInPropertyTable> CvPlugInPropertyTables { get; private set; } = new List<PlugInPropertyTable>();
        public List<CvPlugInArc> CvOperationArea { get; private set; } = new List<CvPlugInArc>();
        public List<CvPlugInFunctionUnit> CvPlugInAgentUnits { get; private set; } = new List<CvPlugInFunctionUnit>();
        

    }

    public sealed class CvPlugInArc : CvPlugInBaseInfo
    {
        public string LayoutId { get; private set; }
        /// <summary>
        /// The node array is stored as passed, not copied.
        /// </summary>
        public CvPlugInBaseInfo[] CvPlugInNodes { get; private set; }

        public CvPlugInArc(string id, string name, string layoutId, CvPlugInBaseInfo[] baseInfos) : base(id, name)
        {
            LayoutId = layoutId;
            CvPlugInNodes = baseInfos;
        }
    }

    public class CvPlugInBaseInfo
    {

        public string Id { get; private set; }
        public string Name { get; private set; }

        public CvPlugInBaseInfo(string id, string name)
        {
            Id = id;
            Name = name;
        }

    }

    public sealed class CvPlugInFunctionUnit
    {
        public string Name { get; private set; }
        public string MappedItemId { get; private set; }
        public PlugInProperty PlugInProperty { get; private set; }
        public List<PlugInPropertyTable> PlugInPropertyTables { get; private set; }
        /// <summary>
        /// placeId becomes MappedItemId; the unit starts with an empty property set and no tables.
        /// </summary>
        public CvPlugInFunctionUnit(string name, string placeId)
        {
            Name = name;
            MappedItemId = placeId;
            PlugInProperty = new PlugInProperty();
            PlugInPropertyTables = new List<PlugInPropertyTable>();
        }

        /// <summary>
        /// Forwards to PlugInProperty.Add, which parses value according to type. For example, key
        /// "speed", type "double" and value "1.5" store 1.5.
        /// </summary>
        public void AddProperty(string key, string type, string value)
        {
            PlugInProperty.Add(key, type, value);
        }

        public void AppendPlugInPropertyTable(string name, PlugInProperty[] properties)
        {
            PlugInPropertyTables.Add(new PlugInPropertyTable(name, properties));
        }


        /// <summary>
        /// Each typed getter returns null when the key was not added under that type; a key stored
        /// as an int is not found by GetDoubleProperty.
        /// </summary>
        public bool? GetBoolProperty(string key)
        {
            return PlugInProperty.GetBoolProperty(key);
        }

        public double? GetDoubleProperty(string key)
        {
            return PlugInProperty.GetDoubleProperty(key);
        }

        public int? GetIntProperty(string key)
        {
            return PlugInProperty.GetIntProperty(key);
        }

        public string GetStringProperty(string key)
        {
            return PlugInProperty.GetStringProperty(key);
        }
    }

}
