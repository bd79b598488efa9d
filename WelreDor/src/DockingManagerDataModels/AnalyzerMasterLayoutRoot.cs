/*
 * Keeps the docking layout of the analyser: it writes and reads the whole layout tree as XML,
 * opens experiment archives as documents and keeps at most one instance of each tool document.
 * WriteXml emits fixed child elements in a set order, and ReadXml walks the same order through
 * ReadRootPanel, ReadElement, ReadElementList and FillLayoutAnchorSide, so the two must change
 * together. Document lookups always search the live tree with Descendents, so no list of open
 * documents is stored. Selection events from the video and replication documents flow through
 * SelectedChangedHandler into RefreshPlotViewer, which first points the static LocalCache at the
 * matching experiment and then redraws the plot whose ContentId is "Main". ClearEmpty runs after
 * panes are added or floated, so empty panes are pruned and the root panel always keeps a document
 * pane.
 */
using AvalonDock;
using AvalonDock.Layout;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WeltaDor;
using WeltaDor.Chemistry;
using WelreDor.Chemistry;
using WelreDor.DockingManagerUserControls;
using WelreDor.DockingManagerUserControls.ViewModels;
using WelreDor.DockingManagerWindows;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using LayoutAnchorablePane = AvalonDock.Layout.LayoutAnchorablePane;

namespace WelreDor.DockingManagerDataModels
{
#pragma warning disable CA2235

    [Serializable]
    public partial class AnalyzerMasterLayoutRoot : LayoutRoot, IXmlSerializable
    {
        /// <summary>
        /// Lock and cache belong to each layout instance, not to the type; the lock only guards
        /// building a serializer for a type not yet cached.
        /// </summary>
        readonly object s_lock = new();
        readonly ConcurrentDictionary<Type, XmlSerializer> s_cache = new();

        /// <summary>
        /// ContentId of an experiment document; RefreshPlotViewer uses it to find the experiment
        /// when the last focused document is not an experiment.
        /// </summary>
        public string LastDocID { get; set; }

        /// <summary>
        /// Stored as the root element's attribute by WriteXml and restored by ReadXml; nothing else
        /// in this class reads it.
        /// </summary>
        bool _updateToPreview = false;
        public bool UpdateToPreview { get { return _updateToPreview; } set { _updateToPreview = value; } }

