/*
 * Keeps two lists of loaded SPRi experiments, one included in the replicate comparison and one
 * excluded, and moves items between them through relay commands bound by the hosting control. The
 * refresh command rebuilds both lists from the experiment documents open under the master layout
 * root, keeping each experiment's current list choice. The comparison parameters are saved as
 * attributes of this document's layout element and restored from it by reflection. A static helper
 * yields every subset of a sequence.
 */
using AvalonDock.Layout;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Media3D;
using System.Xml;
using System.Xml.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelreDor.DockingManagerUserControls;
using WeltaDor;
using WeltaDor.Chemistry;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using static WelreDor.Progress;

namespace WelreDor.DockingManagerDataModels
{
    public partial class CompareReplicationLayoutDocument : LayoutDocument
    {
        private int VennCount = 0;
        private ReplicationCompareResult? selectedCompareResult;
        private ReplicationCompareEntry? selectedEntry;
        private int exportMinUserRating = 0;


        public ProgressBarManager ProgressManager { get; private init; } = new();
        public ObservableCollection<SPRiExperimentDataModel> Experiments { get; private init; } = new();
        public ObservableCollection<SPRiExperimentDataModel> ExperimentsExcluded { get; private init; } = new();
        public LibraryStatistics LibraryInfo { get; init; } = new();

        private Dictionary<List<(SPRiExperimentDataModel Experiment, IEnumerable<SampleFlowPhase> SensorSpectrum)>, List<string>?> VenniSource { get; set; } = new();
        public VennData VennDataOri { get; private init; } = new();
        [XmlIgnore] public ObservableCollection<ReplicationCompareResult> CompareResults { get; private init; } = new();
        [XmlIgnore] public CollectionViewSource SelectedCompareResultViewSource { get; private init; } = new();
        public CompareReplicationParameter CompareParams { get; private set; } = new();

        private int exportMinReplication = 2;
        private Dictionary<string, string> ReferencePlateInfo { get; set; } = new();
        private Dictionary<string, string> ExportNameLookupTable { get; init; } = new();
        public bool IgnorStructureGroups { get; set; } = true;

        /// <summary>
        /// Makes this document the control's DataContext, so the control's bindings resolve the
        /// commands and collections defined here.
        /// </summary>
        public CompareReplicationLayoutDocument()
        {
            var content = new CompareReplicationControl();
            Title = "Replication Compare";
            Content = content;
            content.DataContext = this;
        }

        #region Read & Write
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            // Writes each public property of the parameter object as an attribute named after it,
            // including read-only ones, which reading later skips.
            foreach (var prop in typeof(CompareReplicationParameter).GetProperties())
            {
                writer.WriteStartAttribute(prop.Name);
                writer.WriteValue(prop.GetValue(CompareParams));
                writer.WriteEndAttribute();
            }
        }
        public override void ReadXml(XmlReader reader)
        {
            // Parameter attributes are read first, while the reader is still on this element, and
            // only then is the reader handed to the base.
            foreach (var prop in typeof(CompareReplicationParameter).GetProperties())
            {
                if (prop.CanWrite == true && reader.MoveToAttribute(prop.Name))
                {
                    // Only string, int, double and bool properties are restored. Properties of
                    // other types, and attributes missing from the file, keep the values of the
                    // freshly created parameter object.
                    switch (prop.PropertyType.Name)
                    {
                        case "String":
                            prop.SetValue(CompareParams, reader.Value);
                            break;
                        case "Int32":
                            prop.SetValue(CompareParams, XmlConvert.ToInt32(reader.Value));
                            break;
                        case "Double":
                            prop.SetValue(CompareParams, XmlConvert.ToDouble(reader.Value));
                            break;
                        case "Boolean":
                            prop.SetValue(CompareParams, bool.Parse(reader.Value));
                            break;
                        default:
                            break;
                    }
                }
            }

            base.ReadXml(reader);
        }       
        #endregion

        #region Command
        [RelayCommand]
        void MoveExperimentToExcluded(object exp)
        {
            // Arguments that are not experiments are ignored. Otherwise the experiment ends up at
            // the end of the excluded list.
            if (exp is SPRiExperimentDataModel e)
            {
                this.Experiments.Remove(e);
                this.ExperimentsExcluded.Add(e);
            }
        }
        [RelayCommand]
        void MoveExperimentToIncluded(object exp)
        {
            // Mirrors the exclude command: the experiment is taken out of the excluded list and
            // appended to the included one.
            if (exp is SPRiExperimentDataModel e)
            {
                this.ExperimentsExcluded.Remove(e);
                this.Experiments.Add(e);
            }
        }
        [RelayCommand]
        private void RefreshExperiments()
        {
            // Only experiments whose documents are open and loaded count as available, and any
            // null models are filtered out here.
            var experimentsProvided = this
                .FindParent<AnalyzerMasterLayoutRoot>()
                .Descendents()
                .OfType<ExperimentLayoutDocument>()
                .Select(s => s.ExperimentDataModel)
                .Where(s => s != null && s.IsLoaded == true)
                .ToList();

            // Iterates over a snapshot because removing items from an ObservableCollection while
            // enumerating it throws.
            foreach (var exp in Experiments.ToArray())
                if (!experimentsProvided.Contains(exp))
                    Experiments.Remove(exp);

            foreach (var exp in ExperimentsExcluded.ToArray())
                if (!experimentsProvided.Contains(exp))
                    ExperimentsExcluded.Remove(exp);


            // Newly available experiments are added to the included list. Ones already in either
            // list stay where they are, so an exclusion survives a refresh.
            foreach (var exp in experimentsProvided)
            {
                if (exp == null)
                    continue;

                if (!Experiments.Contains(exp) && !ExperimentsExcluded.Contains(exp))
                    Experiments.Add(exp);
            }
        }
        #endregion


        /// <summary>
        /// Yields the empty set and then, for each item, that item prefixed to every subset of the
        /// items after it. For example, {a,b,c} gives {}, {a}, {a,b}, {a,b,c}, {a,c}, {b}, {b,c},
        /// {c}, so 2^n results in all.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> GetCombinations<T>(IEnumerable<T> collection)
        {
            yield return Enumerable.Empty<T>();

            foreach (var item in collection)
            {
                // Finds the items after the current one by skipping up to its first Equals match,
                // so the collection is enumerated again at every level.
                var rest = collection.SkipWhile(e => !e.Equals(item)).Skip(1);
                foreach (var combo in GetCombinations(rest))
                    yield return new[] { item }.Concat(combo);
            }
        }
    }
}
