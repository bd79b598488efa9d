/*
 * Opens an experiment file and exposes its sample spots to the UI as groups keyed by spot name.
 * LoadData runs on a worker thread: it reads the native analysis file next to the source file, or
 * builds and saves one from the raw data. It then rebuilds SampleSpotGroups and refreshes. The
 * filter handlers attached to SpotGroupViewSource read shared state (search text, name list, pass
 * ratio, value mode) to decide which groups stay visible. Saving writes the experiment to a given
 * path, also off the UI thread.
 */
using WeltaDor;
using System.Collections.ObjectModel;
using OpenCvSharp;
using System.IO;
using System.Windows;
using NumSharp;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelreDor.BindingModels;
using System.Reflection.Emit;
using System.Windows.Threading;
using Path = System.IO.Path;
using System.IO.Packaging;
using System.Resources;
using System.ComponentModel;
using System.Windows.Data;
using System.Text.RegularExpressions;

namespace WelreDor
{
    /// <summary>
    /// Defines the View Models for UI
    /// </summary>
    public partial class SPRiExperimentDataModel : ObservableObject
    {
        /// <summary>
        /// The source generator turns this field into the ValueModeMajor property. A change also
        /// raises notifications for ValueMode and ValueModeMinorVisible, so bindings that derive
        /// from the major mode refresh with it. The default is one of the entries in
        /// dataTypeMajorList.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor("ValueMode")]
        [NotifyPropertyChangedFor("ValueModeMinorVisible")]
        private string valueModeMajor = "Subtracted";

        /// <summary>
        /// Generates ValueModeMinor. A change re-notifies only ValueMode, because the visibility of
        /// the minor selector depends on the major mode alone. The default is one of the entries in
        /// dataTypeMinorList.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor("ValueMode")]
        private string valueModeMinor = "SpotAssosiation";

        [ObservableProperty]
        private string searchText = "";

        private string resultFilterText = string.Empty;

        private List<string> resultFilterTexts = new List<string>();

        public string LoadUrl { get; set; } = string.Empty;

        [ObservableProperty]
        private double groupPassRatio = 0.5;

        /// <summary>
        /// The clipboard comparison commands replace its Source with
        /// LastResultViewModel.Spots.Values, so any grid bound to this view shows the full spot set
        /// after those commands run.
        /// </summary>
        public CollectionViewSource SpotGroupViewSource { get; private set; } = new CollectionViewSource();

        [ObservableProperty]
        private ObservableCollection<SpotGroup> sampleSpotGroups = new ObservableCollection<SpotGroup>();

        /// <summary>
        /// Parses a spot's TimelineName. It is anchored at both ends and needs digits for every
        /// time field, so any other text fails and the spot is grouped as unspecified. Group 1 is
        /// the greedy name text before TBase and becomes the grouping key. Example:
        /// Name:runATBase:0Tstart:5TPeak:280TEnd:300TFin:400TReBase:500 gives the key runA.
        /// </summary>
        private Regex TimelineRegex = new Regex("^Name:(.*)TBase:(\\d+)Tstart:(\\d+)TPeak:(\\d+)TEnd:(\\d+)TFin:(\\d+)TReBase:(\\d+)$", RegexOptions.Compiled);

        /// <summary>
        /// Holds four calibration coefficients as a tuple and generates CalibrationParams, which
        /// also notifies CalibrationParamsStr. Each calibration path below overwrites it with the
        /// Coefficients of the GlycerolCalibrator it builds, so the initial values apply only until
        /// a calibration succeeds.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor("CalibrationParamsStr")]
        public (double, double, double, double) calibrationParams = (-0.21888259508908936, 993.2358732514829, -238.44744864536398, 0.10794519196607018);

        /// <summary>
        /// Passed to TrimMixtureList when the calibration curve is built from loaded references.
        /// The external-file and reference-folder calibrations set it to 1 after they build their
        /// calibrator.
        /// </summary>
        [ObservableProperty]
        private int calibrationPolynomialOrder = -1;

        /// <summary>
        /// Init-only. Each Progress call returns a scope that the commands dispose with using, so
        /// nested scopes open and close in stack order around the long steps.
        /// </summary>
        public Progress.ProgressBarManager ProgressBarManager { get; private init; } = new Progress.ProgressBarManager();

        [ObservableProperty]
        private double screeningSNR = 10d;

        [ObservableProperty]
        private double screeningRegenResidual = 0.5;

