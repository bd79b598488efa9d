/*
 * Loads an experiment from a data archive through CPUBasedProcessor. It reads the array layout,
 * spot definitions, flow phases and linked video paths from named meta entries. It saves and
 * reopens the experiment as Deflate-compressed UTF-8 XML. XmlSerializer rebuilds only public,
 * non-ignored members, so ReadData has to find the archive on disk and attach a new
 * CPUBasedProcessor itself. SummerizedResponseResult.GenerateSummary pairs every spot group with
 * every phase group and yields one result per phase. Each result carries majority-based hit counts
 * and the mean and SD of the response measures and PKD values.
 */
using MathNet.Numerics.Statistics;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace WeltaDor
{
    /// <summary>
    /// SaveData and ReadData store this type as XML. The string constructor loads from an archive,
    /// and the parameterless one serves deserialization.
    /// </summary>
    [Serializable]
    public class SpriExperiment
    {
        string displayName;
        public string DisplayName
        {
            get
            {
                // When no name is set, takes the 9 characters from index 4 of the experiment
                // file's name and caches them. That name must be at least 13 characters long, or
                // Substring throws.
                if (displayName == null)
                {
                    FileInfo fi = new FileInfo(SpriFileName);
                    displayName = fi.Name.Substring(4, 9);
                }
                return displayName;
            }
            set
            {
                displayName = value;
            }
        }

        public string AssosiatedFileName { get; set; } = string.Empty;
        public string SpriFileName { get; set; } = string.Empty;
        public long SpriFileSize { get; set; }
        public List<SampleSpotDisplayModel> SampleSpotList { get; set; } = new List<SampleSpotDisplayModel>();

        /// <summary>
        /// Always reads 2.0, and any assignment is discarded, including one from XML
        /// deserialization.
        /// </summary>
        public double ColorMaxValue
        {
            get
            {
                return 2.0;
            }
            set
            {

            }
        }

        /// <summary>
        /// Not serialized; ReadData creates it again from AssosiatedFileName once that file is
        /// found on disk.
        /// </summary>
        [XmlIgnore]
        public CPUBasedProcessor DataAccessor { get; set; }
        [XmlIgnore]
        public IEnumerable<SampleSpotDisplayModel> SampleSpots
        {
            get
            {
                return SampleSpotList;
            }
        }

        [XmlIgnore]
        public IEnumerable<FileInfo> VideoFiles
        {
            get
            {
                return VideoFileList;
            }
        }

        /// <summary>
        /// Set only by the archive constructor, so it is null after ReadData and when the archive
        /// has no array entry.
        /// </summary>
        [XmlIgnore]
        public SpriArray ArrayInfo { get; private set; }

        /// <summary>
        /// Being private, this list is skipped by XmlSerializer, so a reopened experiment starts
        /// with no videos.
        /// </summary>
        private List<FileInfo> VideoFileList { get; set; } = new List<FileInfo>();
        public ObservableCollection<SampleFlowPhase> SampleFlowPhases { get; set; } = new ObservableCollection<SampleFlowPhase>();
        public ObservableCollection<FittingResultGroup> FittingResults { get; set; } = new ObservableCollection<FittingResultGroup>();
        public string CurveFittingModelName { get; set; } = string.Empty;
        UnitMode unitCalibrationMode = UnitMode.dmRIU;

        double[] driftProfileReference = new double[0];
        /// <summary>
        /// Each ReadMeta callback below treats a null stream as a missing entry. The accessor must
        /// exist before these calls, because the default spot grid reads its NRow and NCol.
        /// </summary>
        public SpriExperiment(string zipUrl)
        {
            AssosiatedFileName = zipUrl;
            if (DataAccessor != null)
            {
                DataAccessor.Dispose();
            }
            DataAccessor = new CPUBasedProcessor(zipUrl, true);
            DataAccessor.ReadMeta("ArrayMeta.spriarray", delegate (Stream st)
            {
                ArrayInfo = null;
                if (st == null) return;
                ArrayInfo = SpriArray.Load(st);
            });
            DataAccessor.ReadMeta("SpotDefinitions.xml", delegate (Stream st)
            {
                SampleSpotList.Clear();
                // Without spot definitions, builds one spot per grid cell in row-major order, e.g.
                // 2 rows by 3 columns gives (0,0),(0,1),(0,2),(1,0),(1,1),(1,2).
                if (st == null)
                {
                    for (int r = 0; r < DataAccessor.NRow; r++)
                    {
                        for (int c = 0; c < DataAccessor.NCol; c++)
                        {
                            var spot = new SampleSpotDisplayModel(r, c);

                            SampleSpotList.Add(spot);
                        }
                    }
                    return;
                }
                XmlSerializer s = new XmlSerializer(typeof(List<SampleSpotDisplayModel>));
                var l = s.Deserialize(st) as List<SampleSpotDisplayModel>;
                // A failed cast leaves the list cleared above, so the experiment then has no spots
                // rather than a default grid.
                if (l != null)
                {
                    SampleSpotList = l;
                }
            });
            DataAccessor.ReadMeta("FlowDefinitions.xml", delegate (Stream st)
            {
                if (st == null) return;
                XmlSerializer s = new XmlSerializer(typeof(List<SampleFlowPhase>));
                var l = s.Deserialize(st) as List<SampleFlowPhase>;
                if (l != null)
                {
                    // Phases are appended to the existing collection rather than replacing it.
                    foreach (var phase in l)
                    {
                        SampleFlowPhases.Add(phase);
                    }
                }
            });
            DataAccessor.ReadMeta("AssosiatedVideos.txt", delegate (Stream st)
            {
                VideoFileList.Clear();

                if (st == null) return;
                StreamReader sr = new StreamReader(st);
                // Lines come in pairs: a video path, then a line that is read and dropped. For
                // example, four lines yield two videos.
                while (sr.Peek() != -1)
                {
                    var url = sr.ReadLine();
                    sr.ReadLine();
                    var fileInfo = new FileInfo(url);
                    VideoFileList.Add(fileInfo);
                }
            });
        }

        public UnitMode UnitCalibrationMode
        {
            get
            {
                return unitCalibrationMode;
            }
            // During XML deserialization DataAccessor is still null, so only the field is set;
            // ReadData hands it on once the accessor is attached.
            set
            {
                unitCalibrationMode = value;
                if(DataAccessor != null)
                {
                    DataAccessor.DefaultUnitCalibrationMode = unitCalibrationMode;
                }
            }
        }

        public double[] DriftProfileReference {
            get {
                return driftProfileReference;
            }
            // Forwarded to the accessor only when one exists, in the same way as
            // UnitCalibrationMode.
            set {
                driftProfileReference = value;
                if (DataAccessor != null) {
                    DataAccessor.DriftProfileReference = driftProfileReference;
                }
            }
        }

        /// <summary>
        /// Needed by XmlSerializer, which leaves DataAccessor and ArrayInfo unset.
        /// </summary>
        public SpriExperiment() {
        }

        public void SaveData(string url)
        {
            using (FileStream fs = new FileStream(url, FileMode.Create))
            {
                using (System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(fs, System.IO.Compression.CompressionLevel.Optimal))
                {
                    using (StreamWriter sw = new StreamWriter(ds, Encoding.UTF8))
                    {
                        XmlSerializer s = new XmlSerializer(typeof(SpriExperiment));
                        // Assigned before serializing, so the saved XML records the file's own
                        // path.
                        SpriFileName = url;
                        s.Serialize(sw, this);
                    }
                }
            }
            // Read once the streams are closed, so this is the finished file's size. It is kept
            // in memory only and is not in the XML written here.
            SpriFileSize = new FileInfo(url).Length;
        }
        public bool ValidateFile(){
            // Allows a size drift of under 100 bytes. For example, a stored 5000 against an actual
            // 5080 matches, but 5100 does not.
            return File.Exists(SpriFileName) && (Math.Abs(new FileInfo(SpriFileName).Length - SpriFileSize) < 100);
        }

        /// <summary>
        /// Reverses SaveData: inflates, deserializes, then tries to attach a data accessor unless
        /// skipDataAccessor is set.
        /// </summary>
        public static SpriExperiment ReadData(string url, bool skipDataAccessor = false)
        {
            try
            {
                using (FileStream fs = new FileStream(url, FileMode.Open, FileAccess.Read))
                {
                    using (System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(fs, System.IO.Compression.CompressionMode.Decompress))
                    {
                        using (StreamReader sw = new StreamReader(ds, Encoding.UTF8))
                        {
                            XmlSerializer s = new XmlSerializer(typeof(SpriExperiment));
                            var re = s.Deserialize(sw) as SpriExperiment;
                            if (skipDataAccessor)
                            {
                                // Returned as deserialized: no accessor, and SpriFileSize keeps
                                // the stored value.
                                return re;
                            }

                            // The stored archive path is tried first.
                            if (re != null && File.Exists(re.AssosiatedFileName))
                            {
                                re.DataAccessor = new CPUBasedProcessor(re.AssosiatedFileName, true);
                                re.SpriFileSize = new FileInfo(url).Length;
                            }
                            else if (re != null)
                            {
                                // Fallbacks in order: the archive's file name in the experiment
                                // file's own folder (joined with a backslash), then the experiment
                                // path with its last 12 characters replaced by "zip". That second
                                // form needs a url of at least 12 characters.
                                var shortname = new FileInfo(re.AssosiatedFileName).Name;
                                var originalFileFolderBased = new FileInfo(url).DirectoryName + @"\" +
                                    shortname;

                                var zippedFileName = url.Substring(0, url.Length - 12) + "zip";

                                if (File.Exists(originalFileFolderBased))
                                {
                                    re.AssosiatedFileName = originalFileFolderBased;
                                }
                                else if (File.Exists(zippedFileName))
                                {
                                    re.AssosiatedFileName = zippedFileName;
                                }

                                // If no candidate exists, DataAccessor stays null and SpriFileSize
                                // keeps its stored value.
                                if (File.Exists(re.AssosiatedFileName))
                                {
                                    re.DataAccessor = new CPUBasedProcessor(re.AssosiatedFileName, true);
                                    re.SpriFileSize = new FileInfo(url).Length;
                                }
                            }
                            // Hands the stored unit mode and drift reference to the new accessor.
                            if (re?.DataAccessor != null) { re.UnitCalibrationMode = re.unitCalibrationMode; re.DriftProfileReference = re.driftProfileReference; }
                            return re;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }

    public class SummerizedResponseResult
    {
        /// <summary>
        /// An iterator, so no work happens until the caller enumerates. Spot groups are keyed by
        /// spot Name.
        /// </summary>
        public static IEnumerable<SummerizedResponseResult> GenerateSummary(IEnumerable<SampleSpot> spots, IEnumerable<SampleFlowPhase> phases, IReadOnlyDictionary<string, SampleSpotKineticsBase[,]> kinetics, bool subtractBackground = true)
        {
            var spotGroups = spots.GroupBy(s => s.Name);
            // Phases without filter results are dropped. The rest are grouped by name and source
            // file, so two files with the same phase name stay apart.
            var phaseGroups = phases.Where(s => s.AssosiatedFilterResults != null).GroupBy(s => (s.Name, s.OriginalFile));
            foreach (var phaseGroup in phaseGroups)
            {
                var sortedByResponseP = phaseGroup.OrderBy(s => s.GiniIndex);
                var totalPhaseCount = phaseGroup.Count();
                var firstPhase = sortedByResponseP.First();

                var sortedPhases = phaseGroup.OrderBy(s => s.Concentration);
                foreach (var spotGroup in spotGroups)
                {
                    var totalCount = spotGroup.Count();
                    // Counts the phases in which more than half of the group's spots passed the
                    // filter. With 5 spots, a phase needs at least 3 passes (3 > 2.5).
                    var passedPhaseCount = sortedPhases.Select((phase) => spotGroup.Select(s => phase.AssosiatedFilterResults[s.Row][s.Col].IsFilterPassed ? 1 : 0).Sum()).Select(s => s > totalCount / 2.0f ? 1 : 0).Sum();


                    // A passing phase maps to its concentration and a failing phase to +∞, so the
                    // minimum is the lowest concentration that drew a majority response.
                    var result = sortedPhases.Select((phase) => spotGroup.Where((s) => phase.AssosiatedFilterResults[s.Row][s.Col].IsFilterPassed).Count() > totalCount / 2.0f ? phase.Concentration : float.PositiveInfinity);
                    float minResConc = float.NaN;
                    try
                    {
                        // If no phase passes, the minimum is +∞. It stays NaN only when every
                        // value is NaN and Min throws on the empty sequence.
                        minResConc = result.Where(s => !float.IsNaN(s)).Min();
                    }
                    catch (InvalidOperationException) { }
                    foreach (var phase in phaseGroup)
                    {
                        // One result per phase: the counts and averages below cover just this
                        // phase, while the phase and minimum-concentration figures are shared
                        // across the group.
                        var passedSpotCount = spotGroup.Select(s => phase.AssosiatedFilterResults[s.Row][s.Col].IsFilterPassed ? 1 : 0).Sum();
                        // subtractBackground picks the background-subtracted filter values or the
                        // raw ones.
                        var fitlerResult = spotGroup.Select(s => subtractBackground ? phase.AssosiatedFilterResults[s.Row][s.Col].Subtracted : phase.AssosiatedFilterResults[s.Row][s.Col].Original).Select(s => (s.PeakValue, s.DissosiationRatio, s.RegenerationRatio));
                        IEnumerable<float>? kineticResult = null;
                        // Kinetics are keyed by phase group name. Spots with no kinetics entry or
                        // a NaN PKD are left out of the PKD statistics.
                        if (kinetics.TryGetValue(phaseGroup.Key.Item1, out var kineticRawArray))
                        {
                            kineticResult = spotGroup.Select(s => kineticRawArray[s.Row, s.Col] == null ? float.NaN : kineticRawArray[s.Row, s.Col].PKD).Where(s => !float.IsNaN(s));
                        }

                        var (assosiationAvg, assosiationSd) = fitlerResult.Select(S => S.PeakValue).MeanStandardDeviation();
                        var (dissosiationAvg, dissosiationSd) = fitlerResult.Select(S => S.DissosiationRatio).MeanStandardDeviation();
                        var (regenerationAvg, regenerationSd) = fitlerResult.Select(S => S.RegenerationRatio).MeanStandardDeviation();
                        // When this phase group has no kinetics, PKD mean and SD are both NaN.
                        var (pkdAvg, pkdSd) = kineticResult != null ? kineticResult.MeanStandardDeviation() : (double.NaN, double.NaN);
                        // Spots, and the queries behind these statistics, are deferred, so they
                        // read the filter results again whenever they are enumerated.
                        yield return new SummerizedResponseResult()
                        {
                            SpotGroupName = spotGroup.Key,
                            PhaseGroupName = phaseGroup.Key.Item1,
                            OriginalFileName = phaseGroup.Key.Item2,
                            TotalPhaseCount = totalPhaseCount,
                            PassedPhaseCount = passedPhaseCount,
                            PassedSpotCount = passedSpotCount,
                            TotalSpotCount = totalCount,
                            Spots = spotGroup.Select(s => (s.Row, s.Col)),
                            MinimalResponseConcentration = minResConc,
                            RepresentativeConcentration = new ConcentrationTextExpression( phase==null? float.NaN: phase.Concentration),
                            AssosiationAverage = (float)assosiationAvg,
                            AssosiationSD = (float)assosiationSd,
                            DissosiationAverage = (float)dissosiationAvg,
                            DissosiationSD = (float)dissosiationSd,
                            RegenerationAverage = (float)regenerationAvg,
                            RegenerationSD = (float)regenerationSd,
                            PKDAverage = (float)pkdAvg,
                            PKDSD = (float)pkdSd,
                            PKDSpotCount = kineticResult?.Count() ?? 0
                        };
                    }
                }
            }
        }
        public string SpotGroupName { get; protected set; } = string.Empty;
        public string PhaseGroupName { get; protected set; } = string.Empty;
        public string OriginalFileName { get; protected set; } = string.Empty;

        /// <summary>
        /// A majority of spots must pass. For example, 2 of 4 is not a hit, but 3 of 4 is.
        /// </summary>
        public bool IsHit
        {
            get
            {
                return PassedSpotCount > TotalSpotCount / 2.0f;
            }
        }

        public int PassedPhaseCount { get; protected set; }
        public int TotalPhaseCount { get; protected set; }
        public string PhaseCountText
        {
            get
            {
                return $"{PassedPhaseCount}/{TotalPhaseCount}";
            }
        }

        public float MinimalResponseConcentration { get; protected set; } = float.NaN;

        public string PhaseDiscriptionText
        {
            get
            {
                // Gives e.g. "1.2E-004\t(3/5)"; a group with no passing phase shows infinity.
                return $"{MinimalResponseConcentration.ToString("E1")}\t({PhaseCountText})";
            }
        }

        public int PassedSpotCount { get; protected set; }
        public int TotalSpotCount { get; protected set; }
        public string CountText
        {
            get
            {
                return $"{PassedSpotCount}/{TotalSpotCount}";
            }
        }

        /// <summary>
        /// Yields NaN when TotalSpotCount is 0.
        /// </summary>
        public float PassRatio => ((float)PassedSpotCount) / TotalSpotCount;

        /// <summary>
        /// Instances come only from GenerateSummary.
        /// </summary>
        private SummerizedResponseResult() { }

        public float AssosiationAverage { get; protected set; } = float.NaN;
        public float AssosiationSD { get; protected set; } = float.NaN;
        public IEnumerable<(int, int)> Spots { get; protected set; }
        public float Concentration { get { return RepresentativeConcentration.Concentration; } }
        public ConcentrationTextExpression RepresentativeConcentration { get; protected set; }
        /// <summary>
        /// The SE values divide the SD by the square root of TotalSpotCount, e.g. SD 0.4 over 4
        /// spots gives 0.2; PKDSE uses the count of spots with a pKD.
        /// </summary>
        public float AssosiationSE
        {
            get
            {
                return AssosiationSD / MathF.Sqrt(TotalSpotCount);
            }
        }
        /// <summary>
        /// F2 formatting gives e.g. "1.23 ±0.06"; the other text properties use the same pattern.
        /// </summary>
        public string AssosiationText
        {
            get
            {
                return AssosiationAverage.ToString("F2") + " ±" + AssosiationSD.ToString("F2");
            }
        }
        public float DissosiationAverage { get; protected set; } = float.NaN;
        public float DissosiationSD { get; protected set; } = float.NaN;
        public string DissosiationText
        {
            get
            {
                return DissosiationAverage.ToString("F2") + " ±" + DissosiationSD.ToString("F2");
            }
        }
        public float DissosiationSE
        {
            get
            {
                return DissosiationSD / MathF.Sqrt(TotalSpotCount);
            }
        }
        public string RegenerationText
        {
            get
            {
                return RegenerationAverage.ToString("F2") + " ±" + RegenerationSD.ToString("F2");
            }
        }
        public float RegenerationSE
        {
            get
            {
                return RegenerationSD / MathF.Sqrt(TotalSpotCount);
            }
        }
        public float RegenerationAverage { get; protected set; } = float.NaN;
        public float RegenerationSD { get; protected set; } = float.NaN;

        public float PKDAverage { get; protected set; } = float.NaN;
        public float PKDSD { get; protected set; } = float.NaN;
        public int PKDSpotCount { get; protected set; }
        public string PKDText
        {
            get
            {
                return PKDAverage.ToString("F2") + " ±" + PKDSD.ToString("F2");
            }
        }
        public float PKDSE
        {
            get
            {
                return PKDSD / MathF.Sqrt(PKDSpotCount);
            }
        }
    }
}
