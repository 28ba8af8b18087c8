/*
 * Holds the inputs for a rendering run: parameters, production schedules with the index of the
 * selected one, and initial station statuses. CollectionChanged handlers keep the selected index
 * in range as schedules are added and removed. They also reject station statuses that lack a
 * station or repeat one already present.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json;

namespace TaldaZa.Models
{
    public sealed class RenderingCondition
    {
        internal Project Parent;

        [EditRule(EditBelowOnly = true)]
        public RenderingParameters RenderingParameters { get; set; }

        int productionScheduleIndex = -1;

        [EditRule(Ignore = true)]
        public int ProductionScheduleIndex
        {
            get { return productionScheduleIndex; }
            set
            {
                // Out-of-range values are ignored without error; with two schedules, setting 5 or
                // -1 leaves the index as it was, and while the list is empty no value is accepted.
                if (value > -1 && ProductionSchedules.Count > value)
                {
                    productionScheduleIndex = value;
                }
            }
        }

        [JsonProperty]
        [EditRule(EditBelowOnly = true)]
        public ObservableCollection<ProductionSchedule> ProductionSchedules { get; internal set; } = new ObservableCollection<ProductionSchedule>();

        [JsonProperty]
        [EditRule(EditBelowOnly = true)]
        public ObservableCollection<StationStatus> StationStatus { get; internal set; } = new ObservableCollection<StationStatus>();

        internal bool HasData => RenderingParameters != null || (ProductionSchedules.Count + StationStatus.Count > 0);

        internal RenderingCondition()
        {
            ProductionSchedules.CollectionChanged += ProductionSchedules_CollectionChanged;
            StationStatus.CollectionChanged += StationStatus_CollectionChanged;
        }

        void ProductionSchedules_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // The first schedule added selects index 0; later additions keep the current
                // choice.
                if (productionScheduleIndex == -1)
                {
                    productionScheduleIndex = 0;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // Any removal resets the selection to the first schedule; with three schedules and
                // index 2 selected, removing the one at 0 gives 0, not 1.
                productionScheduleIndex = ProductionSchedules.Count > 0 ? 0 : -1;
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                productionScheduleIndex = -1;
            }
        }

        void StationStatus_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var i in e.NewItems.Cast<StationStatus>())
                {
                    var t = "Invalid";
                    // Null items and items without a station reference keep the Invalid message
                    // and fall through to removal. Stations are matched by StationValue, which is
                    // the station's Id or the Id read from JSON.
                    if (i != null && i.StationValue != null)
                    {
                        // Check for duplicates
                        if (StationStatus.Count(x => x.StationValue == i.StationValue) == 1)
                        {
                            continue;
                        }
                        t = "Duplicated";
                    }

                    // Cancel
                    StationStatus.Remove(i);

                    // Error notification
                    throw new ArgumentException($"{t} station specified: {i?.Station?.Name}");
                }
            }
        }
    }
}
