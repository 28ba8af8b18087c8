/*
 * Customizes Json.NET camel-case serialization: the base class camel-cases names, then selected
 * properties get ShouldSerialize conditions. Agent's agentModel property is never written. An
 * "extended" property is written only when its ExtendedValue is non-empty, and a "name" property
 * only when it is non-null, each for a listed set of declaring types. Properties matching no rule
 * keep the default behaviour.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection;


namespace TaldaZa.Models
{
	sealed class JsonPatchContractResolver : CamelCasePropertyNamesContractResolver
	{
		protected sealed override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
		{
			var property = base.CreateProperty(member, memberSerialization);

			// Names are compared after camel-casing, so this matches Agent.AgentModel, while
			// Agent's Model string still carries the model name.
			if (property.PropertyName == "agentModel")
			{
				if (property.DeclaringType == typeof(Agent))
					property.ShouldSerialize = instance => false;
			}
			else if (property.PropertyName == "extended")
			{
				// Each lambda casts to the declaring type, which holds because ShouldSerialize
				// receives the object being written. DeclaringType is the class that declares the
				// member, so the PlacementBase rule also reaches derived types that inherit the
				// property.
				if (property.DeclaringType == typeof(Project))
					property.ShouldSerialize = instance => ((Project)instance).ExtendedValue.Count > 0;
				else if (property.DeclaringType == typeof(ProductionProcess))
					property.ShouldSerialize = instance => ((ProductionProcess)instance).ExtendedValue.Count > 0;
				else if (property.DeclaringType == typeof(Process))
					property.ShouldSerialize = instance => ((Process)instance).ExtendedValue.Count > 0;
				else if (property.DeclaringType == typeof(StationActivity))
					property.ShouldSerialize = instance => ((StationActivity)instance).ExtendedValue.Count > 0;
				else if (property.DeclaringType == typeof(ToolingActivity))
					property.ShouldSerialize = instance => ((ToolingActivity)instance).ExtendedValue.Count > 0;
				else if (property.DeclaringType == typeof(TransportActivity))
					property.ShouldSerialize = instance => ((TransportActivity)instance).ExtendedValue.Count > 0;
				else if (property.DeclaringType == typeof(Layout))
					property.ShouldSerialize = instance => ((Layout)instance).ExtendedValue.Count > 0;
				else if (property.DeclaringType == typeof(PlacementBase))
					property.ShouldSerialize = instance => ((PlacementBase)instance).ExtendedValue.Count > 0;
			}
			else if (property.PropertyName == "name")
			{
				// Null names are omitted rather than written as null; an empty string is still
				// written.
				if (property.DeclaringType == typeof(Project))
					property.ShouldSerialize = instance => ((Project)instance).Name != null;
				else if (property.DeclaringType == typeof(ProductionProcess))
					property.ShouldSerialize = instance => ((ProductionProcess)instance).Name != null;
				else if (property.DeclaringType == typeof(Process))
					property.ShouldSerialize = instance => ((Process)instance).Name != null;
				else if (property.DeclaringType == typeof(Tooling))
					property.ShouldSerialize = instance => ((Tooling)instance).Name != null;
				else if (property.DeclaringType == typeof(Worktime))
					property.ShouldSerialize = instance => ((Worktime)instance).Name != null;
				else if (property.DeclaringType == typeof(Calendar))
					property.ShouldSerialize = instance => ((Calendar)instance).Name != null;
				else if (property.DeclaringType == typeof(WorkingHourGroup))
					property.ShouldSerialize = instance => ((WorkingHourGroup)instance).Name != null;
				else if (property.DeclaringType == typeof(Product))
					property.ShouldSerialize = instance => ((Product)instance).Name != null;
				else if (property.DeclaringType == typeof(Part))
					property.ShouldSerialize = instance => ((Part)instance).Name != null;
			}

			return property;
		}
	}
}