        public AnalyzerMasterLayoutRoot()
        {
            // Floating a document or anchorable can leave its old pane empty, so adding a floating
            // window triggers pruning right away.
            ElementAdded += (s, e) =>
            {
                if (e.Element is LayoutFloatingWindow)
                {
                    ClearEmpty();
                }
            };
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // ReadXml compares against the exact text "true", so any other spelling, for example
            // "True", reads back as false.
            writer.WriteAttributeString("UpdateToPreview", UpdateToPreview ? "true" : "false");
            writer.WriteStartElement("RootPanel");
            RootPanel?.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("TopSide");
            TopSide?.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("RightSide");
            RightSide?.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("LeftSide");
            LeftSide?.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("BottomSide");
            BottomSide?.WriteXml(writer);
            writer.WriteEndElement();
            // Each floating window and hidden anchorable becomes an element named by its runtime
            // type name, for example LayoutAnchorableFloatingWindow, which ReadElement maps back
            // to a type when loading.
            writer.WriteStartElement("FloatingWindows");
            foreach (LayoutFloatingWindow floatingWindow in FloatingWindows)
            {
                writer.WriteStartElement(floatingWindow.GetType().Name);
                floatingWindow.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteStartElement("Hidden");
            foreach (var anchorable in Hidden)
            {
                writer.WriteStartElement(anchorable.GetType().Name);
                anchorable.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads the elements in exactly the order WriteXml writes them: RootPanel, TopSide,
        /// RightSide, LeftSide, BottomSide, FloatingWindows, Hidden. A self-closing root returns at
        /// once and leaves every part of the layout as it was.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.MoveToAttribute("UpdateToPreview"))
            {
                UpdateToPreview = reader.Value == "true";
            }

            // MoveToAttribute leaves the reader on the attribute node; this step moves it back to
            // the root element so the empty-element check and child reads start there.
            reader.MoveToContent();

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            // A null list means the root element closed with no children; the existing RootPanel
            // is then kept rather than replaced.
            var list = ReadRootPanel(reader, out var orientation, out var canDock);

            if (list != null)
            {
                RootPanel = new LayoutPanel { Orientation = orientation, CanDock = canDock };
                foreach (var item in list)
                {
                    RootPanel.Children.Add(item);
                }
            }

            // Each side is replaced by a fresh empty side before reading, so an empty or missing
            // side element still clears sides from an earlier layout. ReadElement returns non-null
            // only when the side element has content and the reader has stepped inside it.
            TopSide = new LayoutAnchorSide();
            if (ReadElement(reader) != null) FillLayoutAnchorSide(reader, TopSide);

            RightSide = new LayoutAnchorSide();
            if (ReadElement(reader) != null) FillLayoutAnchorSide(reader, RightSide);

            LeftSide = new LayoutAnchorSide();
            if (ReadElement(reader) != null) FillLayoutAnchorSide(reader, LeftSide);

            BottomSide = new LayoutAnchorSide();
            if (ReadElement(reader) != null) FillLayoutAnchorSide(reader, BottomSide);

            // Clear runs before reading, so the restored layout holds only the windows stored in
            // the XML.
            FloatingWindows.Clear();
            var items1 = ReadElementList(reader, true);
            foreach (var item in items1)
                FloatingWindows.Add((LayoutFloatingWindow)item);

            Hidden.Clear();
            var items2 = ReadElementList(reader, false);
            foreach (var item in items2)
                Hidden.Add((LayoutAnchorable)item);

            // Consumes the end tag of the root element after the Hidden list.
            reader.ReadEndElement();
        }

        /// <summary>
        /// Reads the RootPanel wrapper element, whose attributes carry the panel's orientation and
        /// dock flag, and returns its child elements. Defaults are Horizontal and docking allowed;
        /// it returns null when the root element closes right after opening.
        /// </summary>
        List<ILayoutPanelElement> ReadRootPanel(System.Xml.XmlReader reader, out Orientation orientation, out bool canDock)
        {
            orientation = Orientation.Horizontal;
            canDock = true;
            var list = new List<ILayoutPanelElement>();
            var name = reader.LocalName;
            reader.Read();
            if (reader.LocalName.Equals(name) && reader.NodeType == System.Xml.XmlNodeType.EndElement)
                return null;
            while (reader.NodeType == System.Xml.XmlNodeType.Whitespace)
                reader.Read();
            // The Orientation attribute is parsed case-insensitively. A missing CanDock keeps
            // docking on, while a present value must be "true" or "false" in any letter case.
            if (reader.LocalName.Equals("RootPanel"))
            {
                orientation = (Orientation)Enum.Parse(typeof(Orientation), reader.GetAttribute("Orientation"), true);
                canDock = reader.GetAttribute("CanDock") is string canDockText ? bool.Parse(canDockText) : true;
                reader.Read();
                while (true)
                {
                    // Children are gathered until the wrapper's end tag; each child is
                    // deserialized whole, so the reader ends each pass on the next sibling or the
                    // end tag.
                    if (ReadElement(reader) is ILayoutPanelElement element)
                        list.Add(element);
                    else if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                        break;
                }
            }
            // Consumes the end tag of the wrapper, or of whatever element the reader stands on
            // when no RootPanel wrapper was found.
            reader.ReadEndElement();
            return list;
        }

        /// <summary>
        /// Reads one wrapper element (FloatingWindows or Hidden) and returns the deserialized
        /// children of the requested kind. If the reader already stands on an end tag, or the
        /// wrapper is self-closing, it returns an empty list and does not move past anything else.
        /// </summary>
        List<object> ReadElementList(System.Xml.XmlReader reader, bool isFloatingWindow)
        {
            var list = new List<object>();

            while (reader.NodeType == System.Xml.XmlNodeType.Whitespace)
                reader.Read();

            if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                return list;

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return list;
            }

            var name = reader.LocalName;
            reader.Read();
            if (reader.LocalName.Equals(name) && reader.NodeType == System.Xml.XmlNodeType.EndElement)
                return null;
            while (reader.NodeType == System.Xml.XmlNodeType.Whitespace)
                reader.Read();
            // Reading stops at the first child that is not of the requested kind; ReadElement
            // returns null at the wrapper's end tag, which ends the loop there.
            while (true)
            {
                if (isFloatingWindow)
                {
                    if (ReadElement(reader) is LayoutFloatingWindow floatingWindow)
                        list.Add(floatingWindow);
                    else
                        break;
                }
                else
                {
                    if (ReadElement(reader) is LayoutAnchorable anchorable)
                        list.Add(anchorable);
                    else
                        break;
                }
            }

            // Consumes the wrapper's end tag, so the next call starts on the following sibling
            // element.
            reader.ReadEndElement();
            return list;
        }

        /// <summary>
        /// Deserializes the element the reader stands on, after skipping whitespace; returns null
        /// at an end tag. Known AvalonDock element names map straight to their types, and any other
        /// name is looked up by simple type name across loaded assemblies, throwing when none
        /// matches.
        /// </summary>
        object ReadElement(System.Xml.XmlReader reader)
        {
            while (reader.NodeType == System.Xml.XmlNodeType.Whitespace)
                reader.Read();
            if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                return null;

            Type t;
            switch (reader.LocalName)
            {
                case "LayoutAnchorablePaneGroup":
                    t = typeof(LayoutAnchorablePaneGroup);
                    break;
                case "LayoutAnchorablePane":
                    t = typeof(LayoutAnchorablePane);
                    break;
                case "LayoutAnchorable":
                    t = typeof(LayoutAnchorable);
                    break;
                case "LayoutDocumentPaneGroup":
                    t = typeof(LayoutDocumentPaneGroup);
                    break;
                case "LayoutDocumentPane":
                    t = typeof(LayoutDocumentPane);
                    break;
                case "LayoutDocument":
                    t = typeof(LayoutDocument);
                    break;
                case "LayoutAnchorGroup":
                    t = typeof(LayoutAnchorGroup);
                    break;
                case "LayoutPanel":
                    t = typeof(LayoutPanel);
                    break;
                case "LayoutDocumentFloatingWindow":
                    t = typeof(LayoutDocumentFloatingWindow);
                    break;
                case "LayoutAnchorableFloatingWindow":
                    t = typeof(LayoutAnchorableFloatingWindow);
                    break;
                case "LeftSide":
                case "RightSide":
                case "TopSide":
                case "BottomSide":
                    // Side elements are not deserialized here: a self-closing side is consumed and
                    // gives null, otherwise the reader steps inside and the boxed result of Read
                    // is returned only as a non-null signal that the caller should read anchor
                    // groups.
                    if (reader.IsEmptyElement)
                    {
                        reader.Read();
                        return null;
                    }
                    return reader.Read();
                default:
                    t = FindType(reader.LocalName);
                    if (t == null)
                        throw new ArgumentException("AvalonDock.LayoutRoot doesn't know how to deserialize " + reader.LocalName);
                    break;
            }
            // The serializer consumes the whole element, including its end tag.
            return GetSerializer(t).Deserialize(reader);
        }

        /// <summary>
        /// Returns one XmlSerializer per type for the life of this layout. The first lookup skips
        /// the lock; the second, inside the lock, stops two threads from both building a serializer
        /// for the same type.
        /// </summary>
        public XmlSerializer GetSerializer(Type targetType)
        {
            XmlSerializer serializer;
            if (s_cache.TryGetValue(targetType, out serializer))
            {
                return serializer;
            }

            lock (s_lock)
            {
                if (!s_cache.TryGetValue(targetType, out serializer))
                {
                    serializer = XmlSerializer.FromTypes(new Type[] { targetType })[0];
                    s_cache.TryAdd(targetType, serializer);
                }
            }

            return serializer;
        }

        /// <summary>
        /// Finds the first type whose simple name equals the element name, without namespaces.
        /// Sorting on a != avalonAssembly puts false first, so the AvalonDock assembly is searched
        /// before all others and wins any name clash; assemblies whose types cannot be loaded are
        /// skipped.
        /// </summary>
        internal static Type FindType(string name)
        {
            var avalonAssembly = Assembly.GetAssembly(typeof(LayoutRoot));
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a != avalonAssembly))
            {
                try
                {
                    foreach (var type in assembly.GetTypes())
                    {
                        if (type.Name.Equals(name))
                            return type;
                    }
                }
                catch (ReflectionTypeLoadException) { /* swallow exception */ }
            }
            return null;
        }

