/*
 * Holds the timing and concentration settings of one analyte injection and keeps related values
 * consistent as they change. The times T1 to T4, TStart, TPeak, TEnd, TFin and TReBase are offsets
 * from T0 (also exposed as TBase). The constructor that takes absolute times subtracts tBase,
 * T0Add moves the origin without moving the phases, and PlotKeyTimes adds TBase back when drawing.
 * Molar concentration, mass concentration in mg/ml and molecular weight in kg/mol are tied
 * together: setting one recomputes the others when enough is known, and the string properties
 * parse and format them with units. Assigning filter results recomputes a spread index and its
 * cumulative curve, and most setters raise PropertyChanged for bindings.
 */
using ScottPlot;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;


namespace WeltaDor
{
    /// <summary>
    /// The several interfaces all expose views over this one set of fields, so a write through any
    /// of them changes the same state. None of the time setters validate order; the order is
    /// restored only when Rectify is called.
    /// </summary>
    public class SampleFlowPhase : ISampleFlowPhase, INotifyPropertyChanged, IFlowPhaseTimeControl, IFlowPhaseFilterRules, IFlowPhaseConcentrationInfo
    {

        public bool TimePointsAutoTuned { get; set; }

        bool excludedFromAnalysis = false;
        /// <summary>
        /// Used for excluding  Baseline injections
        /// </summary>
        public bool ExcludeFromAnalysis
        {
            get
            {
                return excludedFromAnalysis;
            }
            set
            {
                excludedFromAnalysis = value;
                NotifyPropertyChanged(nameof(ExcludeFromAnalysis));
            }
        }

        /// <summary>
        /// Set only by the AssosiatedFilterResults setter. It is NaN when the results are null or
        /// when computing from them threw, and it is not written to XML, so it exists only after
        /// results are assigned at run time.
        /// </summary>
        [XmlIgnore]
        public float GiniIndex { get; private set; }

        /// <summary>
        /// Normalised cumulative curve of the sorted readouts, rising from 0 to 1. It is null under
        /// the same conditions that make GiniIndex NaN.
        /// </summary>
        [XmlIgnore]
        public double[] GiniPlot { get; private set; }

        public bool IsKineticTitration { get; set; }

        [XmlIgnore]
        public SampleSpotFilterReadOut[][] AssosiatedFilterResults
        {
            get { return assosiatedFilterResults; }
            set
            {
                // The field is stored before the computation, so the getter already returns the
                // new arrays; the catch below puts it back to null if any later step throws.
                assosiatedFilterResults = value;
                try
                {
                    if (value != null)
                    {
                        // All spots of all inner arrays are pooled into one list. A null inner
                        // array or a null item throws and ends in the catch, which clears the
                        // results.
                        List<double> listOfAssosReadOuts = new List<double>();
                        foreach (var array in value)
                        {
                            foreach (var item in array)
                            {
                                listOfAssosReadOuts.Add(item.AssosiationReadOut);
                            }
                        }
                        // Sorting, subtracting the smallest value, taking a running sum and
                        // dividing by the total turn the readouts into a cumulative share curve.
                        // Example: readouts 3, 1, 2 sort to 1, 2, 3, shift to 0, 1, 2, accumulate
                        // to 0, 1, 3 and normalise to 0, 0.333, 1.
                        listOfAssosReadOuts.Sort();
                        // An empty list throws here, so no results at all leave GiniIndex NaN,
                        // GiniPlot null and the stored results null.
                        var start = listOfAssosReadOuts[0];
                        for (int i = 0; i < listOfAssosReadOuts.Count; i++)
                        {
                            listOfAssosReadOuts[i] = listOfAssosReadOuts[i] - start;
                        }
                        for (int i = 1; i < listOfAssosReadOuts.Count; i++)
                        {
                            listOfAssosReadOuts[i] = listOfAssosReadOuts[i] + listOfAssosReadOuts[i - 1];
                        }
                        for (int i = 0; i < listOfAssosReadOuts.Count; i++)
                        {
                            // The divisor is read from the list on every pass, but the last
                            // element is only overwritten on the final pass, so every entry is
                            // divided by the original total. If all readouts are equal the total
                            // is 0, and every entry becomes NaN (0/0 in double) without throwing.
                            listOfAssosReadOuts[i] = listOfAssosReadOuts[i] / listOfAssosReadOuts[listOfAssosReadOuts.Count - 1];
                        }
                        GiniPlot = listOfAssosReadOuts.ToArray();
                        // Twice the mean of the curve values. With the curve 0, 0.333, 1 the sum
                        // is 1.333, so the index is 2 × 1.333 / 3 ≈ 0.889. Equal readouts reach
                        // this line with a NaN curve and give NaN.
                        GiniIndex = (float)(2 * listOfAssosReadOuts.Sum() / listOfAssosReadOuts.Count);
                    }
                    else
                    {
                        GiniIndex = float.NaN;
                        GiniPlot = null;
                    }
                }
                catch (Exception)
                {
                    GiniIndex = float.NaN;
                    GiniPlot = null;
                    assosiatedFilterResults = null;

                }
                // These notifications run in every branch, including after a caught failure, so
                // bound views also see the reset values.
                NotifyPropertyChanged(nameof(GiniIndex));
                NotifyPropertyChanged(nameof(AssosiatedFilterResults));
                NotifyPropertyChanged(nameof(HasAssosiatedFilter));
            }
        }


