/*
 * Controls which properties Json.NET writes for the model types. The resolver builds each property
 * contract with camel-cased names and then attaches a ShouldSerialize predicate chosen by the
 * exact type that declares the property. Json.NET calls that predicate per instance while writing.
 * Most predicates drop empty collections, blank descriptions, zero coordinates or sentinel
 * indexes, and two properties are never written. The derived resolver runs the base logic first
 * and then overrides the predicate for Agent properties so the agent model is left out. A
 * constructor flag decides whether image data is emitted.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace TaldaZa.Models
{
    /// <summary>
    /// Reuses every rule of the base resolver and differs only for properties declared on Agent.
    /// </summary>
    internal sealed class ExcludeAgentModelContractResolver : ShouldSerializeContractResolver
    {
        /// <summary>
        /// Passes the image-data flag straight to the base, so ImageInfo data follows the same rule
        /// as in the base resolver.
        /// </summary>
        public ExcludeAgentModelContractResolver(bool includeBackgroundImageData = true)
            : base(includeBackgroundImageData)
        {
        }

        protected sealed override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            // Calling the base first builds the camel-cased contract and runs all the
            // type-specific rules, including the base Agent predicate that always returns true.
            // The assignment below then overwrites that predicate rather than combining with it.
            var property = base.CreateProperty(member, memberSerialization);

            if (property.DeclaringType == typeof(Agent))
            {
                // The predicate is attached to every Agent property, but the name test returns
                // true for all of them except the one whose resolved name is exactly agentModel.
                property.ShouldSerialize = instance =>
                {
                    // Excludes the agentModel property from serialized within the Agent.
                    return property.PropertyName != "agentModel";
                };
            }

            return property;
        }
    }

    /// <summary>
    /// Inherits camel-casing of property names, which is why every name compared below is
    /// camelCase, and adds per-type rules for omitting properties.
    /// </summary>
    internal class ShouldSerializeContractResolver : CamelCasePropertyNamesContractResolver
    {
        /// <summary>
        /// Read inside the ImageInfo predicate each time an ImageInfo is written, not when the
        /// contract is built.
        /// </summary>
        private bool includeBackgroundImageData;

        /// <summary>
        /// Defaults to true, so image data is written unless a caller passes false.
        /// </summary>
        public ShouldSerializeContractResolver(bool includeBackgroundImageData = true)
        {
            this.includeBackgroundImageData = includeBackgroundImageData;
        }

        /// <summary>
        /// Each branch matches the exact DeclaringType, so an inherited property is handled by the
        /// branch of the class that declares it, not by the derived type's branch. A matching
        /// branch returns immediately. A property whose declaring type matches no branch keeps the
        /// default contract with no predicate.
        /// </summary>
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            // Builds the default contract first. Its PropertyName is already camel-cased, which
            // every switch below relies on.
            var property = base.CreateProperty(member, memberSerialization);


            // Project omits its empty lists and a blank description, relies on HasData for three
            // nested objects and never writes iconDatas. Any other Project property falls through
            // to true.
            if (property.DeclaringType == typeof(Project))
            {
                // The lambda captures this property object, so the switch on its name runs each
                // time an instance is serialized. The cast holds because Json.NET invokes the
                // predicate on instances of the declaring type or a subtype.
                property.ShouldSerialize = instance =>
                {
                    var value = (Project)instance;

                    switch (property.PropertyName)
                    {
                        case "extended":
                            return value.ExtendedValue.Count > 0;
                        case "desc":
                            return !string.IsNullOrWhiteSpace(value.Desc);
                        case "assetViews":
                            return value.AssetViews.Count > 0;
                        case "modules":
                            return value.Modules.Count > 0;
                        case "productionProcesses":
                            return value.ProductionProcesses.Count > 0;
                        case "layouts":
                            return value.Layouts.Count > 0;
                        case "stationActivities":
                            return value.StationActivities.Count > 0;
                        case "transportActivities":
                            return value.TransportActivities.Count > 0;
                        case "masters":
                            // Masters, Assets and RenderingCondition are written only when their
                            // own HasData reports content, not according to a count.
                            return value.Masters.HasData;
                        case "assets":
                            return value.Assets.HasData;
                        case "renderingCondition":
                            return value.RenderingCondition.HasData;
                        case "iconDatas":
                            return false;
                    }

                    return true;
                };

                return property;
            }

            // Module drops a blank description, zero coordinates and empty mappings.
            if (property.DeclaringType == typeof(Module))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Module)instance;

                    switch (property.PropertyName)
                    {
                        case "desc":
                            return !string.IsNullOrWhiteSpace(value.Desc);
                        case "projectData":
                            // Written only for a negative ProjectValue. For example, -1 writes
                            // projectData, while 0 or 5 omits it.
                            return value.ProjectValue < 0;
                        case "x":
                            // Zero coordinates are omitted: X = 0 drops x, while X = 3 keeps it.
                            // The same test applies to y.
                            return value.X != 0;
                        case "y":
                            return value.Y != 0;
                        case "mappings":
                            return value.Mappings.Count > 0;
                    }

                    return true;
                };

                return property;
            }

            // ProductionProcess drops empty extended data, a blank description, empty processes
            // and empty productIndexes.
            if (property.DeclaringType == typeof(ProductionProcess))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (ProductionProcess)instance;

                    switch (property.PropertyName)
                    {
                        case "extended":
                            return value.ExtendedValue.Count > 0;
                        case "desc":
                            return !string.IsNullOrWhiteSpace(value.Desc);
                        case "processes":
                            return value.Processes.Count > 0;
                        case "productIndexes":
                            // productIndexes is an array, hence Length instead of Count.
                            return value.ProductIndexes.Length > 0;
                    }

                    return true;
                };

                return property;
            }

            // Product only conditions its description; every other Product property is always
            // written.
            if (property.DeclaringType == typeof(Product))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Product)instance;

                    switch (property.PropertyName)
                    {
                        case "desc":
                            return !string.IsNullOrWhiteSpace(value.Desc);
                    }

                    return true;
                };
                return property;
            }

            // Process drops empty extended data, zero coordinates, negative timings and empty
            // input, output and hyperlink lists.
            if (property.DeclaringType == typeof(Process))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Process)instance;

                    switch (property.PropertyName)
                    {
                        case "extended":
                            return value.ExtendedValue.Count > 0;
                        case "x":
                            return value.X != 0;
                        case "y":
                            return value.Y != 0;
                        case "setup":
                            // Setup and worktime use >= 0, so zero is written and only negative
                            // values are dropped. Setup = 0 writes setup, while Setup = -1 omits
                            // it.
                            return value.Setup >= 0;
                        case "worktime":
                            return value.Worktime >= 0;
                        case "inputs":
                            return value.Inputs.Count > 0;
                        case "outputs":
                            return value.Outputs.Count > 0;
                        case "hyperlinks":
                            return value.Hyperlinks.Count > 0;
                    }

                    return true;
                };

                return property;
            }

            // Only the materials property gets a predicate here. Every other InOut property keeps
            // the default contract.
            if (property.DeclaringType == typeof(InOut))
            {
                if (property.PropertyName == "materials")
                {
                    property.ShouldSerialize = instance =>
                    {
                        var value = (InOut)instance;
                        return value.Materials.Count > 0;
                    };
                }

                return property;
            }

            // StationActivity drops non-positive dispersion and defectives and empty extended data
            // and tooling activities.
            if (property.DeclaringType == typeof(StationActivity))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (StationActivity)instance;

                    switch (property.PropertyName)
                    {
                        case "dispersion":
                            // Strictly positive values only, so both 0 and negative numbers are
                            // omitted.
                            return value.Dispersion > 0;
                        case "defectives":
                            return value.Defectives > 0;
                        case "extended":
                            return value.ExtendedValue.Count > 0;
                        case "toolingActivities":
                            return value.ToolingActivities.Count > 0;
                    }

                    return true;
                };

                return property;
            }

            // ToolingActivity drops empty extended data and a zero quantity.
            if (property.DeclaringType == typeof(ToolingActivity))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (ToolingActivity)instance;

                    switch (property.PropertyName)
                    {
                        case "extended":
                            return value.ExtendedValue.Count > 0;
                        case "quantity":
                            // Uses != 0 rather than > 0, so a negative quantity is still written.
                            return value.Quantity != 0;
                    }

                    return true;
                };

                return property;
            }

            // TransportActivity conditions only its extended data.
            if (property.DeclaringType == typeof(TransportActivity))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (TransportActivity)instance;

                    switch (property.PropertyName)
                    {
                        case "extended":
                            return value.ExtendedValue.Count > 0;
                    }

                    return true;
                };

                return property;
            }

            // Assets drops empty agent, tooling and member collections.
            if (property.DeclaringType == typeof(Assets))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Assets)instance;

                    switch (property.PropertyName)
                    {
                        case "agents":
                            return value.Agents.Count > 0;
                        case "toolings":
                            return value.Toolings.Count > 0;
                        case "members":
                            return value.Members.Count > 0;
                    }

                    return true;
                };

                return property;
            }

            // Every Agent property gets a predicate that always returns true, so nothing is
            // omitted here. The derived resolver replaces this predicate to drop agentModel.
            if (property.DeclaringType == typeof(Agent))
            {
                property.ShouldSerialize = instance =>
                {
                    return true;
                };

                return property;
            }

            // AgentModel drops empty aliases and units and never writes items.
            if (property.DeclaringType == typeof(AgentModel))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (AgentModel)instance;
                    switch (property.PropertyName)
                    {
                        case "aliases":
                            // aliases and units are arrays, so Length is tested.
                            return value.Aliases.Length > 0;
                        case "units":
                            return value.Units.Length > 0;
                        case "items":
                            // Items are never written, whatever their content.
                            return false;
                    }

                    return true;
                };

                return property;
            }

            // Masters drops each of its four collections when empty.
            if (property.DeclaringType == typeof(Masters))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Masters)instance;

                    switch (property.PropertyName)
                    {
                        case "products":
                            return value.Products.Count > 0;
                        case "worktimes":
                            return value.Worktimes.Count > 0;
                        case "calendars":
                            return value.Calendars.Count > 0;
                        case "workingHourGroups":
                            return value.WorkingHourGroups.Count > 0;
                    }

                    return true;
                };

                return property;
            }

            // Only times gets a predicate. Other Worktime properties keep the default contract.
            if (property.DeclaringType == typeof(Worktime))
            {
                if (property.PropertyName == "times")
                {
                    property.ShouldSerialize = instance =>
                    {
                        var value = (Worktime)instance;
                        return value.Times.Count > 0;
                    };
                }

                return property;
            }

            // Only holidays gets a predicate. Other Calendar properties keep the default contract.
            if (property.DeclaringType == typeof(Calendar))
            {
                if (property.PropertyName == "holidays")
                {
                    property.ShouldSerialize = instance =>
                    {
                        var value = (Calendar)instance;
                        return value.Holidays.Count > 0;
                    };
                }

                return property;
            }

            // The JSON names worktime, calendar and parent are tested against the matching index
            // properties.
            if (property.DeclaringType == typeof(WorkingHourGroup))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (WorkingHourGroup)instance;

                    switch (property.PropertyName)
                    {
                        case "worktime":
                            // worktime and calendar need an index above zero, while parent needs
                            // one above -1. WorktimeIndex = 0 omits worktime, but ParentIndex = 0
                            // writes parent and ParentIndex = -1 omits it.
                            return value.WorktimeIndex > 0;
                        case "calendar":
                            return value.CalendarIndex > 0;
                        case "parent":
                            return value.ParentIndex > -1;
                    }

                    return true;
                };

                return property;
            }

            // Layout drops empty lists, a blank description, the cellSize value 1 and snap and
            // selected in their common states.
            if (property.DeclaringType == typeof(Layout))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Layout)instance;

                    switch (property.PropertyName)
                    {
                        case "extended":
                            return value.ExtendedValue.Count > 0;
                        case "desc":
                            return !string.IsNullOrWhiteSpace(value.Desc);
                        case "cellSize":
                            // A CellSize of 1 is omitted, while 2 is written.
                            return value.CellSize != 1;
                        case "parentPorts":
                            return value.ParentPorts.Count > 0;
                        case "stations":
                            return value.Stations.Count > 0;
                        case "nodes":
                            return value.Nodes.Count > 0;
                        case "annotations":
                            return value.Annotations.Count > 0;
                        case "spaces":
                            return value.Spaces.Count > 0;
                        case "staticTransportActivities":
                            return value.StaticTransportActivities.Count > 0;
                        case "snap":
                            // snap is written only when it holds false, so null and true are both
                            // omitted.
                            return value.Snap.HasValue && !value.Snap.Value;
                        case "selected":
                            // selected is written only when true. Null is treated as false and
                            // omitted.
                            return value.Selected.GetValueOrDefault();
                    }

                    return true;
                };

                return property;
            }

            // Geometry drops zero coordinates and angles, unset latitude, longitude and parent,
            // and a blank group.
            if (property.DeclaringType == typeof(Geometry))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Geometry)instance;

                    switch (property.PropertyName)
                    {
                        case "x":
                            return value.X != 0;
                        case "y":
                            return value.Y != 0;
                        case "z":
                            return value.Z != 0;
                        case "a":
                            return value.A != 0;
                        case "b":
                            return value.B != 0;
                        case "c":
                            return value.C != 0;
                        case "latitude":
                            // latitude, longitude and parent test HasValue, so a value of 0 is
                            // still written, unlike x to c, which are dropped at zero.
                            return value.Latitude.HasValue;
                        case "longitude":
                            return value.Longitude.HasValue;
                        case "parent":
                            return value.ParentValue.HasValue;
                        case "group":
                            return !string.IsNullOrWhiteSpace(value.Group);
                    }

                    return true;
                };

                return property;
            }

            // ImageInfo drops a zero id, and data depends only on the constructor flag.
            if (property.DeclaringType == typeof(ImageInfo))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (ImageInfo)instance;

                    switch (property.PropertyName)
                    {
                        case "id":
                            return value.Id != 0;
                        case "data":
                            // Follows the flag for every ImageInfo instance regardless of content.
                            // With false, no image's data is written.
                            return includeBackgroundImageData;
                    }

                    return true;
                };

                return property;
            }

            // Only properties declared on PlacementBase itself reach this branch. Properties added
            // by subclasses match their own type's branch instead.
            if (property.DeclaringType == typeof(PlacementBase))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (PlacementBase)instance;

                    switch (property.PropertyName)
                    {
                        case "extended":
                            return value.ExtendedValue.Count > 0;
                    }

                    return true;
                };

                return property;
            }

            // Node drops zero coordinates and empty arcs.
            if (property.DeclaringType == typeof(Node))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Node)instance;

                    switch (property.PropertyName)
                    {
                        case "x":
                            return value.X != 0;
                        case "y":
                            return value.Y != 0;
                        case "arcs":
                            return value.Arcs.Count > 0;
                    }

                    return true;
                };

                return property;
            }

            // Port applies the same rules as Node to its own coordinates and arcs.
            if (property.DeclaringType == typeof(Port))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Port)instance;

                    switch (property.PropertyName)
                    {
                        case "x":
                            return value.X != 0;
                        case "y":
                            return value.Y != 0;
                        case "arcs":
                            return value.Arcs.Count > 0;
                    }

                    return true;
                };

                return property;
            }

            // Station drops zero position and size, a workingHourGroup index of -1 or below and
            // empty ports and hyperlinks.
            if (property.DeclaringType == typeof(Station))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Station)instance;

                    switch (property.PropertyName)
                    {
                        case "x":
                            return value.X != 0;
                        case "y":
                            return value.Y != 0;
                        case "h":
                            return value.H != 0;
                        case "v":
                            return value.V != 0;
                        case "workingHourGroup":
                            // Index 0 is written, and only negative indexes are omitted. For
                            // example, -1 drops workingHourGroup.
                            return value.WorkingHourGroupIndex > -1;
                        case "ports":
                            return value.Ports.Count > 0;
                        case "hyperlinks":
                            return value.Hyperlinks.Count > 0;
                    }

                    return true;
                };

                return property;
            }

            // Annotation drops only zero coordinates.
            if (property.DeclaringType == typeof(Annotation))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Annotation)instance;

                    switch (property.PropertyName)
                    {
                        case "x":
                            return value.X != 0;
                        case "y":
                            return value.Y != 0;
                    }

                    return true;
                };

                return property;
            }

            // Space drops zero position and zero size values.
            if (property.DeclaringType == typeof(Space))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Space)instance;

                    switch (property.PropertyName)
                    {
                        case "x":
                            return value.X != 0;
                        case "y":
                            return value.Y != 0;
                        case "h":
                            return value.H != 0;
                        case "v":
                            return value.V != 0;
                    }

                    return true;
                };

                return property;
            }

            // RenderingCondition drops empty production schedules and station status lists.
            if (property.DeclaringType == typeof(RenderingCondition))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (RenderingCondition)instance;

                    switch (property.PropertyName)
                    {
                        case "productionSchedules":
                            return value.ProductionSchedules.Count > 0;
                        case "stationStatus":
                            return value.StationStatus.Count > 0;
                    }

                    return true;
                };

                return property;
            }

            // ProductionSchedule drops empty goals and orders.
            if (property.DeclaringType == typeof(ProductionSchedule))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (ProductionSchedule)instance;

                    switch (property.PropertyName)
                    {
                        case "goals":
                            return value.Goals.Count > 0;
                        case "orders":
                            return value.Orders.Count > 0;
                    }

                    return true;
                };

                return property;
            }

            // Order drops empty stations and a false aslot.
            if (property.DeclaringType == typeof(Order))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Order)instance;

                    switch (property.PropertyName)
                    {
                        case "stations":
                            return value.Stations.Count > 0;
                        case "aslot":
                            // The aslot flag is its own test, so it appears in the output only as
                            // true.
                            return value.Aslot;
                    }

                    return true;
                };

                return property;
            }

            // StationStatus drops empty inventories, toolings and work-prohibited times.
            if (property.DeclaringType == typeof(StationStatus))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (StationStatus)instance;

                    switch (property.PropertyName)
                    {
                        case "inventories":
                            return value.Inventories.Count > 0;
                        case "toolings":
                            return value.Toolings.Count > 0;
                        case "workProhibitedTimes":
                            return value.WorkProhibitedTimes.Count > 0;
                    }

                    return true;
                };

                return property;
            }

            // Inventory drops stock values that are zero or negative.
            if (property.DeclaringType == typeof(Inventory))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Inventory)instance;

                    switch (property.PropertyName)
                    {
                        case "inputStock":
                            return value.InputStock > 0;
                        case "outputStock":
                            return value.OutputStock > 0;
                    }

                    return true;
                };

                return property;
            }

            // Operation drops each load and unload amount or time that is not positive, so a value
            // of 0 or -1 is omitted.
            if (property.DeclaringType == typeof(Operation))
            {
                property.ShouldSerialize = instance =>
                {
                    var value = (Operation)instance;

                    switch (property.PropertyName)
                    {
                        case "load":
                            return value.Load > 0;
                        case "loadTime":
                            return value.LoadTime > 0;
                        case "unload":
                            return value.Unload > 0;
                        case "unloadTime":
                            return value.UnloadTime > 0;
                    }

                    return true;
                };

                return property;
            }

            // The property's declaring type matched no branch, so the contract is returned with no
            // predicate attached.
            return property;
        }
    }
}