        /// <summary>
        /// Called with the reader already inside a side element; collects anchor groups up to the
        /// side's end tag and consumes it. The groups are attached only after the end tag is read.
        /// </summary>
        void FillLayoutAnchorSide(System.Xml.XmlReader reader, LayoutAnchorSide layoutAnchorSide)
        {
            List<LayoutAnchorGroup> anchorGroups = new List<LayoutAnchorGroup>();

            while (true)
            {
                if (ReadElement(reader) is LayoutAnchorGroup group)
                    anchorGroups.Add(group);
                else if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                    break;
            }

            reader.ReadEndElement();

            foreach (var group in anchorGroups)
                layoutAnchorSide.Children.Add(group);
        }

        /// <summary>
        /// Opens an experiment file as a document, or activates the document that already has it. A
        /// ".zip" path is mapped to a sibling ".sprianalysis" path, for example exp.zip becomes
        /// exp.sprianalysis, and that mapped path is what documents store and compare. Every
        /// exception ends in a single error message box.
        /// </summary>
        public void OpenExperiment(string url)
        {
            try
            {
                FileInfo fi = new FileInfo(url);
                // The extension test is case-sensitive, so only a lowercase ".zip" is rewritten;
                // the existence check below uses the original path, not the mapped one.
                var path = fi.Extension == ".zip" ? fi.FullName.Substring(0, fi.FullName.Length - 4) + ".sprianalysis" : fi.FullName;

                if (fi.Exists)
                {
                    var documents = this.Descendents().OfType<ExperimentLayoutDocument>();
                    if (documents != null && documents.Any())
                    {
                        foreach (var document in documents)
                        {
                            if (document != null && document.FileURL == path)
                            {
                                ActiveContent = document;
                                // A document whose data model is null counts as loaded because of
                                // "?? true", so it only gets the already-open message; a model
                                // that exists but is not loaded is reloaded in place.
                                if (!(document.ExperimentDataModel?.IsLoaded ?? true))
                                {
                                    document.ReloadExperimentCommand.Execute(null);
                                }
                                else
                                {
                                    MessageBox.Show("Selected File Has Already Been Opened");
                                }
                                return;
                            }
                        }
                    }
                }
                else
                {
                    MessageBox.Show("File Does Not Exist");
                    return;
                }

                var doc = new ExperimentLayoutDocument
                {
                    FileURL = path,
                    ContentId = Guid.NewGuid().ToString(),
                };
                // The experiment takes the document's ContentId, which is set only after the constructor.
                doc.ExperimentDataModel.Id = doc.ContentId;

                // A new document joins the pane of the active experiment, else the pane of the
                // first experiment document found, else a new pane appended to the root panel.
                LayoutDocumentPane pane = (ActiveContent as ExperimentLayoutDocument)?.FindParent<LayoutDocumentPane>();
                pane ??= this.Descendents().OfType<ExperimentLayoutDocument>().FirstOrDefault()?.Parent as LayoutDocumentPane;
                if (pane is null)
                {
                    pane = new LayoutDocumentPane();
                    pane.Children.Add(doc);
                    RootPanel.Children.Add(pane);
                    ClearEmpty();
                }
                else
                {
                    pane.Children.Add(doc);
                }

                ActiveContent = doc;
                // Loading runs only after the document is in the tree and active.
                doc.ReloadExperimentCommand.Execute(null);
            }
            catch
            {
                MessageBox.Show("File Open Error");
            }
        }