        public bool[][] SpotDataValid;
        /// <summary>
        /// Public backing field: assigning it directly bypasses the property setter, so GiniIndex,
        /// GiniPlot and the notifications are left as they were.
        /// </summary>
        public SampleSpotFilterReadOut[][] assosiatedFilterResults;

        /// <summary>
        /// True only while results are stored; a failed assignment in the setter resets the field
        /// to null and makes this false.
        /// </summary>
        public bool HasAssosiatedFilter { get { return AssosiatedFilterResults != null; } }

        /// <summary>
        /// Pushes the time points into the order TStart &lt; T1 &lt; T2 &lt; TPeak &lt; T3 &lt; T4
        /// &lt; TEnd &lt; TFin &lt; TReBase, with at least one second between neighbours. T1 is the
        /// anchor and is never moved. Each check uses values already corrected above it, so the
        /// order of the checks matters.
        /// </summary>
        public void Rectify()
        {
            if (T2 <= T1)
            {
                T2 = T1 + 1;
            }
            // T3 is kept at least two past T2 so that TPeak has a slot between them, just as TFin
            // is kept two past T4 to leave room for TEnd. Example: T1=10, T2=5, T3=6, T4=0 become
            // T2=11, T3=13, T4=14, and TFin becomes at least 16.
            if (T3 <= T2 + 1)
            {
                T3 = T2 + 2;
            }
            if (T4 <= T3)
            {
                T4 = T3 + 1;
            }
            if (TFin <= (T4 + 1))
            {
                TFin = T4 + 2;
            }
            // TStart is the only point moved backwards, to one second before T1. With T1 at 0 or
            // below, it becomes a negative offset, that is, before T0.
            if (TStart >= T1)
            {
                TStart = T1 - 1;
            }
            // TPeak is first raised above T2 and then lowered below T3. Because T3 ≥ T2 + 2 at
            // this point, the second clamp cannot push it back to T2 or below.
            if (TPeak <= T2)
            {
                TPeak = T2 + 1;
            }
            if (TPeak >= T3)
            {
                TPeak = T3 - 1;
            }
            // Same two-sided clamp for TEnd between T4 and TFin. TFin ≥ T4 + 2 guarantees a free
            // value, and TReBase is then kept after TFin.
            if (TEnd <= T4)
            {
                TEnd = T4 + 1;
            }
            if (TEnd >= TFin)
            {
                TEnd = TFin - 1;
            }
            if (TReBase <= TFin)
            {
                TReBase = TFin + 1;
            }
        }



        /// <summary>
        /// Moves the origin T0 by val and shifts every relative time by the opposite amount, so
        /// each absolute time T0 + Tx stays where it was. Example: T0=100 and TStart=10 (absolute
        /// 110); T0Add(5) gives T0=105 and TStart=5, still 110. A negative val moves the origin
        /// back in the same way.
        /// </summary>
        public void T0Add(int val)
        {
            T0 += val;
            TStart -= val;
            T1 -= val;
            T2 -= val;
            TPeak -= val;
            T3 -= val;
            T4 -= val;
            TEnd -= val;
            TFin -= val;
            TReBase -= val;
        }
        /// <summary>
        /// NaN marks a flow rate that has not been given.
        /// </summary>
        public float BaselineFlowRate { get; set; } = float.NaN;
        public float AssosiationFlowRate { get; set; } = float.NaN;
        public float DissosiationFlowRate { get; set; } = float.NaN;
        public float RegenerationFlowRate { get; set; } = float.NaN;
        public float RegenerationFlowRate1 { get; set; } = float.NaN;

        /// <summary>
        /// Name followed by the text from ConcentrationAnyType, for example "Analyte 25.0nM", or
        /// "Analyte NaN" when no concentration is known.
        /// </summary>
        public override string ToString()
        {
            return Name + " " + ConcentrationAnyType;
        }

