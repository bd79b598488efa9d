/*
 * Wraps a keyed set of sample spots as one observable group. The copying constructor subscribes
 * one shared handler to every spot, so a rating change on any spot is announced again as the
 * group's own UserMarkRating change. Validity is summarized across all spots, while the rating is
 * read from the first spot and written to all of them. The generated commands step the rating by
 * one, and Dispose unsubscribes the handler.
 */
namespace WelreDor
{
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using WeltaDor;
    using System.Collections;
    using System.Diagnostics.CodeAnalysis;

    public partial class SpotGroup : ObservableObject, IGrouping<string, SampleSpotDisplayModel>, IDisposable
    {
        #region Fields

        [ObservableProperty]
        string key = string.Empty;

        private bool disposedValue;

        private List<SampleSpotDisplayModel> spots = new List<SampleSpotDisplayModel>();
        private PropertyChangedEventHandler changedHandeller;

        #endregion

        #region Lifecycle

        public SpotGroup() : base()
        {
            // The handler acts only while the weak reference still points to a live group, and
            // relays only rating changes, never other spot properties.
            var re = new WeakReference(this);
            this.changedHandeller = (s, e) =>
            {
                if (re.Target is SpotGroup @this)
                {
                    if (e.PropertyName == nameof(@this.UserMarkRating))
                    {
                        @this.OnPropertyChanged(nameof(@this.UserMarkRating));
                    }
                }
            };
        }

        public SpotGroup(IGrouping<string, SampleSpotDisplayModel> val) : this()
        {
            this.Key = val.Key;
            // Spots keep the source grouping's order, so the first one yielded here decides the
            // rating that is read.
            foreach (var s in val)
            {
                spots.Add(s);
                s.PropertyChanged += changedHandeller;
            }

        }

        #endregion

        #region Properties

        public bool? UserMarkValid
        {
            // An empty group yields true, because All is true when there are no items.
            get => spots.All(s => s.UserMarkValid) ? true :
                spots.All(s => !s.UserMarkValid) ? false : null;
        }

        public int UserMarkRating
        {
            get
            {
                if (spots.Count > 0)
                {
                    // Assumes the spots share one rating; ratings 2 and 3 would report 2.
                    return spots[0].UserMarkRating;
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                OnPropertyChanging(nameof(this.UserMarkRating));
                // Each spot's change also reaches the forwarded handler, so listeners may see one
                // rating notification per spot plus the final one below.
                foreach (var s in this)
                {
                    s.UserMarkRating = value;
                }
                OnPropertyChanged(nameof(this.UserMarkRating));
            }
        }

        #endregion

        #region Methods

        #region IEnumerator<SampleSpotDisplayModel>

        public IEnumerator<SampleSpotDisplayModel> GetEnumerator()
        {
            return ((IEnumerable<SampleSpotDisplayModel>)spots).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return spots.GetEnumerator();
        }

        #endregion

        #region IDisposable

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    foreach (var s in spots)
                    {
                        s.PropertyChanged -= changedHandeller;
                    }
                }

                // After disposal the list is null, so enumeration and both properties must no
                // longer be used.
                spots = null;
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion


        /// <summary>
        /// RelayCommand generates ReduceRatingCommand for binding.
        /// </summary>
        [RelayCommand]
        private void ReduceRating()
        {
            // Lowering stops at -1: from -1 nothing changes, while 0 becomes -1 with UserMarkValid
            // notifications around the write.
            var result = UserMarkRating;
            if (result == 0)
            {
                OnPropertyChanging(nameof(this.UserMarkValid));
            }
            if (result != -1)
            {
                UserMarkRating = result - 1;
            }
            if (result == 0)
            {
                OnPropertyChanged(nameof(this.UserMarkValid));
            }
        }

        [RelayCommand]
        private void IncreaseRating()
        {
            // There is no upper limit; -1 becomes 0 with UserMarkValid notifications around the
            // write, while 2 simply becomes 3.
            var result = UserMarkRating;
            if (result == -1)
            {
                OnPropertyChanging(nameof(this.UserMarkValid));
            }
            UserMarkRating = result + 1;
            if (result == -1)
            {
                OnPropertyChanged(nameof(this.UserMarkValid));
            }
        }

        #endregion
    }
}