        /// <summary>
        /// Rebuilds an experiment archive from a folder of raw curve files chosen by picking any
        /// one of them. It writes a generalMeta file, default spot and flow definitions when
        /// missing, zips the folder's top-level files next to the folder and opens that zip.
        /// </summary>
        [RelayCommand]
        public void RescueUnpackedData()
        {
            OpenFileDialog ofd = new OpenFileDialog() 
            { Filter = "*.curve|*.curve" };
            try
            {
                if (ofd.ShowDialog() == true)
                {
                    FileInfo fi = new FileInfo(ofd.FileName);
                    DirectoryInfo d = fi.Directory;
                    int maxrow = 0;
                    int maxcol = 0;
                    long minSize = int.MaxValue;

                    // Curve file names are split on "-" and their first two parts read as
                    // zero-based row and column, for example "3-7-a.curve" gives row 3 and column
                    // 7. A file whose second part is not a number throws and ends in the error
                    // message.
                    foreach (var file in d.GetFiles())
                    {
                        var splited = file.Name.Split("-");
                        if (splited.Last().EndsWith(".curve"))
                        {
                            maxrow = Math.Max(maxrow, int.Parse(splited[0]));
                            maxcol = Math.Max(maxcol, int.Parse(splited[1]));
                        }

                        // minSize runs over the curve files only, counting whole
                        // floats: a smallest file of 40000 bytes gives 10000.
                        if (splited.Last().EndsWith(".curve"))
                            minSize = Math.Min(file.Length / sizeof(float), minSize);
                    }

                    var name = d.FullName + "\\generalMeta";
                    // Writes four lines: the fixed 8, row count, column count and minimum float
                    // count; the largest indices 3 and 7 give 4 rows and 8 columns.
                    File.WriteAllText(name, $"8\n{maxrow + 1}\n{maxcol + 1}\n{minSize}");


                    // Existing definition files are left untouched, so hand-made spot or flow
                    // definitions survive a rescue.
                    if (!File.Exists(d.FullName + "\\SpotDefinitions.xml"))
                    {
                        var xmlFormat = new XmlSerializer(typeof(List<SampleSpotDisplayModel>));
                        var spots = new List<SampleSpotDisplayModel>();
                        for (int r = 0; r <= maxrow; r++)
                            for (int c = 0; c <= maxcol; c++)
                            {
                                // Names are one-based while Row and Col stay zero-based, so row 0,
                                // column 2 is named "1,3"; one spot is made for every cell of the
                                // grid.
                                spots.Add(new SampleSpotDisplayModel()
                                {
                                    Name = $"{r + 1},{c + 1}",
                                    Row = r,
                                    Col = c,
                                });
                            }
                        using FileStream file
                            = new(d.FullName + "\\SpotDefinitions.xml", FileMode.OpenOrCreate);

                        xmlFormat.Serialize(file, spots);
                    }

                    if (!File.Exists(d.FullName + "\\FlowDefinitions.xml"))
                    {
                        var xmlFormat = new XmlSerializer(typeof(List<SampleFlowPhase>));
                        // A single placeholder phase, kept out of analysis, gives the archive a
                        // valid flow list.
                        var flows = new List<SampleFlowPhase>() { new() { Name = "Dummy", ExcludeFromAnalysis = true } };
                        using FileStream file
                            = new(d.FullName + "\\FlowDefinitions.xml", FileMode.OpenOrCreate);

                        xmlFormat.Serialize(file, flows);
                    }

                    // ZipArchiveMode.Create cannot open a file that already exists, so any earlier
                    // archive is deleted first.
                    if (File.Exists(d.FullName + ".zip"))
                    {
                        File.Delete(d.FullName + ".zip");
                    }

                    // Built after the meta and definition files are written, so they are packed
                    // too; subfolders are not included.
                    using (var zipfile = ZipFile.Open(d.FullName + ".zip", ZipArchiveMode.Create))
                    {
                        foreach (var item in d.GetFiles())
                        {
                            zipfile.CreateEntryFromFile(item.FullName, item.Name);
                        }
                    }

                    // OpenExperiment maps this zip path to the matching ".sprianalysis" path.
                    OpenExperiment(d.FullName + ".zip");
                }
            }
            catch
            {
                MessageBox.Show("Resecu Error");
            }
        }

