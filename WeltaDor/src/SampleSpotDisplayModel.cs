/*
 * Extends the spot record with what the plate grid binds to: a filter readout, a kinetics model,
 * cached readouts, and selection and drift-correction flags. Most readout and kinetic values are
 * read-through properties of the current filterReadOut and kinetics objects, so replacing either
 * object has to be followed by change notices. The filterReadOut setter raises these itself, while
 * NotifyKineticsChanged must be called after kinetics changes. A spot list can be loaded from an
 * XML entry in a zip archive. An extension method builds a full grid of new spots and registers
 * each one in the matrix's accessor array.
 */
using WeltaDor.Chemistry;
using WeltaDor.ReportGeneration;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace WeltaDor
{
    /// <summary>
    /// Bindable specialization of <see cref="SampleSpot"/> for wells, adding filter readouts,
    /// cached scalar readouts (<c>Measure0</c>, <c>MinDIDPos</c>), UI selection state,
    /// a drift correction marker and kinetics delegates.
    /// This model is the primary data-binding target for the plate grid view.
    /// </summary>
    public class SampleSpotDisplayModel : SampleSpot, ISampleSpotKinetics
    {
        /// <summary>
        /// Reads the SpotDefinitions.xml entry of the archive and deserializes it as a spot list.
        /// Any exception, including a missing file or entry, is caught and returns null.
        /// </summary>
        public static List<SampleSpotDisplayModel> ExtractFromZip(string zipFileName)
        {
            try
            {
                using (var zip = System.IO.Compression.ZipFile.OpenRead(zipFileName))
                using (System.IO.Stream fileInZip = zip.GetEntry("SpotDefinitions.xml").Open())
                {
                    System.Xml.Serialization.XmlSerializer xmlSerializer =
                        new System.Xml.Serialization.XmlSerializer(typeof(List<SampleSpotDisplayModel>));
                    // Members marked XmlIgnore, such as the filter readout and kinetics, are not
                    // read from the XML and keep their initial values.
                    return xmlSerializer.Deserialize(fileInZip) as List<SampleSpotDisplayModel>;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Initializes a new <see cref="SampleSpotDisplayModel"/> at default grid coordinates (-1, -1).
        /// </summary>
        public SampleSpotDisplayModel() : this(-1, -1) { }

        // Backing fields for filter read-out and cached scalars.
        [XmlIgnore]
        public SampleSpotFilterReadOut _filterReadOut = SampleSpotFilterReadOut.dummy;
        private double _Measure0;
        private double _MinDIDPos;

        /// <summary>
        /// Initializes a new <see cref="SampleSpotDisplayModel"/> at specified grid coordinates.
        /// </summary>
        /// <param name="row">The zero-based row index in the plate grid.</param>
        /// <param name="col">The zero-based column index in the plate grid.</param>
        public SampleSpotDisplayModel(int row, int col) : base(row, col)
        {
        }

        public Molecule Molecule { get; set; }

        /// <summary>
        /// Cached scalar readout.
        /// </summary>
        [XmlIgnore]
        public double Measure0
        {
            get { return _Measure0; }
            set { _Measure0 = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Cached DID position readout.
        /// </summary>
        [XmlIgnore]
        public double MinDIDPos
        {
            get { return _MinDIDPos; }
            set { _MinDIDPos = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Filter measurement results including assoc/dissoc readouts and
        /// QC metrics. Setter raises dependent <see cref="INotifyPropertyChanged"/> events
        /// (<c>IsFilterPassed</c>, <c>BaselineSkewnessK</c>, <c>AssosiationReadOut</c>, etc.).
        /// </summary>
        [XmlIgnore]
        public SampleSpotFilterReadOut filterReadOut
        {
            get { return _filterReadOut; }
            set
            {
                // Several readout properties read straight from this object, so each is notified
                // by name after the swap.
                _filterReadOut = value;
                NotifyPropertyChanged(nameof(IsFilterPassed));
                NotifyPropertyChanged("BaselineSkewnessK");
                NotifyPropertyChanged("BaselineResidualSD");
                NotifyPropertyChanged("IsBaselineDrifting");
                NotifyPropertyChanged(nameof(AssosiationReadOut));
                NotifyPropertyChanged("AssosiationPlatoed");
                NotifyPropertyChanged(nameof(DissosiationReadOut));
                NotifyPropertyChanged(nameof(DissosiationRatio));
                NotifyPropertyChanged(nameof(RegenerationReadOut));
                NotifyPropertyChanged(nameof(RegenerationRatio));
            }
        }


        private void NotifyFilterChanged()
        {
            return;
        }

        /// <summary>
        /// Raises state change propagation manually after updating kinetics
        /// </summary>
        public void NotifyKineticsChanged()
        {
            // Call this after replacing or refitting kinetics. These properties read through it
            // and raise no notice on their own.
            NotifyPropertyChanged(nameof(IsFittingSuccessful));
            NotifyPropertyChanged(nameof(RMax));
            NotifyPropertyChanged(nameof(PKD));
            NotifyPropertyChanged(nameof(KD));
        }


        /// <summary>
        /// Starts as the shared dummy instance rather than null. It is excluded from XML, so spots
        /// loaded from an archive also start with it.
        /// </summary>
        [XmlIgnore]
        public SampleSpotKineticsBase kinetics = SampleSpotKineticsBase.dummy;

        /// <summary>
        /// Enumerates the plots of the linked kinetics model.
        /// </summary>
        /// <returns>The plots provided by the kinetics model.</returns>
        public IEnumerable<ScottPlot.Plot> GetPlots()
        {
            return kinetics.GetPlots();
        }

        private string _FilterMessage = string.Empty;
        public event EventHandler<bool> IsSelectedChanged;
        [XmlIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // An equal value returns early, so repeating a selection raises no notice.
                if (_isSelected == value)
                    return;
                _isSelected = value;
                NotifyPropertyChanged(nameof(IsSelected));
                IsSelectedChanged?.Invoke(this, value);
            }
        }

        public bool UseForDriftCorrection
        {
            get => _useForDriftCorrection;
            set
            {
                // Raises a notice on every write, even when the value is unchanged.
                _useForDriftCorrection = value;
                NotifyPropertyChanged();
            }
        }

        public bool Valid
        {
            get
            {
                // A spot counts as valid only when it passed the filter and is also user-marked
                // valid.
                return IsFilterPassed && UserMarkValid;
            }
        }

        // Concrete state variables
        private bool _isSelected;
        private bool _useForDriftCorrection;
        private bool _IsFilterPassed;

        /// <summary>
        /// Whether the spot passed the filter.
        /// </summary>
        public bool IsFilterPassed
        {
            get { return _IsFilterPassed; }
            set
            {
                // The change check keeps repeated writes from raising notices.
                if (value != _IsFilterPassed)
                {
                    _IsFilterPassed = value;
                    NotifyPropertyChanged(nameof(IsFilterPassed));
                }
            }
        }

        /// <summary>
        /// Free-text message describing why the spot failed filtering.
        /// </summary>
        public string FilterMessage
        {
            get { return _FilterMessage; }
            set { _FilterMessage = value; NotifyPropertyChanged(nameof(FilterMessage)); }
        }

        /// <summary>
        /// Delegate to the kinetics's kon1
        /// </summary>
        [XmlIgnore]
        public float KOn1
        {
            get
            {
                // The type must match exactly, so a subclass of SampleSpotKinetics or a null
                // kinetics gives NaN.
                if (kinetics?.GetType() == typeof(SampleSpotKinetics))
                    return ((SampleSpotKinetics)kinetics).KOn1;
                return float.NaN;
            }
        }
        /// <summary>
        /// Delegate to the kinetics's koff1
        /// </summary>
        [XmlIgnore]
        public float KOff1
        {
            get
            {
                // Uses the same exact-type check as KOn1; any other kinetics type gives NaN.
                if (kinetics?.GetType() == typeof(SampleSpotKinetics))
                    return ((SampleSpotKinetics)kinetics).KOff1;
                return float.NaN;
            }
        }


        /// <summary>
        /// Proxy to the corresponding field of the source filterReadOut
        /// </summary>
        public double AssosiationReadOut => filterReadOut.AssosiationReadOut;
        /// <summary>
        /// Straight use of the plain readout among either adjusted or plain ones
        /// </summary>
        public double AssosiationReadOutPlain => filterReadOut.Original.PeakValue;
        /// <summary>
        /// Proxy to the corresponding field of the source filterReadOut
        /// </summary>
        public double DissosiationReadOut => filterReadOut.DissosiationReadOut;
        /// <summary>
        /// Proxy to the corresponding field of the source filterReadOut
        /// </summary>
        public double RegenerationReadOut => filterReadOut.RegenerationReadOut;

        /// <summary>
        /// Declared to have the ISampleSpotKinetics fulfilled. 
        /// All members of this specialized type are concealed as delegates to the kinetics
        /// </summary>
        public bool IsFittingSuccessful => kinetics.IsFittingSuccessful;
        /// <summary>
        /// These values are read straight from the current kinetics object. Bound views learn of
        /// new values only when NotifyKineticsChanged is called.
        /// </summary>
        public float KD => kinetics.KD;
        public float RMax => kinetics.RMax;
        public float PKD => kinetics.PKD;
        public string Discription => kinetics.Discription;

        // Names the compare and report views read, for members above and in SampleSpot.
        public SampleSpotKineticsBase Kinetics => kinetics;
        public float PKd => PKD;
        public float rMax => RMax;
        public float signal => kinetics.Signal;
        /// <summary>
        /// The regeneration residual of the fit.
        /// </summary>
        public float bulkEffect => kinetics.Regeneration;
        /// <summary>
        /// A good spot passed the filter and is marked valid by the user.
        /// </summary>
        public bool IsGood => Valid;
        /// <summary>
        /// The user-set radius ratio (RatioRadius); it is fit when set, NaN otherwise.
        /// </summary>
        public double UserMarkRadius => RatioRadius;
        public bool UserMarkRadiusFit => !double.IsNaN(RatioRadius);
        /// <summary>
        /// pKon and pKoff of the first binding site; NaN unless kinetics is a SampleSpotKinetics,
        /// as for KOn1.
        /// </summary>
        public float PKon => kinetics?.GetType() == typeof(SampleSpotKinetics) ? ((SampleSpotKinetics)kinetics).PKOn1 : float.NaN;
        public float PKoff => kinetics?.GetType() == typeof(SampleSpotKinetics) ? ((SampleSpotKinetics)kinetics).PKOff1 : float.NaN;

        // Proxies to the corresponding values of the filterReadOut
        public double DissosiationRatio => filterReadOut.DissosiationRatio;
        public double RegenerationRatio => filterReadOut.RegenerationRatio;
        [XmlIgnore]
        public static bool eventNotSupressed = true;
    }

    public static class SampleSpotDisplayModelExtensions
    {
        /// <summary>
        /// Replaces the container contents and the matrix's accessor array with fresh spots, one
        /// per cell. For example, nRow 2 and nCol 3 give six spots added row by row: (0,0), (0,1),
        /// (0,2), (1,0) and so on.
        /// </summary>
        public static void GenerateGrid(this ICollection<SampleSpotDisplayModel> container, SpotMatrixLookupable matrix)
        {
            container.Clear();
            // A new array is made on every call, so spots from an earlier grid can no longer be
            // reached through the matrix.
            matrix.viewModelAccessor = new SampleSpotDisplayModel[matrix.nRow, matrix.nCol];
            for (int r = 0; r < matrix.nRow; r++)
            {
                for (int c = 0; c < matrix.nCol; c++)
                {

                    SampleSpotDisplayModel spot = new SampleSpotDisplayModel(r, c);
                    // The same instance goes into both the array and the container, so an edit
                    // made through either is seen in both.
                    matrix.viewModelAccessor[r, c] = spot;
                    container.Add(spot);
                }
            }
        }
    }
}
