/*
 * Checks two plug-in agent pieces with no server involved: a function unit that parses each
 * property value by a type name, and AgentAction chains that are deep-cloned through a shared
 * table from originals to clones. Type names are accepted in several spellings and cases, as
 * double, Integer, BOOL and select show, and an unknown type name keeps the raw string.
 */
using PlugInAgentLibrary;
using PlugInAgentLibrary.Action;
using PlugInAgentLibrary.Convert;
using PlugInAgentLibrary.Property;
using Xunit;

namespace TaldaZa.Tests;

public class PlugInAgentTests
{
    [Fact]
    public void PropertiesAreParsedByType()
    {
        var unit = new CvPlugInFunctionUnit("Dock", "Floor:0");
        unit.AddProperty("speed", "double", "1.5");
        unit.AddProperty("count", "Integer", "3");
        unit.AddProperty("on", "BOOL", "true");
        unit.AddProperty("mode", "select", "fast");
        unit.AddProperty("misc", "unknown", "x");
        Assert.Equal(1.5, unit.GetDoubleProperty("speed"));
        Assert.Equal(3, unit.GetIntProperty("count"));
        Assert.True(unit.GetBoolProperty("on"));
        Assert.Equal("fast", unit.GetStringProperty("mode"));
        Assert.Equal("x", unit.GetStringProperty("misc"));
        // Typed getters return null when the stored value has another type, so the double 1.5 read
        // as an int gives null rather than a converted number.
        Assert.Null(unit.GetIntProperty("speed"));
        Assert.Null(unit.GetStringProperty("none"));
        // Parsing happens when the property is added, so a bad value throws there, not at read
        // time.
        Assert.Throws<FormatException>(() => unit.AddProperty("bad", "int", "1.5"));

        unit.AppendPlugInPropertyTable("rows", new[] { new PlugInProperty() });
        Assert.Equal("rows", unit.PlugInPropertyTables.Single().Name);
    }

    [Fact]
    public void ActionChainsCloneOnce()
    {
        var last = new AgentAction(AgentActionCode.Unload, "P2");
        var middle = new AgentAction(AgentActionCode.Move, "N1") { NextAgentAction = last };
        var first = new AgentAction(AgentActionCode.Load, "P1") { NextAgentAction = middle, Worktime = 12 };
        first.TransportWorks.Add(new PlugInTransportWork("part", 3, 2, 1, 4));
        first.AddSelectTypeValue(PlugInSelectType.PR, 2.5);
        first.SetBehaviors("b", "d");
        var shared = new AgentAction(AgentActionCode.Rotate) { NextAgentAction = last };

        // The same table is passed to both Clone calls, so an action reached from two chains is
        // cloned once: last, cloned while cloning first, is reused when cloning shared.
        var table = new Dictionary<AgentAction, AgentAction>();
        var clone = first.Clone(null, table);
        var sharedClone = shared.Clone(null, table);

        Assert.NotSame(first, clone);
        Assert.Equal(12, clone.Worktime);
        Assert.Equal(AgentActionCode.Load, clone.AgentActionCode);
        Assert.NotSame(middle, clone.NextAgentAction);
        Assert.Equal("N1", clone.NextAgentAction.Destination);
        Assert.Same(clone.NextAgentAction.NextAgentAction, sharedClone.NextAgentAction);
        // Transport works and select-type values are copied, not shared: raising the clone's PR
        // value to 9 leaves the original at 2.5.
        Assert.NotSame(first.TransportWorks[0], clone.TransportWorks[0]);
        Assert.Equal(4, clone.TransportWorks[0].MaxQuantity);
        Assert.Equal(2.5, clone.GetSelectTypEvaluateValue(PlugInSelectType.PR));
        // A select type that was never set reads as 0.0.
        Assert.Equal(0.0, clone.GetSelectTypEvaluateValue(PlugInSelectType.FI));
        clone.AddSelectTypeValue(PlugInSelectType.PR, 9);
        Assert.Equal(2.5, first.GetSelectTypEvaluateValue(PlugInSelectType.PR));
        Assert.Equal(("b", "d"), (clone.Behavior, clone.DeviceBehavior));

        // a chain that loops back is cloned as a loop, with its priorities
        last.NextAgentAction = first;
        first.Priority = 3;
        var loop = first.Clone(null, new Dictionary<AgentAction, AgentAction>());
        Assert.Same(loop, loop.NextAgentAction.NextAgentAction.NextAgentAction);
        Assert.Equal(3, loop.Priority);
    }
}