        [RelayCommand]
        public void AnalyzeVideos()
        {
            var content = new Reanalysis() { DataContext = new ReanalysisDataModel() };
            content.ShowInDialog("Reanalyze Video", 800, 600);
        }

        /// <summary>
        /// Layout file "previous.xml" in the executable's folder; null when the process module path
        /// or its folder cannot be found.
        /// </summary>
        [XmlIgnore]
        public static string SaveLoadPath
        {
            get
            {
                var path = Process.GetCurrentProcess()?.MainModule?.FileName;
                if (path == null) return null;
                path = new FileInfo(path).DirectoryName;
                return path == null ? null : path + "\\previous.xml";
            }
        }

        /// <summary>
        /// Gives the first plot document a fresh PlotControl and forwards its view model's
        /// DisplayedChanged event to that document; the cast assumes the control's DataContext is a
        /// PlotVM.
        /// </summary>
        [Obsolete("这个方法以后要移除掉，所有加载都已改随着Layout的序列化自动完成，不应该有这种奇怪的东西破坏自动化逻辑")]
        public void RestorePlot()
        {
            var plot = this.Descendents().OfType<PlotLayoutDocument>().FirstOrDefault();
            if (plot != null)
            {
                PlotControl pc = new PlotControl(null, null);
                ((pc.DataContext as PlotVM)!).DisplayedChanged += plot.ChangeDisplayed;
                plot.Content = pc;
            }
        }