        [ObservableProperty]
        private double fittingMinQualityR = 0.9;

        [ObservableProperty]
        private double fittingMaxErrorChi = 0.4;

        [ObservableProperty]
        private double fittingMinpKD = 1d;

        [ObservableProperty]
        private double fittingMaxRmax = 500d;

        [ObservableProperty]
        private bool rejectNegativeRmax = true;

        private SampleFlowPhase selectedPhase = new SampleFlowPhase();

        private List<string> spotsNames = new List<string>();

        /// <summary>
        /// Has no body: all state comes from the field initializers above, and the calibration,
        /// drift and result objects used by the commands are reached through members of the other
        /// parts of this class.
        /// </summary>
        public SPRiExperimentDataModel()
        {
        }

        /// <summary>
        /// Static option lists for the two value-mode selectors. They are shared by every instance,
        /// and the default strings of valueModeMajor and valueModeMinor appear in them.
        /// </summary>
        private static ObservableCollection<string> dataTypeMajorList = new ObservableCollection<string>() { "Satellite", "Original", "Subtracted", "KD", "Z Score" };

        private static ObservableCollection<string> dataTypeMinorList = new ObservableCollection<string>() { "Baseline", "SpotAssosiation", "Dissosiation", "DissosiationRatio", "Regeneration", "RegenerationRatio" };

        private WeltaDor.SpriExperiment _experimentData;

        /// <summary>
        /// Backing delegate for the DataLoaded event, kept private so subscribers can only add or
        /// remove handlers.
        /// </summary>
        private Action dataLoaded;

        public event Action DataLoaded
        {
            add { dataLoaded += value; }
            remove { dataLoaded -= value; }
        }

        [ObservableProperty]
        private bool loadingInitiated;

        [ObservableProperty]
        private bool isLoaded;

        public string Id { get; set; }

        public int TotalCount { get; set; }

        private bool showPassedGpOnly = false;

        [ObservableProperty]
        private bool computeNoiseDeNoise;

        [ObservableProperty]
        private bool computeNoiseAUUnit;

        [ObservableProperty]
        private bool skipFittingValidation;

        private const int plotPixSize = 2840;
        private const int plotPixLMargin = 2;
        private const int plotPixRMargin = 2836;

        private double percentage;

        public List<AbstractBindingDataModel> FittingModelOptions =>
            AbstractBindingDataModel.AvaliableModels;

        public ObservableCollection<string> DataTypeMajorList
        {
            get { return dataTypeMajorList; }
        }

        public ObservableCollection<string> DataTypeMinorList
        {
            get { return dataTypeMinorList; }
        }

        /// <summary>
        /// The minor value mode only applies when the major mode is not KD.
        /// </summary>
        public bool ValueModeMinorVisible => ValueModeMajor != "KD";

        /// <summary>
        /// Reading gives "KD" alone or the major and minor modes joined. Setting only acts on "KD";
        /// any other value is ignored.
        /// </summary>
        public string ValueMode 
        { 
            get
            {
                return ValueModeMajor == "KD" ? "KD" : ValueModeMajor + ValueModeMinor;
            }
            set
            {
                if (value == "KD")
                {
                    ValueModeMajor = "KD";
                }
            }
        }

        private WeltaDor.SpriExperiment experimentData
        {
            get
            {
                return _experimentData;
            }
            set
            {
                _experimentData = value;
            }
        }


