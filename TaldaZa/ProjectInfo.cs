/*
 * Holds one project's metadata as a client-side record, built either from a typed Models.Project,
 * from Json.NET deserialization, or in bulk from dynamic JSON rows. Creation and update times are
 * stored as nullable tick counts and exposed as DateTime. Adapt refreshes the mutable fields of an
 * existing instance from a newer copy while keeping its identity and ownership fields unchanged.
 */
using TaldaZa.Models;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Linq;

namespace TaldaZa
{
    public sealed class ProjectInfo
    {
        [JsonProperty]
        public int Id { get; private set; }
        [JsonProperty]
        public string Name { get; set; }
        [JsonProperty]
        public string Desc { get; set; }
        [JsonProperty]
        public string Owner { get; private set; }
        [JsonProperty]
        public Models.Shared Access { get; private set; }
        [JsonProperty("Updated")]
        internal long? UpdatedLong { get; set; }
        [JsonIgnore]
        public DateTime Updated { get { return new DateTime(UpdatedLong.GetValueOrDefault()); } }
        [JsonProperty("Extended")]
        internal Dictionary<string, ExpandoObject> ExtendedValue { get; set; } = new Dictionary<string, ExpandoObject>();
        [JsonProperty("Created")]
        internal long? CreatedLong { get; set; }
        /// <summary>
        /// Same tick conversion as Updated, with the same DateTime.MinValue result for a null
        /// CreatedLong.
        /// </summary>
        [JsonIgnore]
        public DateTime Created { get { return new DateTime(CreatedLong.GetValueOrDefault()); } }
        [JsonProperty]
        public string Version { get; private set; }
        [JsonIgnore]
        public dynamic Extended { get { return ExtendedValue.GetValue(); } }
        [JsonProperty]
        public ObservableCollection<string> Tags { get; private set; } = new ObservableCollection<string>();
        [JsonIgnore]
        public bool IsOwner { get; internal set; }
        
        [JsonConstructor]
        internal ProjectInfo() { }

        /// <summary>
        /// Id.Value throws when the project has no Id. ExtendedValue and Tags are assigned by
        /// reference, so this instance shares those objects with the source project.
        /// </summary>
        internal ProjectInfo(Models.Project project, string userName)
        {
            Id = project.Id.Value;
            Name = project.Name;
            Desc = project.Desc;
            Owner = project.Owner;
            Access = project.Access;
            UpdatedLong = project.UpdatedLong;
            CreatedLong = project.CreatedLong;
            Version = project.Version;
            ExtendedValue = project.ExtendedValue;
            Tags = project.Tags;
            // Ownership is a plain case-sensitive string comparison of the owner name with the
            // current user name.
            IsOwner = project.Owner == userName;
        }

        /// <summary>
        /// Id, Owner, CreatedLong and IsOwner are left as they were, so the instance keeps its
        /// identity and ownership. Tags and ExtendedValue are replaced by the item's own objects
        /// rather than merged.
        /// </summary>
        internal void Adapt(ProjectInfo item)
        {
            Name = item.Name;
            Desc = item.Desc;
            Access = item.Access;
            UpdatedLong = item.UpdatedLong;
            Version = item.Version;
            ExtendedValue = item.ExtendedValue;
            Tags = item.Tags;
        }
        /// <summary>
        /// Each dynamic row is read field by field with explicit casts. Its Updated and Created
        /// values are treated as tick counts.
        /// </summary>
        internal static ProjectInfo[] LoadProjectInfo(dynamic[] data, string userName)
        {
            var list = new List<ProjectInfo>();
            foreach (var i in data)
            {
                // A null Extended value yields an empty dictionary instead of a null one. IsOwner
                // is derived the same way as in the Models.Project constructor.
                list.Add(new ProjectInfo
                {
                    Id = (int)i.Id,
                    Name = (string)i.Name,
                    Desc = (string)i.Desc,
                    Owner = (string)i.Owner,
                    Access = (Models.Shared)i.Access,
                    UpdatedLong = (long)i.Updated,
                    CreatedLong = (long)i.Created,
                    Version = (string)i.Version,
                    ExtendedValue = (JObject)i.Extended == null ? new Dictionary<string, ExpandoObject>() : ((JObject)i.Extended).ToObject<Dictionary<string, ExpandoObject>>(),
                    Tags = ((JArray)i.Tags).ToObject<ObservableCollection<string>>(),
                    IsOwner = (string)i.Owner == userName
                });
            }
            return list.ToArray();
        }
    }
}
