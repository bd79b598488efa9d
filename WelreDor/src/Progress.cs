/*
 * Tracks one running operation at a time for a progress bar bound to a ProgressBarManager.
 * InitProgress hands out a live Progress whose property changes the manager forwards under its own
 * property names. Disposing that Progress unhooks it and returns the manager to idle. A request
 * made while one is running gets a detached Progress whose updates reach no binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace WelreDor
{
    /// <summary>
    /// Provides Maintains, Facilitates monitoring of current progress, lock access for simulatenous requests, unsafe thread access is once current progress is called
    /// </summary>
    public partial class Progress : ObservableObject, IDisposable
    {
        /// <summary>
        /// When idle, the manager exposes neutral values, so bindings never see null.
        /// </summary>
        public class ProgressBarManager : ObservableObject
        {
            Progress currentProgress;
            /// <summary>
            /// Progress raises ProcessedValue, TotalValue and ProgressName, which match the
            /// manager's property names, so the manager can forward each name unchanged.
            /// </summary>
            private void PropertyChangedPassOn(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
                OnPropertyChanged(e.PropertyName);
            }
            private void AllPropertiesChanged()
            {
                OnPropertyChanged(nameof(IsProcessing));
                OnPropertyChanged(nameof(IsNotProcessing));
                OnPropertyChanged(nameof(ProgressName));
                OnPropertyChanged(nameof(ProcessedValue));
                OnPropertyChanged(nameof(TotalValue));
            }

            public Progress InitProgress(string name = "")
            {
                // The lock on the manager stops two callers from both seeing no current progress
                // and each creating one.
                lock (this)
                {
                    if (CurrentProgress == null)
                    {
                        //create progress and assign binding to progress bar manager            
                        CurrentProgress = new Progress(this)
                        {
                            ProgressName = name
                        };
                        // The subscription is what forwards updates made through the returned
                        // handle to the bound bar.
                        CurrentProgress.PropertyChanged += PropertyChangedPassOn;

                        AllPropertiesChanged();

                        //in case the progress handle is lost it can release itself
                        CurrentProgress.ReleaseAction = (Progress s) =>
                        {
                            //clear all binded references so that they do not keep the heap alive and get gc'ed
                            if (s.manager != null)
                            {
                                lock (s.manager)
                                {
                                    // The handler is removed before the reference is cleared, so the
                                    // finished Progress no longer raises events through the manager.
                                    if (s.manager.CurrentProgress == s)
                                    {
                                        s.manager.CurrentProgress.PropertyChanged -= s.manager.PropertyChangedPassOn;
                                        //also resets progressMgr
                                        s.manager.AllPropertiesChanged();
                                        //finally getting released with previous properties
                                        s.manager.CurrentProgress = null;
                                    }
                                }
                            }
                        };

                        // The caller owns this handle and must dispose it, or the manager stays
                        // busy and later requests get only detached progress objects.
                        return CurrentProgress;
                    }
                    else
                    {
                        //return invalid progress
                        return (new Progress(null));
                    }
                }
            }
            /// <summary>
            /// The setter raises every manager property, so IsProcessing and the values update on
            /// both start and release.
            /// </summary>
            private Progress CurrentProgress { get { return currentProgress; } set { currentProgress = value; AllPropertiesChanged(); } }

            public bool IsProcessing { get { return CurrentProgress != null; } }
            public bool IsNotProcessing { get { return CurrentProgress == null; } }

            //getter only properties (for NULLs)
            public string ProgressName { get { return CurrentProgress?.ProgressName ?? ""; }  }
            public int ProcessedValue { get { return CurrentProgress?.ProcessedValue ?? 0;  } }
            /// <summary>
            /// Idle reports a total of 1 rather than 0, which keeps a bound maximum above zero.
            /// </summary>
            public int TotalValue { get { return CurrentProgress?.TotalValue ?? 1; } }
        }

        /// <summary>
        /// Only a Progress made by InitProgress gets this action, so disposing a detached Progress
        /// does nothing.
        /// </summary>
        private Action<Progress> ReleaseAction;
        public void Dispose()
        {
            //call invalid for all bindings
            ReleaseAction?.Invoke(this);
        }

        /// <summary>
        /// Applies an update to this progress. With synchronized set, updates made from several
        /// worker threads run one at a time, so a step such as ProcessedValue++ is never lost.
        /// </summary>
        public void Invoke(Action<Progress> update, bool synchronized = false)
        {
            if (!synchronized)
            {
                update(this);
                return;
            }
            lock (this)
            {
                update(this);
            }
        }
        private ProgressBarManager manager;
        /// <summary>
        /// False for the detached objects returned while another operation holds the manager.
        /// </summary>
        public bool IsValid { get { return manager != null; } }

        /// <summary>
        /// The CommunityToolkit source generator turns these fields into public properties that
        /// raise PropertyChanged, which is why the class is partial.
        /// </summary>
        [ObservableProperty]
        int processedValue;
        [ObservableProperty]
        int totalValue = 1;
        [ObservableProperty]
        string progressName = "";

        /// <summary>
        /// The constructor is private, so outside code gets instances only through InitProgress.
        /// </summary>
        private Progress(ProgressBarManager manager)
        {
            this.manager = manager;
        }
    }
}
