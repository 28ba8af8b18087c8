/*
 * Keeps the project's master lists (products, worktimes, calendars and working-hour groups) and
 * keeps the rest of the owning Project consistent as they change. Each list's change handler
 * reacts to adds, removes and resets. Adding a product registers a matching Part, and removing one
 * strips every reference to it from processes, activities, schedules and station inventories.
 * Groups pull their worktime and calendar into the masters when they are added. Parent must be set
 * before any list is changed, because the product and group handlers dereference it. Worktime,
 * Time, Calendar, Holiday and WorkingHourGroup are the entry types, and they serialize references
 * and times as plain numbers.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace TaldaZa.Models
{
    public sealed class Masters
    {
        /// <summary>
        /// Back-reference to the owning project. The handlers read its parts list, activities and
        /// rendering condition through it.
        /// </summary>
        internal Project Parent = null;
        [JsonProperty, EditRule(EditBelowOnly = true)]
        public ObservableCollection<Product> Products { get; internal set; } = new ObservableCollection<Product>();
        [JsonProperty, EditRule(EditBelowOnly = true)]
        public ObservableCollection<Worktime> Worktimes { get; internal set; } = new ObservableCollection<Worktime>();
        [JsonProperty, EditRule(EditBelowOnly = true)]
        public ObservableCollection<Calendar> Calendars { get; internal set; } = new ObservableCollection<Calendar>();
        [JsonProperty, EditRule(EditBelowOnly = true)]
        public ObservableCollection<WorkingHourGroup> WorkingHourGroups { get; internal set; } = new ObservableCollection<WorkingHourGroup>();

        /// <summary>
        /// True when at least one of the four lists has an entry. With all four empty the sum is 0
        /// and the result is false.
        /// </summary>
        internal bool HasData => Products.Count + Worktimes.Count + Calendars.Count + WorkingHourGroups.Count > 0;

        /// <summary>
        /// Subscriptions are made here, so items that are already present when a collection is
        /// swapped through an internal setter are not seen by these handlers.
        /// </summary>
        internal Masters()
        {
            Products.CollectionChanged += Products_CollectionChanged;
            Worktimes.CollectionChanged += Worktimes_CollectionChanged;
            Calendars.CollectionChanged += Calendars_CollectionChanged;
            WorkingHourGroups.CollectionChanged += WorkingHourGroups_CollectionChanged;
        }

        /// <summary>
        /// Cascades product changes into the parent project. Add validates and registers, Remove
        /// scrubs one product's references, and Reset scrubs all of them by filter.
        /// </summary>
        private void Products_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (Product item in e.NewItems)
                {
                    // The new item is already in Products when this runs, so a count above 1 means
                    // another product has the same name. If "A" exists and a second "A" is added,
                    // the count is 2 and the add is rolled back.
                    if (Products.Count(x => x.Name == item.Name) > 1)
                    {
                        // Undoes the add by removing the last position holding the item, and then
                        // reports the duplicate to the caller as an exception.
                        Products.RemoveAt(Products.ToList().LastIndexOf(item));
                        throw new ArgumentException("Duplicated in Masters.Products: " + item.Name);
                    }

                    item.IsValid = true;

                    Parent.PartsList.Add(new Part(item));
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (Product item in e.OldItems)
                {
                    {
                        // The Part with a null Id and this product's name is taken as the one
                        // added for it on Add.
                        var p = Parent.PartsList.FirstOrDefault(x => x.Id == null && x.Name == item.Name);
                        Parent.PartsList.Remove(p);
                    }

                    foreach (var i in Parent.ProductionProcesses)
                    {
                        // Each query is copied with ToArray before removing, because changing a
                        // collection while enumerating it would throw.
                        foreach (var j in i.Processes.Where(x => x.Product == item).ToArray())
                        { i.Processes.Remove(j); }

                        if (i.Products.Contains(item))
                        { i.Products.Remove(item); }
                    }

                    foreach (var i in Parent.StationActivities.Where(x => x.Product == item).ToArray())
                    { Parent.StationActivities.Remove(i); }

                    foreach (var i in Parent.TransportActivities.Where(x => x.Product == item).ToArray())
                    { Parent.TransportActivities.Remove(i); }

                    foreach (var i in Parent.RenderingCondition.ProductionSchedules)
                    {
                        foreach (var j in i.Goals.Where(x => x.Product == item).ToArray())
                        { i.Goals.Remove(j); }

                        foreach (var j in i.Orders.Where(x => x.Product == item).ToArray())
                        { i.Orders.Remove(j); }
                    }

                    foreach (var i in Parent.RenderingCondition.StationStatus)
                    {
                        foreach (var j in i.Inventories.Where(x => x.Product == item).ToArray())
                        { i.Inventories.Remove(j); }
                    }

                    // The product is flagged invalid only after all its references are gone, so
                    // other code can tell a removed product apart from a live one.
                    item.IsValid = false;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                {
                    // Reset carries no OldItems, so the product-derived parts are found by their
                    // null Id and each part's product is flagged invalid.
                    var p = Parent.PartsList.Where(x => x.Id == null).ToArray();
                    foreach (var i in p)
                    { Parent.PartsList.Remove(i); i.product.IsValid = false; }
                }

                foreach (var i in Parent.ProductionProcesses)
                { i.Products.Clear(); }

                // With every product gone, filtering on a non-null Product catches every activity
                // and inventory that depended on one. Goals and orders are simply cleared.
                foreach (var i in Parent.StationActivities.Where(x => x.Product != null).ToArray())
                { Parent.StationActivities.Remove(i); }

                foreach (var i in Parent.TransportActivities.Where(x => x.Product != null).ToArray())
                { Parent.TransportActivities.Remove(i); }

                foreach (var i in Parent.RenderingCondition.ProductionSchedules)
                {
                    i.Goals.Clear();
                    i.Orders.Clear();
                }

                foreach (var i in Parent.RenderingCondition.StationStatus)
                {
                    foreach (var j in i.Inventories.Where(x => x.Product != null).ToArray())
                    { i.Inventories.Remove(j); }
                }
            }
        }

        /// <summary>
        /// Walks each added worktime's times and compares their bounds.
        /// </summary>
        private void Worktimes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (Worktime item in e.NewItems)
                {
                    foreach (var time in item.Times)
                    {
                        if (time.Begin >= time.End)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks each added calendar's holidays and compares their dates, ignoring time of day.
        /// </summary>
        private void Calendars_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (Calendar item in e.NewItems)
                {
                    foreach (var holiday in item.Holidays)
                    {
                        if (holiday.Begin.Date >= holiday.End.Date)
                        {
                        }
                    }
                }
            }
        }

        private void WorkingHourGroups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Nothing is synchronized while the parent project is loading, so groups read from
            // JSON do not add worktimes or calendars or touch assignments.
            if (Parent.OnDeserializing)
            { return; }

            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (WorkingHourGroup item in e.NewItems)
                {
                    // Adding a group also registers its worktime and calendar in the masters when
                    // they are not already listed, so a group never points at an entry that is
                    // missing from these lists.
                    if (item.Worktime != null && !Worktimes.Contains(item.Worktime))
                    {
                        Worktimes.Add(item.Worktime);
                    }

                    if (item.Calendar != null && !Calendars.Contains(item.Calendar))
                    {
                        Calendars.Add(item.Calendar);
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (WorkingHourGroup item in e.OldItems)
                {
                    // The index is reset to -1, the unassigned value, and the removed group is
                    // then dropped from every station and transport activity assignment.
                    item.Index = -1;

                    foreach (var i in Parent.StationActivities.Where(x => x.Assignments.Count > 0))
                    { i.Assignments.Remove(item); }

                    foreach (var i in Parent.TransportActivities.Where(x => x.Assignments.Count > 0))
                    { i.Assignments.Remove(item); }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A reset gives no list of removed groups, so every activity's assignments are
                // cleared.
                foreach (var i in Parent.StationActivities.Where(x => x.Assignments.Count > 0))
                { i.Assignments.Clear(); }

                foreach (var i in Parent.TransportActivities.Where(x => x.Assignments.Count > 0))
                { i.Assignments.Clear(); }
            }
        }
    }

    public sealed class Worktime
    {
        private string name;

        public string Name
        {
            get => name;
            // Values go through the validation helper, labelled "Worktime.Name", before they are
            // stored.
            set => name = value.ValidateNotNullorWhiteSpace(nameof(Worktime) + "." + nameof(Name));
        }

        [JsonProperty]
        public ObservableCollection<Time> Times { get; internal set; } = new ObservableCollection<Time>();

        [JsonConstructor]
        internal Worktime() { }

        public Worktime(string name)
        {
            Name = name;
        }
    }

    public sealed class Time
    {
        private DateTime begin;
        private DateTime end;

        /// <summary>
        /// Persisted as ticks. On load the value passes through Begin, so the normalization below
        /// also applies to deserialized times.
        /// </summary>
        [JsonProperty(nameof(Begin))]
        internal long BeginValue { get => Begin.Ticks; set => Begin = new DateTime(value); }
        [JsonIgnore]
        public DateTime Begin
        {
            get => begin;
            set
            {
                if (begin != value)
                {
                    // Keeps only the time of day and a day of 1 or 2 in January of year 1, and
                    // drops milliseconds. A Day of 15 at 08:30:45 is stored as Day 2 at 08:30:45,
                    // while a Day of 1 stays 1. Day 2 lets a time be placed on the following day.
                    begin = new DateTime(1, 1, (value.Day > 2 ? 2 : value.Day), value.Hour, value.Minute, value.Second);
                }
            }
        }

        [JsonProperty(nameof(End))]
        internal long EndValue { get => End.Ticks; set => End = new DateTime(value); }
        [JsonIgnore]
        public DateTime End
        {
            get => end;
            set
            {
                if (end != value)
                {
                    // Normalized the same way as Begin.
                    end = new DateTime(1, 1, (value.Day > 2 ? 2 : value.Day), value.Hour, value.Minute, value.Second);
                }
            }
        }

        public BehaviorOnTerminate BehaviorOnTerminate { get; set; }
    }

    public sealed class Calendar
    {
        private string name;

        public string Name
        {
            get => name;
            set => name = value.ValidateNotNullorWhiteSpace(nameof(Calendar) + "." + nameof(Name));
        }

        [JsonProperty]
        public ObservableCollection<Holiday> Holidays { get; internal set; } = new ObservableCollection<Holiday>();

        [JsonConstructor]
        internal Calendar() { }

        public Calendar(string name)
        {
            Name = name;
        }
    }

    public sealed class Holiday
    {
        /// <summary>
        /// Persisted as ticks like Time, but holidays keep the full DateTime without normalization.
        /// </summary>
        [JsonProperty(nameof(Begin))]
        internal long BeginValue { get => Begin.Ticks; set => Begin = new DateTime(value); }
        [JsonIgnore]
        public DateTime Begin { get; set; }

        [JsonProperty(nameof(End))]
        internal long EndValue { get => End.Ticks; set => End = new DateTime(value); }
        [JsonIgnore]
        public DateTime End { get; set; }

        public BehaviorOnTerminate BehaviorOnTerminate { get; set; }

        public int Periodicity { get; set; }
    }

    public sealed class WorkingHourGroup
    {
        private string name;

        public string Name
        {
            get => name;
            set => name = value.ValidateNotNullorWhiteSpace(nameof(WorkingHourGroup) + "." + nameof(Name));
        }

        /// <summary>
        /// Worktime and calendar are written as integer indexes, not as objects.
        /// </summary>
        [JsonProperty(nameof(Worktime))]
        internal int WorktimeIndex { get; set; }
        [JsonProperty(nameof(Calendar))]
        internal int CalendarIndex { get; set; }
        [JsonProperty(nameof(Parent))]
        internal int ParentIndex
        {
            // Writes the parent group's Index when a parent is attached. Otherwise it writes the
            // index read from JSON, which is -1 when none was set.
            get => Parent?.Index ?? parentIndex;
            set => parentIndex = value;
        }

        /// <summary>
        /// -1 means no index has been assigned. Masters sets it back to -1 when the group is
        /// removed.
        /// </summary>
        internal int Index = -1;
        private int parentIndex = -1;

        [JsonIgnore, EditRule(ReferOnly = true)]
        public Worktime Worktime { get; set; }
        [JsonIgnore, EditRule(ReferOnly = true)]
        public Calendar Calendar { get; set; }
        [JsonIgnore, EditRule(ReferOnly = true)]
        public WorkingHourGroup Parent { get; set; }

        [JsonConstructor]
        internal WorkingHourGroup() { }

        public WorkingHourGroup(string name)
        {
            Name = name;
        }
    }
}