        public string OriginalFile { get; set; } = "";
        public string AdditionalLabel { get; set; } = "";
        private float _RelativeRU = float.NaN;
        private float _AbsoluteRU = float.NaN;
        public string pkdName { get; set; } = "";
        /// <summary>
        /// Chains to the main constructor with T0 = 0, no concentration and an empty name; the time
        /// fields keep the defaults declared below.
        /// </summary>
        public SampleFlowPhase() : this(0, float.NaN, "") { }
        private string _Name;
        private string _Legend;
        private int _T0;
        private float _Concentration = float.NaN;
        private float _ConcentrationMgMl = float.NaN;
        private float _MolecularWeightKgMole = float.NaN;
        public float NegativeMean { get; set; } = float.NaN;
        public float NegativeStdev { get; set; } = float.NaN;
        private float _LowCutSigmaRatio = float.NaN;
        private float _highCut = 10;
        private float _endCut = 1.3f;
        private string _fittingAlgrithm = "+";
        /// <summary>
        /// Default time points in seconds, relative to T0. They stay in effect until a constructor
        /// or caller overwrites them.
        /// </summary>
        private int _T1 = 10;
        private int _T2 = 120;
        private int _T3 = 130;
        private int _T4 = 240;
        private int _TStart = 10;
        private int _TPeak = 190;
        private int _TEnd = 370;
        private int _tFin = 490;
        private int _TReBase = 550;
        /// <summary>
        /// Creates Flow phase specified with parameters.
        /// </summary>
        /// <param name="T0">Injection start time in measurement</param>
        /// <param name="concentration">Concentration of analyte in flow phase</param>
        /// <param name="name">Name of analyte in flow phase</param>
        public SampleFlowPhase(int T0, float concentration = float.NaN, string name = "")
        {
            // This goes through the T0 setter, which notifies T0 and TBase. Concentration and name
            // are written straight to their fields, so no mass concentration is derived here.
            this.T0 = T0;
            this._Concentration = concentration;
            this._Name = name;
        }
        /// <summary>
        /// Creates Flow phase specified with parameters.
        /// </summary>
        /// <param name="tBase">Injection start time in measurement</param>
        /// <param name="tStart">Association region start time in measurement</param>
        /// <param name="tPeak">Saturation region start time in measurement</param>
        /// <param name="tEnd">Dissociation region start time in measurement</param>
        /// <param name="tFin">Dissociation region end time in measurement</param>
        /// <param name="tReBase">Re-Baseline region start time in measurement</param>
        /// <param name="concentration">Concentration of analyte in flow phase</param>
        /// <param name="name">Name of analyte in flow phase</param>
        public SampleFlowPhase(int tBase, int tStart, int tPeak, int tEnd, int tFin, int tReBase, float concentration = float.NaN, float concentrationMgMl = float.NaN, string name = "")
        {
            // Absolute input times become offsets from tBase. T1 to T4 are then placed with
            // integer division: T1 at 1/5 and T2 at 9/10 of the way from TStart to TPeak, T3 at
            // 1/10 and T4 at 4/5 of the way from TPeak to TEnd.
            TBase = tBase;
            TStart = tStart - tBase;
            TPeak = tPeak - tBase;
            TEnd = tEnd - tBase;
            TFin = tFin - tBase;
            TReBase = tReBase - tBase;
            // Example: tBase=100, tStart=110, tPeak=200, tEnd=400 give TStart=10, TPeak=100,
            // TEnd=300, so T1=(40+100)/5=28, T2=(10+900)/10=91, T3=(900+300)/10=120 and
            // T4=(100+1200)/5=260.
            T1 = (4 * TStart + TPeak) / 5;
            T2 = (TStart + TPeak * 9) / 10;
            T3 = (9 * TPeak + TEnd) / 10;
            T4 = (TPeak + 4 * TEnd) / 5;
            this._Concentration = concentration;
            this._ConcentrationMgMl = concentrationMgMl;
            // Both concentrations were stored without conversion. This call derives the weight
            // only when it is still NaN and both are given, and it assigns the weight through the
            // MolecularWeightKgMole setter, so that setter's rules then apply to the two
            // concentrations.
            UpdateMolecularWeightKgMole();
            this._Name = name;
        }


        /// <summary>
        /// Static, so every instance raises the same SelectionChangedEvent with a null sender and
        /// empty arguments. It fires only while the shared eventControl reports Permitted, and
        /// handlers must look at the phases themselves to learn which one changed.
        /// </summary>
        private static void InvokeSelectionChangedEvent()
        {
            if (eventControl.Permitted)
            {
                SelectionChangedEvent?.Invoke(null, new EventArgs());
            }
        }

