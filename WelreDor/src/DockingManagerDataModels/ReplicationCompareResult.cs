/*
 * Groups per-compound replicate comparison entries in one collection, which also records the
 * source experiments with their flow phases, the sample name and the reproducibility results. Each
 * entry keeps median values and the spot results behind them. Its rating is the highest rating
 * among those spots, and setting the rating writes it to every spot. Entries subscribe to each
 * spot's PropertyChanged when Results is set and unsubscribe when disposed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeltaDor;
using WeltaDor.Chemistry;
using WelreDor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;

namespace WelreDor.DockingManagerDataModels
{
    public class ReplicationCompareResult : ObservableCollection<ReplicationCompareEntry>
    {
        public List<Tuple<SPRiExperimentDataModel, List<SampleFlowPhase>>> ComparedFrom { get; private init; } = new();
        public string SampleName { get; set; } = string.Empty;
        public ObservableCollection<string> AllPassedNames { get; private init; } = new();
        public IReadOnlyList<string> ReproducibilityCompareNameList { get; set; } = new List<string>();
        public ObservableCollection<ReproducabilityResultEntry> Reproducibilities { get; private init; } = new();
    }

    public partial class ReplicationCompareEntry : ObservableObject, IDisposable
    {
        public Molecule Molecule { get; init; }
        public int HitCount { get; init; }
        public int TotalCount { get; init; }
        public double PKonMedian { get; init; }
        public double PKoffMedian { get; init; }
        public double PKdMedian { get; init; }
        public double SignalMedian { get; init; }
        public double RegenResidual { get; init; }
        public double RMaxMedian { get; init; }

        /// <summary>
        /// The medians are stored as negative base-10 logarithms, and 0.1^p turns them back:
        /// PKdMedian 9 gives KD 1e-9.
        /// </summary>
        public double Kon => Math.Pow(0.1, PKonMedian);
        public double Koff => Math.Pow(0.1, PKoffMedian);
        public double KD => Math.Pow(0.1, PKdMedian);

        private IEnumerable<(SampleSpotDisplayModel, SampleSpotKineticsBase, SPRiExperimentDataModel, IEnumerable<SampleFlowPhase> refphases)> results = new List<(SampleSpotDisplayModel, SampleSpotKineticsBase, SPRiExperimentDataModel, IEnumerable<SampleFlowPhase> refphases)>();
        private PropertyChangedEventHandler RatingChangedHandler;
        public ReplicationCompareEntry()
        {
            // The handler reaches the entry only through a weak reference, so the spots'
            // subscriptions alone do not keep this entry alive.
            var re = new WeakReference(this);

            this.RatingChangedHandler = new PropertyChangedEventHandler((s, e) =>
                {
                    // Only rating changes on a spot are forwarded, re-raised as this entry's
                    // change so that bindings re-read the maximum.
                    if (e.PropertyName == nameof(UserMarkRating))
                    {
                        (re.Target as ReplicationCompareEntry)?.OnPropertyChanged(nameof(UserMarkRating));
                    }
                });
        }
        public IEnumerable<(SampleSpotDisplayModel, SampleSpotKineticsBase, SPRiExperimentDataModel, IEnumerable<SampleFlowPhase> refphases)> Results
        {
            get => results;
            init
            {
                this.results = value;

                // Results is init-only, so this is the only place spots get subscribed; Dispose
                // removes the same handler.
                if (value != null)
                    foreach (var res in value)
                    {
                        res.Item1.PropertyChanged += RatingChangedHandler;
                    }
            }
        }
        public string StructureGroup { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;

        public int UserMarkRating
        {
            // Empty Results give 0; otherwise the maximum is taken, so spots rated 1, 3 and 2 give
            // 3.
            get => !Results.Any() ? 0 : Results.Select(it => it.Item1.UserMarkRating).Max();
            set
            {
                OnPropertyChanging(nameof(UserMarkRating));

                foreach(var r in Results)
                {
                    // Spots already at the value are skipped; each changed spot raises its own
                    // event, which the handler forwards before the final notification below.
                    if (r.Item1.UserMarkRating != value) r.Item1.UserMarkRating = value;
                }

                OnPropertyChanged(nameof(UserMarkRating));
            }
        }

        /// <summary>
        /// Generates IncreaseRatingCommand; the step starts from the current maximum, so spots
        /// rated 1 and 3 both become 4.
        /// </summary>
        [RelayCommand]
        void IncreaseRating()
            => UserMarkRating += 1;

        /// <summary>
        /// Likewise from the maximum: spots rated 1 and 3 both become 2.
        /// </summary>
        [RelayCommand]
        void ReduceRating()
            => UserMarkRating -= 1;


        #region - Dispose Pattern implementation -

        private bool disposedValue;

        /// <summary>
        /// Only the first call does any work; disposing detaches the handler from every spot so
        /// that they stop notifying this entry.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if(this.Results != null)
                    foreach (var res in this.Results)
                    {
                        res.Item1.PropertyChanged -= RatingChangedHandler;
                    }
                }

                disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
