/*
 * Attribute placed on model properties to carry editing flags and a list of allowed object types.
 * It only stores them; whatever reads it decides their meaning. In these models it marks
 * reference-only properties such as Agent.AgentModel and restricts object-typed properties like
 * AgentUnit.Target to Port or Node.
 */
using System;


namespace TaldaZa.Models
{
	[AttributeUsage(AttributeTargets.Property)]
	public class EditRuleAttribute : Attribute
	{
		public bool Mandatory
		{
			get { return mandatory; }
			set { mandatory = value; }
		}
		bool mandatory;

		public bool DisableNew
		{
			get { return disableNew; }
			set { disableNew = value; }
		}
		bool disableNew;

		public bool EditBelowOnly
		{
			get { return editBelowOnly; }
			set { editBelowOnly = value; }
		}
		bool editBelowOnly;

		public bool ReferOnly
		{
			get { return referOnly; }
			set { referOnly = value; }
		}
		bool referOnly;

		public bool ReadOnly
		{
			get { return readOnly; }
			set { readOnly = value; }
		}
		bool readOnly;

		public bool Ignore
		{
			get { return ignore; }
			set { ignore = value; }
		}
		bool ignore;

		/// <summary>
		/// Null unless set.
		/// </summary>
		public Type[] ObjectType
		{
			get { return objectType; }
			set { objectType = value; }
		}
		Type[] objectType;
	}
}