        bool _isSelected = false;
        [XmlIgnore]
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // The instance notification runs before the shared static event, so per-object
                // bindings are already updated when selection handlers run.
                _isSelected = value;
                NotifyPropertyChanged(nameof(IsSelected));
                InvokeSelectionChangedEvent();
            }
        }

        bool _useForDriftCorrection = false;
        public bool UseForDriftCorrection
        {
            get { return _useForDriftCorrection; }
            set
            {
                _useForDriftCorrection = value;
                NotifyPropertyChanged(nameof(UseForDriftCorrection));
            }
        }

        /// <summary>
        /// Most callers pass property names as string literals, which must match the property names
        /// exactly for bindings to react.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy: the filter-result arrays, SpotDataValid and
        /// GiniPlot are shared with the source object, and the PropertyChanged delegate is copied,
        /// so the clone notifies the same subscribers.
        /// </summary>
        public SampleFlowPhase Clone(string postfix = "")
        {
            return (SampleFlowPhase)MemberwiseClone();
        }


        /// <summary>
        /// Shared by all instances, so one gate controls the selection event for every phase at
        /// once.
        /// </summary>
        [XmlIgnore]
        public static FireControl eventControl = new FireControl();
        /// <summary>
        /// A static event keeps its handlers referenced until they are removed, independent of any
        /// single phase.
        /// </summary>
        public static event EventHandler SelectionChangedEvent = null;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Calculates the concentration from MolecularWeightDA and ConcentarationMgMl
        /// </summary>
        public void UpdateConcentration()
        {
            // Molar concentration from mass concentration: mg/ml equals g/l, and kg/mol × 1000 is
            // g/mol, so M = mg/ml × 0.001 / (kg/mol). Example: 1.5 mg/ml at 150 kg/mol gives 1.5 ×
            // 0.001 / 150 = 1e-5 M (10 µM). The field is written directly, so the Concentration
            // setter does not convert back.
            _Concentration = ConcentrationMgMl * 0.001f / MolecularWeightKgMole;
            NotifyPropertyChanged("Concentration");
            NotifyPropertyChanged("ConcentrationMicroMolar");

        }
        /// <summary>
        /// Calculates the ConcentarationMgMl from MolecularWeightDA and concentration
        /// </summary>
        public void UpdateConcentrationMgMl()
        {
            // Inverse of UpdateConcentration: 150 kg/mol × 1000 × 1e-5 M = 1.5 mg/ml. It writes
            // the field directly, which avoids a loop with UpdateConcentration.
            _ConcentrationMgMl = MolecularWeightKgMole * 1000 * Concentration;
            NotifyPropertyChanged("ConcentrationMgMl");
        }

        /// <summary>
        /// if MolecularWeightDA is NaN and ConcentarationMgMl or Concentration not both NaN calculate the other from the Mole
        /// </summary>
        public void UpdateMolecularWeightKgMole()
        {
            // Runs only when the weight is unknown and both concentrations are known, using weight
            // = mg/ml × 0.001 / M; for example, 1.5 × 0.001 / 1e-5 = 150 kg/mol. The assignment
            // goes through the MolecularWeightKgMole setter.
            if (float.IsNaN(MolecularWeightKgMole) && !(float.IsNaN(ConcentrationMgMl) || float.IsNaN(Concentration)))
            {
                MolecularWeightKgMole = (ConcentrationMgMl * 0.001f) / Concentration;
            }
        }

        /// <summary>
        /// if concentration is mom/ml and molecular weight is not given switch them so that molecular 
        /// weight will be calculable
        /// </summary>
        public bool SwapConcentration()
        {
            // Swaps only when the weight is unknown and exactly one of mg/ml and µM is set, moving
            // that number unchanged into the other unit. Example: 1.5 µM with NaN mg/ml becomes
            // 1.5 mg/ml and NaN µM. With no weight neither setter converts, and the return value
            // reports whether a swap happened.
            if (float.IsNaN(MolecularWeightKgMole) && (float.IsNaN(ConcentrationMgMl) ^ float.IsNaN(ConcentrationMicroMolar)))
            {
                var temp = ConcentrationMicroMolar;
                ConcentrationMicroMolar = ConcentrationMgMl;
                ConcentrationMgMl = temp;
                return true;
            }
            return false;
        }

        public float RelativeRU
        {
            get
            {
                return _RelativeRU;
            }
            set
            {
                _RelativeRU = value;
                NotifyPropertyChanged("RelativeRU");
            }
        }
        public float AbsoluteRU
        {
            get
            {
                return _AbsoluteRU;
            }
            set
            {
                _AbsoluteRU = value;
                NotifyPropertyChanged("AbsoluteRU");
            }
        }


        /// <summary>
        /// Concentration with M/mg/ml as Unit (e.g. 12mM/3.5mg/ml)
        /// </summary>
        [XmlIgnore]
        [WeltaDor.ReportGeneration.ReportColumn(int.MinValue)]

        public string ConcentrationAnyType
        {
            // Preference order: the molar text from ConcentrationWithUnit, then the mass
            // concentration, then pkdName for phases named exactly KD or pKD, and otherwise the
            // text NaN.
            get
            {
                if (this.ConcentrationWithUnit != string.Empty)
                {
                    return ConcentrationWithUnit;
                }
                else if (!float.IsNaN(this.ConcentrationMgMl))
                {
                    // Above 0.1 mg/ml one decimal is shown; smaller values use scientific notation
                    // with two decimals, so 0.05 becomes 5.00E-002. Both formats follow the
                    // current culture's decimal separator.
                    if (this.ConcentrationMgMl > 0.1)
                        return this.ConcentrationMgMl.ToString("F1") + "mg/mL";
                    else
                        return this.ConcentrationMgMl.ToString("E2") + "mg/ml";
                }
                else if (this.Name == "KD" || this.Name == "pKD")
                {
                    return this.pkdName;
                }
                return "NaN";
            }
            set
            {

                // Precondition: value must be non-empty, because its last character is read before
                // any check. Text ending in M or m is handed whole to ConcentrationWithUnit as a
                // molar value.
                if (value[value.Length - 1] == 'M' || value[value.Length - 1] == 'm')
                {
                    ConcentrationWithUnit = value;
                    return;
                }
                // Otherwise the text is read as up to two space-separated tokens, weight and mass
                // concentration in either order, such as "150kDa 1.5mg/ml". Three or more tokens
                // leave everything unchanged, two spaces in a row produce an empty token that
                // counts toward that limit, and tokens ending in neither DA nor L are ignored.
                string daString = string.Empty, lString = string.Empty;
                var aList = value.Split(' ');
                if (aList.Length > 2) return;
                foreach (var item in aList)
                {
                    if (item.EndsWith("DA", StringComparison.OrdinalIgnoreCase))
                    {
                        daString = item;
                    }
                    else if (item.EndsWith("L", StringComparison.OrdinalIgnoreCase))
                    {
                        lString = item;
                    }
                }
                try
                {
                    // With a k before Da the number is already in kg/mol (150kDa gives 150);
                    // otherwise it is read as g/mol and divided by 1000 (150000Da gives 150). A
                    // token shorter than three characters or an unparsable number is skipped by
                    // the empty catch.
                    if (daString != string.Empty)
                    {
                        if (daString[daString.Length - 3] == 'k' || daString[daString.Length - 3] == 'K')
                            MolecularWeightKgMole = float.Parse(daString.Substring(0, daString.Length - 3));
                        else
                            MolecularWeightKgMole = float.Parse(daString.Substring(0, daString.Length - 2)) / 1000f;
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    // The weight is set before the mass concentration, so when both are given the
                    // mass setter can derive the molar value with the new weight. Each prefix is
                    // scaled to mg/ml: 500ug/ml gives 0.5 and 500ng/ml gives 0.0005; other endings
                    // and parse failures change nothing.
                    if (lString != null)
                    {
                        if (lString.EndsWith("mg/ml", StringComparison.OrdinalIgnoreCase)) ConcentrationMgMl = float.Parse(lString.Substring(0, lString.Length - 5));
                        else if (lString.EndsWith("ug/ml", StringComparison.OrdinalIgnoreCase)) ConcentrationMgMl = float.Parse(lString.Substring(0, lString.Length - 5)) / 1000f;
                        else if (lString.EndsWith("ng/ml", StringComparison.OrdinalIgnoreCase)) ConcentrationMgMl = float.Parse(lString.Substring(0, lString.Length - 5)) / 1000000f;
                        else if (lString.EndsWith("pg/ml", StringComparison.OrdinalIgnoreCase)) ConcentrationMgMl = float.Parse(lString.Substring(0, lString.Length - 5)) / 1000000000f;
                    }
                }
                catch (Exception)
                {
                }

            }
        }


        /// <summary>
        /// Concentration with M as Unit (e.g. 12mM)
        /// </summary>
        [XmlIgnore]
        [WeltaDor.ReportGeneration.ReportColumn(1610612735)]
        public string ConcentrationWithUnit
        {
            get
            {
                // Picks the largest prefix whose threshold the value exceeds: above 1e-3 M shows
                // mM, above 1e-6 M µM, above 1e-9 M nM, otherwise pM, each with one decimal.
                // Example: 2.5e-8 M fails the first two tests, passes 1e-9 and shows 25.0nM. Zero
                // and negative values fall through to pM, and NaN gives an empty string, which
                // ConcentrationAnyType treats as no molar value.
                if (!float.IsNaN(this.Concentration))
                {
                    if (Concentration > 0.000001)
                    {
                        if (Concentration > 0.001)
                        {
                            return (Concentration * 1000.0).ToString("F1") + "mM";
                        }
                        else
                        {
                            return (Concentration * 1000000.0).ToString("F1") + "uM";
                        }
                    }
                    else
                    {
                        if (Concentration > 0.000000001)
                        {
                            return (Concentration * 1000000000.0).ToString("F1") + "nM";
                        }
                        else
                        {
                            return (Concentration * 1000000000000.0).ToString("F1") + "pM";
                        }
                    }
                }
                return string.Empty;
            }


            set
            {
                try
                {
                    var val = value.Trim();
                    if (val.EndsWith("M", StringComparison.OrdinalIgnoreCase))
                    {
                        string numString = string.Empty;
                        float unitValue = float.NaN;
                        // The character before the final M sets the unit. A digit or point means
                        // plain molar, and the number is everything but the M. The letters m, u, n
                        // and p in either case are milli, micro, nano and pico, so "12MM" also
                        // means 12 mM. Any other character, such as the space in "12 M", leaves
                        // Concentration unchanged.
                        switch (val[val.Length - 2]) // we need the char in front of the M in the M in e.g. mM
                        {
                            case '.':
                            case '0':
                            case '1':
                            case '2':
                            case '3':
                            case '4':
                            case '5':
                            case '6':
                            case '7':
                            case '8':
                            case '9':
                                {
                                    numString = val.Substring(0, val.Length - 1);//the last char is the M
                                    unitValue = 1;
                                    break;
                                }
                            case 'M':
                            case 'm':
                                {
                                    unitValue = 0.001F;
                                    break;
                                }
                            case 'U':
                            case 'u':
                                {
                                    unitValue = 0.000001F;
                                    break;
                                }
                            case 'N':
                            case 'n':
                                {
                                    unitValue = 0.000000001F;
                                    break;
                                }
                            case 'P':
                            case 'p':
                                {
                                    unitValue = 0.000000000001F;
                                    break;
                                }
                            default:
                                return;
                        }
                        // For a prefixed value the number is everything before the prefix: "12mM"
                        // gives 12 × 0.001 = 0.012 M. A one-character value or an unparsable
                        // number throws, and the empty catch leaves Concentration as it was.
                        if (numString == string.Empty)
                        {
                            numString = val.Substring(0, val.Length - 2);
                        }
                        // This goes through the Concentration setter, so the mass concentration
                        // follows when the weight is known.
                        Concentration = float.Parse(numString) * unitValue;
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Statistical fitting analyte concentration.
        /// </summary>

        public float Concentration
        {
            get
            {
                return this._Concentration;
            }
            set
            {
                // With a known weight and a non-NaN value, the mass concentration is recomputed;
                // setting NaN leaves ConcentrationMgMl as it was. ConcentrationMicroMolar is
                // notified too because it is derived from this value.
                this._Concentration = value;
                if (!float.IsNaN(this.MolecularWeightKgMole) && !float.IsNaN(value))
                {
                    UpdateConcentrationMgMl();
                }
                NotifyPropertyChanged("Concentration");
                NotifyPropertyChanged("ConcentrationMicroMolar");
            }
        }

        /// <summary>
        /// Refying concentration in mg/ml.
        /// </summary>
        [XmlAttribute]
        public float ConcentrationMgMl
        {
            get
            {
                return this._ConcentrationMgMl;
            }
            set
            {
                // Mirrors the Concentration setter: with a known weight the molar value is
                // recomputed, and that raises the Concentration notifications.
                this._ConcentrationMgMl = value;
                NotifyPropertyChanged("ConcentrationMgMl");
                if (!float.IsNaN(this.MolecularWeightKgMole) && !float.IsNaN(value))
                {
                    UpdateConcentration();
                }
            }
        }

        /// <summary>
        /// Refying Molecular weight of analyte in kg/mol.
        /// </summary>
        [XmlAttribute]
        public float MolecularWeightKgMole
        {
            get
            {
                return this._MolecularWeightKgMole;
            }
            set
            {
                // If exactly one concentration is known, the other is derived from the new weight:
                // 1e-5 M with NaN mg/ml and weight 150 gives 1.5 mg/ml. If both are known they are
                // kept; if neither is known, both are set to NaN through their setters, which skip
                // conversion for NaN.
                this._MolecularWeightKgMole = value;
                NotifyPropertyChanged("MolecularWeightKgMole");
                if (float.IsNaN(this.ConcentrationMgMl) ^ float.IsNaN(Concentration))
                {
                    if (float.IsNaN(this.ConcentrationMgMl))
                    {
                        UpdateConcentrationMgMl();
                    }
                    else
                    {
                        UpdateConcentration();
                    }
                }
                else if (float.IsNaN(this.ConcentrationMgMl))
                {
                    ConcentrationMgMl = float.NaN;
                    Concentration = float.NaN;
                }
            }
        }


        /// <summary>
        /// Name of analyte in flow phase.
        /// </summary>

        [WeltaDor.ReportGeneration.ReportColumn(int.MaxValue)]
        public string Name
        {
            get
            {
                return this._Name;
            }
            set
            {
                // FittingDiscription is notified as well because its text begins with Name.
                this._Name = value;
                NotifyPropertyChanged("Name");
                NotifyPropertyChanged("FittingDiscription");

            }
        }

        /// <summary>
        /// Data series name with Concentration of measured interaction for plotting.
        /// </summary>
        [WeltaDor.ReportGeneration.ReportColumn(int.MinValue)]
        public string Legend
        {
            get
            {
                // Nothing in the class assigns _Legend, and the setter discards its value, so the
                // legend is built from Name and Concentration. The thresholds match
                // ConcentrationWithUnit, but values are rounded to whole numbers: 2.5e-8 M gives
                // Name(25nM), and NaN shows the bare name.
                if (this._Legend == null)
                {
                    if (float.IsNaN(this.Concentration))
                    {
                        return Name;
                    }
                    else if (Concentration > 0.001)
                    {
                        return Name + "(" + (Concentration * 1000.0).ToString("F0") + "mM)";
                    }
                    else if (Concentration > 0.000001)
                    {
                        return Name + "(" + (Concentration * 1000000.0).ToString("F0") + "uM)";
                    }
                    else if (Concentration > 0.000000001)
                    {
                        return Name + "(" + (Concentration * 1000000000.0).ToString("F0") + "nM)";
                    }
                    else
                    {
                        return Name + "(" + (Concentration * 1000000000000.0).ToString("F0") + "pM)";
                    }

                }
                else
                {
                    return this._Legend;
                }
            }
            set
            {
            }
        }

        /// <summary>
        /// Lower limit to use for parameter fittings from self peak.
        /// </summary>
        public bool LowCutLocked { get; set; } = false;
        private float _lowCut;

        public float LowCut
        {
            get
            {
                return _lowCut;
            }
            set
            {
                _lowCut = value;
                NotifyPropertyChanged("LowCut");
            }
        }



        /// <summary>
        /// Lower limit to use for parameter fittings from self peak.
        /// </summary>
        [WeltaDor.ReportGeneration.ReportColumn(int.MinValue)]
        public float LowCutSigmaRatio
        {
            get
            {
                return this._LowCutSigmaRatio;
            }
            set
            {
                this._LowCutSigmaRatio = value;
                NotifyPropertyChanged("LowCutSigmaRatio");
            }
        }


        /// <summary>
        /// A point with a force or distance value higher than this point will not be used for parameter fitting.
        /// </summary>
        [WeltaDor.ReportGeneration.ReportColumn(int.MinValue)]
        public float HighCut
        {
            get
            {
                return this._highCut;
            }
            set
            {
                this._highCut = value;
                NotifyPropertyChanged("HighCut");
            }
        }



        /// <summary>
        /// A point in the end of measurement with higher value multiplied by this will not be used for parameter fitting.
        /// </summary>
        [WeltaDor.ReportGeneration.ReportColumn(int.MinValue)]
        public float EndCut
        {
            get
            {
                return this._endCut;
            }
            set
            {
                this._endCut = value;
                NotifyPropertyChanged("EndCut");
            }
        }

        /// <summary>
        /// Algorithm of parameter fitting used to measure kinetic contstants. The '+' is for positive valued measurements and '-' is for negative. 
        /// </summary>
        [WeltaDor.ReportGeneration.ReportColumn(int.MinValue)]
        public string FittingAlgrithm
        {
            get
            {
                return this._fittingAlgrithm;
            }
            set
            {
                this._fittingAlgrithm = value;
                NotifyPropertyChanged("FittingAlgrithm");
            }
        }

        /// <summary>
        /// Draws five vertical markers: injection start (0), TStart, TPeak, TEnd and TFin; T1 to T4
        /// and TReBase are not drawn. The lines are created at times relative to T0 and, unless
        /// timeClip is true, shifted by TBase onto the absolute time axis, so TBase 100 and TStart
        /// 10 put a line at 110. Each call adds new lines to the plot rather than moving earlier
        /// ones.
        /// </summary>
        public void PlotKeyTimes(Plot canvas, bool timeClip = false, IEnumerable<SampleFlowPhase> LinkList = null, bool partialEditable = true)
        {
            var tBaseLine = canvas.Add.VerticalLine(0, 2);
            var tStartLine = canvas.Add.VerticalLine(TStart, 2);
            var tPeakLine = canvas.Add.VerticalLine(TPeak, 2);
            var tEndLine = canvas.Add.VerticalLine(TEnd, 2);
            var tFinLine = canvas.Add.VerticalLine(TFin, 2);
            if (!timeClip)
            {
                tBaseLine.X += TBase;
                tStartLine.X += TBase;
                tPeakLine.X += TBase;
                tEndLine.X += TBase;
                tFinLine.X += TBase;
            }
        }

        //In seconds
        [WeltaDor.ReportGeneration.ReportColumn(int.MinValue)]
        public int T0 { get { return _T0; } set { _T0 = value; NotifyPropertyChanged(nameof(T0)); NotifyPropertyChanged(nameof(TBase)); } }
        /// <summary>
        /// The ReportColumn arguments of the time points step down from (1 &lt;&lt; 26) in phase
        /// order: TBase −1, TStart −2, T1 −3, T2 −4, TPeak −5, T3 −6, T4 −7, TEnd −8, TFin −9,
        /// TReBase −10.
        /// </summary>
        [WeltaDor.ReportGeneration.ReportColumn((1 << 26) - 3)]
        public int T1 { get { return _T1; } set { _T1 = value; NotifyPropertyChanged(nameof(T1)); } }
        [WeltaDor.ReportGeneration.ReportColumn((1 << 26) - 4)]
        public int T2 { get { return _T2; } set { _T2 = value; NotifyPropertyChanged(nameof(T2)); } }
        [WeltaDor.ReportGeneration.ReportColumn((1 << 26) - 6)]
        public int T3 { get { return _T3; } set { _T3 = value; NotifyPropertyChanged(nameof(T3)); } }
        [WeltaDor.ReportGeneration.ReportColumn((1 << 26) - 7)]
        public int T4 { get { return _T4; } set { _T4 = value; NotifyPropertyChanged(nameof(T4)); } }
        /// <summary>
        /// TBase is another name for T0 and stores nothing itself; writing it runs the T0 setter,
        /// which notifies both names. Every other time point is an offset from this value.
        /// </summary>
        [WeltaDor.ReportGeneration.ReportColumn((1 << 26) - 1)]
        public int TBase { get { return T0; } set { T0 = value; } }
        [WeltaDor.ReportGeneration.ReportColumn((1 << 26) - 2)]
        public int TStart { get { return _TStart; } set { _TStart = value; NotifyPropertyChanged(nameof(TStart)); } }
        [WeltaDor.ReportGeneration.ReportColumn((1 << 26) - 5)]
        public int TPeak { get { return _TPeak; } set { _TPeak = value; NotifyPropertyChanged(nameof(TPeak)); } }
        [WeltaDor.ReportGeneration.ReportColumn((1 << 26) - 8)]
        public int TEnd { get { return _TEnd; } set { _TEnd = value; NotifyPropertyChanged(nameof(TEnd)); } }
        [WeltaDor.ReportGeneration.ReportColumn((1 << 26) - 9)]
        public int TFin { get { return _tFin; } set { _tFin = value; NotifyPropertyChanged(nameof(TFin)); } }

        private bool? _hasRegeneration = null;

        /// <summary>
        /// Reads a missing value (null) as false; writing through this property always stores a
        /// definite true or false in the nullable form.
        /// </summary>
        public bool HasRegeneration
        {
            get { return HasRegenerationNullable.GetValueOrDefault(); }
            set { HasRegenerationNullable = value; }
        }

        /// <summary>
        /// Both names are notified because HasRegeneration is derived from this value.
        /// </summary>
        public bool? HasRegenerationNullable
        {
            get { return _hasRegeneration; }
            set { _hasRegeneration = value; NotifyPropertyChanged(nameof(HasRegenerationNullable)); NotifyPropertyChanged(nameof(HasRegeneration)); }
        }

        [WeltaDor.ReportGeneration.ReportColumn((1 << 26) - 10)]
        public int TReBase { get { return _TReBase; } set { _TReBase = value; NotifyPropertyChanged(nameof(TReBase)); } }
        /// <summary>
        /// Joins the name, the fitting sign and the four fit times, for example "Analyte - + - 28 -
        /// 91 - 120 - 260".
        /// </summary>
        [WeltaDor.ReportGeneration.ReportColumn(int.MinValue)]
        public string FittingDiscription { get { return Name + " - " + FittingAlgrithm + " - " + T1 + " - " + T2 + " - " + T3 + " - " + T4; } }

        [WeltaDor.ReportGeneration.ReportColumn(int.MinValue)]
        public float ConcentrationMicroMolar
        {
            // Molar concentration scaled by 1e6. The setter divides back and goes through
            // Concentration, so the mass conversion and notifications follow from there, within
            // float precision.
            get { return Concentration * 1000000; }
            set { Concentration = value / 1000000; }
        }


    }
}
