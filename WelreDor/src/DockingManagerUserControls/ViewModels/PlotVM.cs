/*
 * Holds the plotting panel's display options as observable fields and turns a change to any field
 * marked RefreshPlot into an UpdatePlotEvent so the view can redraw. The CommunityToolkit source
 * generator creates public properties from the private fields. Groups of radio-button style bool
 * properties each read and write one underlying option (legend position, marker level, unit), and
 * NotifyPropertyChangedFor keeps those bools in step with it. PlottingOptions packs the current
 * choices into a fresh options object for the plotter. The spot list part has three commands: one
 * toggles the list's visibility, one flags the selected spot for drift correction, and RenameSpots
 * edits the selected spot's name through a text dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeltaDor;
using WeltaDor.Plotter;
using ScottPlot;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace WelreDor.DockingManagerUserControls.ViewModels
{
    public partial class PlotVM : ObservableObject
    {

        /// <summary>
        /// Toggling this also re-raises change notifications for DataPlotOriginalVisibility and
        /// DataPlotSpan, which are computed from it.
        /// </summary>
        [ObservableProperty]
        [RefreshPlot]
        [NotifyPropertyChangedFor(nameof(DataPlotOriginalVisibility), nameof(DataPlotSpan))]
        private bool originalDisplayedIsChecked;

        [ObservableProperty]
        [RefreshPlot]
        private bool croppedDisplayedIsChecked = true;

        [ObservableProperty]
        [RefreshPlot]
        private bool overlapDisplayedIsChecked = true;

        /// <summary>
        /// Nullable: null means no legend, which is the state NoLegendIsChecked reads and writes.
        /// Whenever this changes, the five legend bools below are re-notified.
        /// </summary>
        [ObservableProperty]
        [RefreshPlot]
        [NotifyPropertyChangedFor(nameof(UpperLeftIsChecked), nameof(UpperRightIsChecked), nameof(LowerLeftIsChecked), nameof(LowerRightIsChecked), nameof(NoLegendIsChecked))]
        private Alignment? legendPosition = ScottPlot.Alignment.UpperRight;

        /// <summary>
        /// Changing the level re-notifies the five MarkerLevel bools, so exactly one of them reads
        /// true.
        /// </summary>
        [ObservableProperty]
        [RefreshPlot]
        [NotifyPropertyChangedFor(nameof(MarkerLevelNone), nameof(MarkerLevelInjection), nameof(MarkerLevelInjectionAndPeak), nameof(MarkerLevelAllTimePoints), nameof(MarkerLevelAll))]
        private PlottingOptions.MarkerLevel timePointMarkerLevel = PlottingOptions.MarkerLevel.injectionAndPeak;

        [ObservableProperty]
        [RefreshPlot]
        private UnitMode plottingUnit = UnitMode.delta_mRIU;

        [ObservableProperty]
        [RefreshPlot]
        private bool markLineDisplayedIsChecked = true;

        [ObservableProperty]
        [RefreshPlot]
        private bool tearCurves = true;

        [ObservableProperty]
        [RefreshPlot]
        private bool denoiseCurves = true;

        [ObservableProperty]
        [RefreshPlot]
        private bool correctBaseline = true;

        public PlottingOptions PlottingOptions
        {
            get
            {
                // Builds a new object on every read, so callers get a snapshot, and later changes
                // here don't reach an object already handed out. The original, cropped, mark-line
                // and STD toggles are not copied into it.
                return new PlottingOptions()
                {
                    OverlayPhases = OverlapDisplayedIsChecked,
                    LegendPosition = LegendPosition,
                    PlottingUnit = PlottingUnit,
                    TearCurves = TearCurves,
                    DenoiseCurves = DenoiseCurves,
                    CorrectBaseline = CorrectBaseline,
                    TimePointMarkerLevel = TimePointMarkerLevel,
                    EnableTimelineEditing = EnableTimeLineEditing,
                };
            }
        }

        public Visibility DataPlotOriginalVisibility
        {
            get
            {
                if (OriginalDisplayedIsChecked == false)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public int DataPlotSpan
        {
            get
            {
                // Returns 2 while the original plot is collapsed and 1 while it is shown. The
                // notification on originalDisplayedIsChecked re-raises this on each toggle.
                if (OriginalDisplayedIsChecked == false)
                    return 2;
                return 1;
            }
        }
        public bool UpperLeftIsChecked
        {
            get
            {
                return LegendPosition == ScottPlot.Alignment.UpperLeft;
            }
            set
            {
                // Only a true write acts. When one radio button is unchecked because another is
                // checked, its false write doesn't undo the position the other one set.
                if (value)
                    LegendPosition = ScottPlot.Alignment.UpperLeft;
            }
        }
        public bool UpperRightIsChecked
        {
            get
            {
                return LegendPosition == ScottPlot.Alignment.UpperRight;
            }
            set
            {
                if (value)
                    LegendPosition = ScottPlot.Alignment.UpperRight;
            }
        }
        public bool LowerLeftIsChecked
        {
            get
            {
                return LegendPosition == ScottPlot.Alignment.LowerLeft;
            }
            set
            {
                if (value)
                    LegendPosition = ScottPlot.Alignment.LowerLeft;
            }
        }
        public bool LowerRightIsChecked
        {
            get
            {
                return LegendPosition == ScottPlot.Alignment.LowerRight;
            }
            set
            {
                if (value)
                    LegendPosition = ScottPlot.Alignment.LowerRight;
            }
        }
        public bool NoLegendIsChecked
        {
            get
            {
                return LegendPosition == null;
            }
            set
            {
                // Setting true stores null, which reaches the plotter as LegendPosition in
                // PlottingOptions.
                if (value)
                    LegendPosition = null;
            }
        }
        public bool MarkerLevelNone
        {
            get
            {
                return TimePointMarkerLevel == PlottingOptions.MarkerLevel.none;
            }
            set
            {
                // Only a true write selects the none level, so a button being unchecked leaves
                // the level alone. The other four marker setters behave the same way.
                if (value)
                    TimePointMarkerLevel = PlottingOptions.MarkerLevel.none;
            }
        }
        public bool MarkerLevelInjection
        {
            get
            {
                return TimePointMarkerLevel == PlottingOptions.MarkerLevel.injection;
            }
            set
            {
                if (value)
                    TimePointMarkerLevel = PlottingOptions.MarkerLevel.injection;
            }
        }
        public bool MarkerLevelInjectionAndPeak
        {
            get
            {
                return TimePointMarkerLevel == PlottingOptions.MarkerLevel.injectionAndPeak;
            }
            set
            {
                if (value)
                    TimePointMarkerLevel = PlottingOptions.MarkerLevel.injectionAndPeak;
            }
        }
        public bool MarkerLevelAllTimePoints
        {
            get
            {
                return TimePointMarkerLevel == PlottingOptions.MarkerLevel.allTimepoints;
            }
            set
            {
                if (value)
                    TimePointMarkerLevel = PlottingOptions.MarkerLevel.allTimepoints;
            }
        }
        public bool MarkerLevelAll
        {
            get
            {
                return TimePointMarkerLevel == PlottingOptions.MarkerLevel.all;
            }
            set
            {
                if (value)
                    TimePointMarkerLevel = PlottingOptions.MarkerLevel.all;
            }
        }
        public bool IsUnitAU
        {
            get
            {
                return PlottingUnit == UnitMode.delta_AU;
            }
            set
            {
                // As with the legend bools, a false write is ignored, so the unit changes only
                // when a button is picked.
                if (value == true)
                    PlottingUnit = UnitMode.delta_AU;
            }
        }
        public bool IsUnitRU
        {
            get
            {
                return PlottingUnit == UnitMode.RU;
            }
            set
            {
                if (value == true)
                    PlottingUnit = UnitMode.RU;
            }
        }
        public bool IsUnitdmRIU
        {
            get
            {
                return PlottingUnit == UnitMode.delta_mRIU;
            }
            set
            {
                if (value == true)
                    PlottingUnit = UnitMode.delta_mRIU;
            }
        }

        [ObservableProperty]
        [RefreshPlot]
        private bool enableTimeLineEditing;

        /// <summary>
        /// Has no RefreshPlot attribute, so changing it raises PropertyChanged but never
        /// UpdatePlotEvent.
        /// </summary>
        [ObservableProperty]
        private bool sTDDisplayedIsChecked;

        public event EventHandler<BoolEventArgs> DisplayedChanged;

        /// <summary>
        /// Raised by PlotVM_PropertyChanged whenever a property backed by a RefreshPlot field
        /// changes.
        /// </summary>
        public event EventHandler UpdatePlotEvent;

        public event EventHandler SavePhasesEvent;

        public PlotVM()
        {
            // Subscribing to its own PropertyChanged is what ties the RefreshPlot attributes to
            // UpdatePlotEvent. Field initial values raise no PropertyChanged, so the defaults
            // never trigger a redraw by themselves.
            this.PropertyChanged += PlotVM_PropertyChanged;

        }

        private void PlotVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Maps the changed property name back to its generated backing field with a
            // case-insensitive lookup of private instance fields; for example, CorrectBaseline
            // finds correctBaseline. Computed properties such as UpperRightIsChecked have no
            // field, so for them the lookup returns null.
            var field = thisType.GetField(e.PropertyName, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Only fields carrying RefreshPlot trigger a redraw. Picking a legend position raises
            // PropertyChanged for LegendPosition and for the five bools, but only legendPosition
            // has the attribute, so a single UpdatePlotEvent results.
            if (field?.GetCustomAttribute<RefreshPlotAttribute>() != null)
                UpdatePlotEvent(this, e);
        }


        /// <summary>
        /// Cached Type used for the reflection lookup on every property change.
        /// </summary>
        static Type thisType = typeof(PlotVM);

        /// <summary>
        /// Starts collapsed, which matches the initial "&lt;" text of exSingleSpotText.
        /// </summary>
        [ObservableProperty]
        private Visibility listViewVisibility = Visibility.Collapsed;

        [ObservableProperty]
        private ObservableCollection<SampleSpotDisplayModel> spotsListViewItems = new();

        [ObservableProperty]
        private string exSingleSpotText = "<";

        [ObservableProperty]
        private SampleSpotDisplayModel spotListViewSelectedItem;


        [RelayCommand]
        private void ExSingleSpot()
        {
            // Toggles the list and keeps the button text in step: ">" while the list is shown, "<"
            // while it is hidden.
            if (ListViewVisibility == Visibility.Visible)
            {
                ListViewVisibility = Visibility.Collapsed;
                ExSingleSpotText = "<";
            }
            else
            {
                ListViewVisibility = Visibility.Visible;
                ExSingleSpotText = ">";
            }
        }

        [RelayCommand]
        private void SetAsDriftReference()
        {
            // Sets the flag on the selected spot only; the flags of other spots are left as they
            // are.
            if (SpotListViewSelectedItem == null)
                return;
            SpotListViewSelectedItem.UseForDriftCorrection = true;
        }


        //Refer to https://www.c-sharpcorner.com/UploadFile/mahesh/wpf-listview-with-gridview/
        [RelayCommand]
        private void RenameSpots(string renameType = "")
        {
            if (SpotListViewSelectedItem == null)
                return;
            string renameResult = null;
            ICollectionView view = System.Windows.Data.CollectionViewSource.GetDefaultView(SpotsListViewItems);

            // The command parameter chooses the mode after lowercasing, so "Prefix" and "PREFIX"
            // both match. Any other text, including the empty default, takes the full-rename
            // branch.
            switch (renameType.ToLower())
            {
                case "prefix":
                    renameResult = TextDialog.Ask("Add Prefix To Selected Spot Names:", null);
                    // A null answer from the dialog leaves the name untouched; the postfix and
                    // full-rename branches do the same.
                    if (renameResult != null)
                    {
                        // For example, the name A1 with the answer x_ becomes x_A1.
                        SpotListViewSelectedItem.Name = renameResult + SpotListViewSelectedItem.Name;
                        view.Refresh();
                    }
                    break;
                case "postfix":
                    renameResult = TextDialog.Ask("Add Postfix To Selected Spot Names:", null);
                    if (renameResult != null)
                    {
                        // For example, A1 with the answer _r becomes A1_r.
                        SpotListViewSelectedItem.Name += renameResult;
                        view.Refresh();
                    }
                    break;
                default:
                    renameResult = TextDialog.Ask("Rename Spot Names:", null);
                    if (renameResult != null)
                    {
                        // Replaces the whole name with the dialog's answer.
                        SpotListViewSelectedItem.Name = renameResult;
                        view.Refresh();
                    }
                    break;
            }
        }
    }
}