        /// <summary>
        /// LoadingInitiated is set on the calling thread before the work starts, so bindings can
        /// react at once. The returned task gives false only when the progress bar cannot be
        /// created; open failures still give true.
        /// </summary>
        public Task<bool> LoadData(string url)
        {
            LoadingInitiated = true;
            return Task.Run(() =>
            {
                using var loadingProgress = ProgressBarManager.InitProgress("Loading Experiment");
                if (!loadingProgress.IsValid)
                {
                    return false;
                }
                
                bool newData = false;
                try
                {
                    var fileInfo = new FileInfo(url);
                    // For a source file the last three characters of the name are replaced, so
                    // run.abc becomes run.sprianalysis in the same folder.
                    var workingPath = fileInfo.Extension == ".sprianalysis" ? fileInfo : new FileInfo(fileInfo.DirectoryName + @"\" + fileInfo.Name[..^3] + "sprianalysis");
                    var nativeFormatValid = false;
                    if (workingPath.Exists)
                    {
                        // A native file that fails to read is treated as absent, so the experiment
                        // is rebuilt from the source file below.
                        try
                        {
                            experimentData = WeltaDor.SpriExperiment.ReadData(workingPath.FullName, false);
                            nativeFormatValid = true;
                        }
                        catch
                        {

                        }
                    }
                    if (!nativeFormatValid)
                    {
                        // The rebuilt experiment is saved to the native path right away, so later
                        // loads take the faster native branch.
                        experimentData = new WeltaDor.SpriExperiment(url);
                        experimentData.SpriFileName = workingPath.FullName;
                        experimentData.SaveData(workingPath.FullName);
                        newData = true;
                        // If any phase name occurs more than once, each phase whose name occurs
                        // only once is excluded. For example, names A, A, B exclude B. If all
                        // names are unique, nothing is excluded. With no phases at all, Max throws
                        // and the outer catch reports an open failure.
                        var phaseGroups = experimentData.SampleFlowPhases.GroupBy(s => s.Name);
                        if (phaseGroups.Max(s => s.Count()) > 1)
                        {
                            foreach(var group in phaseGroups)
                            {
                                if (group.Count() == 1)
                                {
                                    group.First().ExcludeFromAnalysis = true;
                                }
                            }
                        }
                    }

                    // Only spots the user left marked valid are grouped. The list is cleared first
                    // so a reload does not duplicate groups, on the dispatcher because the grid's
                    // view of the list only accepts changes from the UI thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        SampleSpotGroups.Clear();
                        foreach (var group in experimentData.SampleSpots.Where(s => s.UserMarkValid).GroupBy(s => s.Name))
                        {
                            SampleSpotGroups.Add(new(group));
                        }
                    });
                    // The unit calibration properties are raised by hand because they depend on
                    // the newly loaded experiment.
                    OnPropertyChanged(nameof(UnitCalibrationMode));
                    OnPropertyChanged(nameof(UnitCalibrationIsAU));
                    OnPropertyChanged(nameof(UnitCalibrationIsRU));
                    OnPropertyChanged(nameof(UnitCalibrationIsDmRIU));
                    IsLoaded = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Spri File Open Faliure. Error: \n" + ex.Message);
                }
                if (newData)
                {
                    // For new data the major mode is set to Subtracted before refreshing, on a
                    // continuation that runs on a thread-pool thread.
                    Task.CompletedTask.ContinueWith(t =>
                    {
                        ValueModeMajor = "Subtracted";
                        SaveData(FileName);
                        RefreshData();
                    });
                }
                else
                {
                    RefreshData();
                }
                OnPropertyChanged(nameof(DisplayName));
                return true;
            });
        }