        /// <summary>
        /// Hooks selection events of a video document and replication comparer already in the tree,
        /// for documents not built by the open commands below. Each call subscribes again, so
        /// calling it twice on the same documents makes every handler run twice.
        /// </summary>
        public void InitEvent()
        {
            var videoControl = this.Descendents().OfType<VideoLayoutDocument>().FirstOrDefault();
            if (videoControl != null)
            {
                if ((videoControl.Content as VideoControl) is VideoControl control)
                {
                    control.VideoSpotsChanged += SelectedChangedHandler;
                    if ((control.DataContext as VideoVM) is VideoVM vm)
                    {
                        vm.OnlySelectedSpots += OnlySelectedSpots;
                    }
                }
            }
            var singleReplicationComparer = this.Descendents().OfType<CompareReplicationLayoutDocument>().FirstOrDefault();
            if (singleReplicationComparer != null)
            {
                singleReplicationComparer.SelectedEntryChanged += SelectedChangedHandler;
            }
        }

        /// <summary>
        /// Saves every loaded experiment to its own FileURL. Any exception is swallowed, which also
        /// skips the experiments after the one that failed.
        /// </summary>
        public void AutoSave()
        {
            try
            {
                var experiments = this.Descendents().OfType<ExperimentLayoutDocument>().ToList();
                if (experiments != null)
                    foreach (var experiment in experiments)
                    {
                        if (experiment.ExperimentDataModel != null && experiment.ExperimentDataModel.IsLoaded)
                        {
                            experiment.ExperimentDataModel.SaveData(experiment.FileURL);
                        }
                    }
            }
            catch { }
        }

