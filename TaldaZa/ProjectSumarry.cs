/*
 * Keeps per-user project totals and a sorted, duplicate-free list of all tags. Initialize(json)
 * loads a fresh summary and marks it initialized, while Initialize() clears it back to empty.
 * Update then applies incremental changes on top of that state.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaldaZa
{
    public sealed class ProjectSumarry
    {
        internal bool IsLoading;
        internal bool Initialized { get; private set; }
        [JsonIgnore]
        public int Total { get { return MyProjects + SharedByOthers; } }
        [JsonProperty]
        public int MyProjects { get; private set; }
        [JsonProperty]
        public int SharedByOthers { get; private set; }
        [JsonProperty]
        public string[] Tags { get; private set; } = new string[] { };

        [JsonConstructor]
        internal ProjectSumarry() { }

        /// <summary>
        /// Counts are added as deltas, so negatives decrease them. For example, with Tags ["a","c"]
        /// and tags ["b","a"], only "b" is added, and the result is ["a","b","c"].
        /// </summary>
        internal void Update(int? mine = null, int? shared = null, string[] tags = null)
        {
            if (mine != null) MyProjects += mine.Value;
            if (shared != null) SharedByOthers += shared.Value;
            if (tags != null)
            {
                var newTags = new List<string>(Tags);
                foreach (var i in tags) if (!newTags.Contains(i)) newTags.Add(i);
                // The array is replaced and re-sorted only when at least one new tag was added, so
                // an update with only known tags keeps the same array instance.
                if (Tags.Length != newTags.Count)
                {
                    newTags.Sort();
                    Tags = newTags.ToArray();
                }
            }
        }
        internal void Initialize(string json)
        {
            var summary = JsonConvert.DeserializeObject<ProjectSumarry>(json);
            MyProjects = summary.MyProjects;
            SharedByOthers = summary.SharedByOthers;
            Tags = summary.Tags;
            Initialized = true;
        }
        internal void Initialize()
        {
            Initialized = false;
            MyProjects = SharedByOthers = 0; Tags = new string[] { };
        }
    }
}