        public bool ShowPassedGpOnly
        {
            get { return showPassedGpOnly; }
            set
            {
                // The callback runs only when the new value differs from the current one. The
                // filter is always detached first, so toggling on twice never adds the handler
                // twice.
                SetProperty(ShowPassedGpOnly, value, v =>
                {
                    showPassedGpOnly = value;
                    // The view source is a UI object, so its handlers are changed on the
                    // dispatcher thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        SpotGroupViewSource.Filter -= SampleSpotsPassedFilter;
                        if (value)
                        {
                            SpotGroupViewSource.Filter += SampleSpotsPassedFilter;
                        }
                    });
                }, nameof(ShowPassedGpOnly));
            }
        }

        /// <summary>
        /// Returning without setting Accepted keeps the group visible. A group passes if any
        /// non-excluded phase has more passing spots than the expectation. With 4 spots and a ratio
        /// of 0.5 the expectation is 2, so 3 passing spots are needed.
        /// </summary>
        private void SampleSpotsPassedFilter(object sender, System.Windows.Data.FilterEventArgs e)
        { 
            if (e.Item is not IGrouping<string, SampleSpotDisplayModel> spotGroup)
            {
                e.Accepted = false;
                return;
            }

            var passExpectation = (int)(spotGroup.Count() * GroupPassRatio);
            foreach (var phase in SampleFlowPhases?.Where(s => !s.ExcludeFromAnalysis) ?? Enumerable.Empty<SampleFlowPhase>())
            {
                if (spotGroup.Count(new PhaseFilterCheck { phase = phase }.IsFilterPassed) > passExpectation)
                {
                    return;
                }
            }
            e.Accepted = false;
        }

        [RelayCommand]
        public void Search(string text)
        {
            resultFilterText = text;
            // Detaching before attaching keeps a single handler however often the search runs.
            SpotGroupViewSource.Filter -= SampleSpotFilter;
            SpotGroupViewSource.Filter += SampleSpotFilter;
            if (SpotGroupViewSource.Source is IEnumerable<IGrouping<string, SampleSpotDisplayModel>> itemSource && SampleFlowPhases != null)
            {
                // The count matches group keys only and multiplies by all phases, excluded ones
                // included. For example, 5 matching groups and 3 phases give 15.
                var groupCount = itemSource.Where(it => it.Key.Contains(text)).Count();
                TotalCount = groupCount * SampleFlowPhases.Count;
            }
        }

        /// <summary>
        /// The name list is read by SampleSpotFilter, so the view is refreshed to apply it.
        /// </summary>
        public void SpotsNamesFilter(List<string> names)
        {
            resultFilterTexts = names;
            SpotGroupViewSource.View.Refresh();
        }

        [RelayCommand]
        public void ClearFilter()
        {
            resultFilterText = "";
            resultFilterTexts = new List<string>();
            SearchText = "";
            SpotGroupViewSource.View.Refresh();
        }

        /// <summary>
        /// Text match checks the first spot of the group: name containing the text, exact plate
        /// position, or molecule CAS or Cat containing it.
        /// </summary>
        private void SampleSpotFilter(object sender, System.Windows.Data.FilterEventArgs e)
        {
            var spotGroup = e.Item as IGrouping<string, SampleSpotDisplayModel>;
            if (!e.Accepted)
            {
                return;
            }
            if (string.IsNullOrEmpty(resultFilterText))
            {
                e.Accepted = true;
            }
            else
            {
                var data = spotGroup.First();
                e.Accepted = data.Name.Contains(resultFilterText) || data.PlatePosition == resultFilterText || 
                   (data.Molecule != null && (data.Molecule.CAS.Contains(resultFilterText) 
                   || data.Molecule.Cat.Contains(resultFilterText)));
            }
            // A non-empty name list replaces the text-match result entirely rather than narrowing
            // it.
            if (resultFilterTexts.Count > 0)
            {
                e.Accepted = resultFilterTexts.Contains(spotGroup.First().Name);
            }
            // In KD mode a group stays only if some spot has a fitting result at its row and
            // column in any fitted kinetics set.
            if (ValueModeMajor == "KD" && e.Accepted)
            {
                e.Accepted &= spotGroup.Any(s => FittedKinetics.Any(u => u?.FittingResults?[s.Row]?[s.Col] != null));
            }
        }

        /// <summary>
        /// The progress handle is disposed in finally on the worker thread, so it closes whether or
        /// not the save throws.
        /// </summary>
        public Task SaveAsync(string url)
        {
            var saveProgress = ProgressBarManager.InitProgress("Saving Data");
            if (!saveProgress.IsValid)
            {
                MessageBox.Show("Error");
                saveProgress.Dispose();
                return Task.CompletedTask;
            }
            return Task.Run(() =>
            {
                try
                {
                    SaveData(url);
                }
                catch (Exception ex)
                {
                    // The message box is shown through the dispatcher because this code runs on a
                    // worker thread.
                    Application.Current.Dispatcher.Invoke(() => MessageBox.Show("Data Save Failure. Error: \n" + ex.Message));
                }
                finally
                {
                    saveProgress.Dispose();
                }
            });
        }

        /// <summary>
        /// An empty or omitted url returns without writing anything.
        /// </summary>
        public void SaveData(string url = "")
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            experimentData.SaveData(url);
        }

        public WeltaDor.CPUBasedProcessor GetDataAccessor()
        {
            return experimentData?.DataAccessor;
        }

        public string FileName => experimentData == null ? "" : experimentData.SpriFileName;

        public string DisplayName
        {
            get
            {
                return experimentData?.DisplayName ?? "";
            }
            set
            {
                // The change events are raised around the write so listeners see the old and new
                // names.
                OnPropertyChanging(nameof(DisplayName));
                experimentData.DisplayName = value;
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        /// <summary>
        /// Returns an empty sequence rather than null before any experiment is loaded.
        /// </summary>
        public IEnumerable<SampleSpotDisplayModel> GetSampleSpots()
        {
            if (experimentData != null)
            {
                return experimentData.SampleSpots;
            }
            return Enumerable.Empty<SampleSpotDisplayModel>();
        }
    }
}