        /// <summary>
        /// Removes an element and then climbs the tree, removing each parent that became empty, for
        /// example an emptied pane and then a group left with no children. It stops at the root
        /// panel, at a floating window, or at the first parent that still has children.
        /// </summary>
        private void RecursiveRemove(ILayoutElement ele)
        {
            var parent = ele.Parent;
            while (parent != null)
            {
                parent.RemoveChild(ele);
                if (parent.ChildrenCount == 0 && parent != RootPanel && parent is not LayoutFloatingWindow)
                {
                    ele = parent;
                    parent = ele.Parent;
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The pane list is copied with ToList because removing panes changes the tree while it
        /// would be enumerated. With fillRootPanelIfEmpty, an empty root panel gets a new document
        /// pane, so new documents always have a pane to join.
        /// </summary>
        public void ClearEmpty(bool fillRootPanelIfEmpty = true)
        {
            foreach (var item in this.Descendents().OfType<ILayoutPane>().ToList())
            {
                if (item.ChildrenCount == 0)
                {
                    RecursiveRemove(item);
                }
            }
            if (fillRootPanelIfEmpty)
            {
                if (RootPanel.ChildrenCount == 0)
                {
                    RootPanel.Children.Add(new LayoutDocumentPane());
                }
            }
        }

        /// <summary>
        /// Returns the first document of type T in the tree, or null when none is open.
        /// </summary>
        public T FindSingletonComponent<T>() where T : LayoutDocument
            => this.Descendents().OfType<T>().FirstOrDefault();

        /// <summary>
        /// Returns the open document of type T if there is one, without calling construction, so
        /// handlers attached in a factory are attached only once. Otherwise the new document gets
        /// its own pane appended to the root panel; it is not activated.
        /// </summary>
        public T OpenSingletonComponent<T>(Func<T> construction) where T : LayoutDocument
        {
            T doc = this.Descendents().OfType<T>().FirstOrDefault();
            if (doc == null)
            {
                LayoutDocumentPane pane1 = new LayoutDocumentPane();
                T doc1 = construction();
                pane1.Children.Add(doc1);
                RootPanel.Children.Add(pane1);
                ClearEmpty();
                return doc1;
            }
            else
                return doc;
        }

        [RelayCommand]
        public void OpenVideoViewer()
        {
            // When the last focused document is not an experiment, LocalCache keeps whatever
            // values it held before.
            if (LastFocusedDocument is ExperimentLayoutDocument experiment) //反射前需要刷新静态量
            {
                LocalCache.CurrentDataAccessor = experiment.ExperimentDataModel?.GetDataAccessor();
                LocalCache.CurrentDataModel = experiment.ExperimentDataModel?.GetExperiment();
            }


            // The factory wires the video control to the plot and spot-filter handlers only when a
            // new video document is built.
            OpenSingletonComponent(() =>
            {
                var doc = new VideoLayoutDocument()
                {
                    ContentId = "Video"
                };
                if (doc.Content is VideoControl control)
                {
                    control.VideoSpotsChanged += SelectedChangedHandler;
                    if ((control.DataContext as VideoVM)is VideoVM vm)
                    {
                        vm.OnlySelectedSpots += OnlySelectedSpots;
                    }
                }
                return doc;
            });
        }

        /// <summary>
        /// The "Main" ContentId is what RefreshPlotViewer looks for, so only this plot document
        /// receives selection updates.
        /// </summary>
        [RelayCommand]
        public void OpenPlotViewer() => OpenSingletonComponent(()
            => new PlotLayoutDocument { ContentId = "Main" });

        [RelayCommand]
        public void OpenChemicalStructureViewer() => OpenSingletonComponent(()
            => new SampleInfoLayoutDocument());

        /// <summary>
        /// Comparer selections go through SelectedChangedHandler into the main plot.
        /// </summary>
        [RelayCommand]
        public void OpenReplicationComparer() => OpenSingletonComponent(() =>
        {
            var cr = new CompareReplicationLayoutDocument();
            cr.SelectedEntryChanged += SelectedChangedHandler;
            return cr;
        });

        [RelayCommand]
        public void OpenCurveSimulatior() => OpenSingletonComponent(()
            => new ModelSimulationLayoutDocument());

        [RelayCommand]
        public void OpenExternalDataFittingTool() => OpenSingletonComponent(()
            => new FitExternalDataLayoutDocument());

        [RelayCommand]
        public void AnalyzeFlowLaminarity() => new WdAnalyzeFlowLaminarity().ShowDialog();

        [RelayCommand]
        public void OpenDrugLibraryViewer()
        {
            var w = new LibraryViewer();
            w.ShowInDialog("Library Viewer", 800, 600);
        }

        /// <summary>
        /// Redraws the "Main" plot document; does nothing when it is not open. Without flowPhase
        /// only the spots are redrawn; with flowPhase the phases, kinetics, clearing flag and
        /// experiment name are also passed on. A given source is the experiment the spots belong
        /// to.
        /// </summary>
        public void RefreshPlotViewer(List<SampleSpotDisplayModel> spots, List<SampleFlowPhase> flowPhase = null, FittingResultGroup kinetics = null, bool isClearCanvas = true, string experimentName = "", SPRiExperimentDataModel source = null)
        {
            // Without a source, the experiment comes from the last focused document, or, when
            // that is not an experiment, from the document whose ContentId equals LastDocID.
            Func<ExperimentLayoutDocument, bool> match = it => it.ContentId == LastDocID;
            var experiment = LastFocusedDocument as ExperimentLayoutDocument;

            if (experiment == null) experiment = this.Descendents().OfType<ExperimentLayoutDocument>().Where(match).FirstOrDefault();

            if (source != null)
            {
                LocalCache.CurrentDataAccessor = source.GetDataAccessor();
                LocalCache.CurrentDataModel = source.GetExperiment();
            }
            else if (experiment != null) //反射前需要刷新静态量
            {
                LocalCache.CurrentDataAccessor = experiment.ExperimentDataModel?.GetDataAccessor();
                LocalCache.CurrentDataModel = experiment.ExperimentDataModel?.GetExperiment();
            }

            var doc = this.Descendents().OfType<PlotLayoutDocument>().Where(it => it.ContentId == "Main").FirstOrDefault();
            if (doc == null)
                return;

            if (doc.Content is PlotControl content)
            {
                if (flowPhase == null)
                {
                    content.RefreshPlot(spots);
                }
                else
                {
                    // AllPhasesToPlot is replaced only for a loaded experiment; otherwise the plot
                    // keeps the phases it had.
                    var phasesFrom = source ?? experiment?.ExperimentDataModel;
                    if (phasesFrom?.IsLoaded == true)
                    {
                        content.AllPhasesToPlot = phasesFrom.SampleFlowPhases?.ToList() ?? new List<SampleFlowPhase>();
                    }

                    content.RefreshPlot(spots, flowPhase, null, null, kinetics, isClearCanvas, experimentName); //Here, flowphase represent the current selected samples.
                }
            }
            else
            {
                // A plot document with no PlotControl yet gets a new one built from the spots and
                // phases; kinetics, the clearing flag and the name are not used in this case.
                doc.Content = new PlotControl(spots, flowPhase);
            }
        }

        /// <summary>
        /// Forwards the spot selection to the first video document whose content is a VideoControl;
        /// otherwise nothing happens.
        /// </summary>
        public void UpdateSelectedVideoSpots(List<SampleSpotDisplayModel> spots)
        {
            var video = this.Descendents().OfType<VideoLayoutDocument>().FirstOrDefault();
            if (video != null)
            {
                if (video.Content is VideoControl control)
                {
                    control.RefreshSelectedSpots(spots);
                }
            }
        }

        public void UpdateSelectedVideoPhase(SampleFlowPhase phase = null)
        {
            var video = this.Descendents().OfType<VideoLayoutDocument>().FirstOrDefault();
            if (video != null)
            {
                if (video.Content is VideoControl control)
                {
                    // The phase list comes from the current experiment in LocalCache; without one
                    // it falls back to a list holding only the given phase, or an empty list when
                    // the phase is null.
                    if (control.DataContext is VideoVM vm)
                        vm.RefreshVideo(phase, LocalCache.CurrentDataModel?.SampleFlowPhases ??
                            (phase != null ? new ObservableCollection<SampleFlowPhase> { phase } : new()));
                }
            }
        }

        /// <summary>
        /// Replaces the molecules shown by the open sample-info document and shows the first one.
        /// The list is cleared before the null check, so null leaves the viewer empty; with no
        /// viewer open nothing happens.
        /// </summary>
        public void UpdateMolecule(IEnumerable<Molecule> mols)
        {
            var mol = FindSingletonComponent<SampleInfoLayoutDocument>();
            if (mol != null)
            {
                mol.AllMolecules.Clear();
                if (mols is null) return;

                foreach (var item in mols)
                    mol.AllMolecules.Add(item);
                mol.DisplayMolecule = mols?.FirstOrDefault();
            }
        }

        /// <summary>
        /// Turns a selection into plot refreshes. Without results it plots only the spots and
        /// clears the canvas; otherwise results are grouped by Item4, and each group is drawn in
        /// turn with its experiment (Item3), from which RefreshPlotViewer sets LocalCache.
        /// </summary>
        private void SelectedChangedHandler(object sender, RefreshPlotEventArgs e)
        {
            if (e.Results == null)
            {
                RefreshPlotViewer(e.Spots.ToList(), null, null, true, "");
                return;
            }

            var res = e.Results.GroupBy(s => s.Item4).ToList();

            if (res != null)
            {
                bool isClearCanvas = true;
                foreach (var item in res)
                {
                    var cur = item.First();

                    // The time window comes from the group's first entry whose Item2 is a
                    // SampleSpotKinetics: the smallest Item1 and largest Item2 of its plotting
                    // data, or -1 when the data is missing.
                    var spottimes = item.First(s => s.Item2 is SampleSpotKinetics).Item2?.PlottingData;
                    var mint = spottimes?.Select(s => s.Item1).Min() ?? -1;
                    var maxt = spottimes?.Select(s => s.Item2).Max() ?? -1;

                    // Picks the first fitted kinetics whose span covers the window: mint 100 and
                    // maxt 500 match a fitting whose first phase has T0 50 and whose last phase
                    // has T0 300 and TReBase 250, since 300 + 250 = 550 is not below 500.
                    var kinetic = cur.Item3.FittedKinetics.Where(s =>
                    {
                        var start = s.FittingPhases.First();
                        var end = s.FittingPhases.Last();
                        return start.T0 <= mint && !(end.T0 + end.TReBase < maxt);
                    }).FirstOrDefault();
                    RefreshPlotViewer(item.Select(it => it.Item1).ToList(), item.First().Item4.ToList(), kinetic, isClearCanvas, cur.Item3.DisplayName, cur.Item3);
                    // Only the first group clears the canvas; later groups are drawn over it.
                    isClearCanvas = false;
                }
            }
        }

        private void OnlySelectedSpots(object sender, RefreshPlotEventArgs e)
        {
            // Applies the spot-name filter to the experiment document activated most recently,
            // judged by LastActivationTimeStamp.
            var exp = this.Descendents().OfType<ExperimentLayoutDocument>().ToList().OrderByDescending(it => it.LastActivationTimeStamp).FirstOrDefault();
            if (exp != null && exp.ExperimentDataModel != null)
                exp.ExperimentDataModel.SpotsNamesFilter(e.Spots.Select(it => it.Name).ToList());
        }

        /// <summary>
        /// Asks every experiment document's data model, where present, to refresh its data.
        /// </summary>
        private void UpdateDataGrid(object sender, EventArgs e)
        {
            var documents = this.Descendents().OfType<ExperimentLayoutDocument>().ToList();
            foreach (var document in documents)
            {
                document?.ExperimentDataModel?.RefreshData();
            }
        }
    }
}
