/*
 * Shows an SPRi experiment model as a grid whose rows are spot groups keyed by name and whose
 * columns come either from sample flow phases or, in "KD" mode, from kinetic fit groups. Columns
 * and the items source are built only when the bound model raises DataLoaded, and the columns are
 * rebuilt whenever CellValueMode changes to a new non-empty value. Sorting, clipboard copying and
 * the bar-chart export all read cell values through ExperimentDataGridIndexer, using the current
 * CellValueMode. Mouse, key and selection events push the selected spots, molecules and phases to
 * the docking layout's plot, molecule and video views.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using AvalonDock.Controls;
using WeltaDor;
using WelreDor.DockingManagerDataModels;
using WeltaDor.Chemistry;
using ScottPlot;
using ScottPlot.Palettes;
using ScottPlot.TickGenerators;
using System.Windows.Media;

namespace WelreDor
{
    public partial class SPRiExperimentDisplayDataGrid : DataGrid
    {
        /// <summary>
        /// Mode string that picks the columns and the values read. "KD" shows kinetic fit columns,
        /// "Z Score" changes what copying emits, and any other value is passed to
        /// ExperimentDataGridIndexer when cells are read. The default is
        /// "SubtractedSpotAssosiation".
        /// </summary>
        public static readonly DependencyProperty CellValueModeProperty =
           DependencyProperty.Register("CellValueMode",
                                        typeof(string),
                                        typeof(SPRiExperimentDisplayDataGrid),
                                        new FrameworkPropertyMetadata("SubtractedSpotAssosiation",
                                             new PropertyChangedCallback(OnCellValueModeChanged)));


        /// <summary>
        /// Registered under the name "ValueChanged" with bubbling, so ancestors can listen for mode
        /// changes without holding a reference to this grid.
        /// </summary>
        public static readonly RoutedEvent CellValueModeChangedEvent =
            EventManager.RegisterRoutedEvent("ValueChanged",
                                             RoutingStrategy.Bubble,
                                             typeof(RoutedPropertyChangedEventHandler<string>),
                                             typeof(SPRiExperimentDisplayDataGrid));
        /// <summary>
        /// Wrapper over CellValueModeProperty; every set that changes the value goes through
        /// OnCellValueModeChanged.
        /// </summary>
        public string CellValueMode
        {
            get { return (string)GetValue(CellValueModeProperty); }
            set { SetValue(CellValueModeProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<string> CellValueModeChanged
        {
            add { AddHandler(CellValueModeChangedEvent, value); }
            remove { RemoveHandler(CellValueModeChangedEvent, value); }
        }
        /// <summary>
        /// The routed event is raised on every callback, but columns are rebuilt only when the
        /// value really changes and is not empty, so clearing the mode keeps the current columns.
        /// </summary>
        private static void OnCellValueModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SPRiExperimentDisplayDataGrid control = (SPRiExperimentDisplayDataGrid)d;
            control.RaiseEvent(new RoutedPropertyChangedEventArgs<string>((string)e.OldValue, (string)e.NewValue, CellValueModeChangedEvent));
            if ((string)e.OldValue != (string)e.NewValue && (string)e.NewValue != "")
            {
                control.CellModeChanged();
            }
        }

        public double MaxValue { get => (double)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register("MaxValue", typeof(double), typeof(SPRiExperimentDisplayDataGrid), new PropertyMetadata { DefaultValue = 1.0 });

        public double CellSize { get => (double)GetValue(CellSizeProperty); set => SetValue(CellSizeProperty, value); }

        public System.Windows.Media.Color BrushColor { get => (System.Windows.Media.Color)GetValue(BrushColorProperty); set => SetValue(BrushColorProperty, value); }

        public static readonly DependencyProperty CellSizeProperty = DependencyProperty.Register("CellSize", typeof(double), typeof(SPRiExperimentDisplayDataGrid), new PropertyMetadata { DefaultValue = 32.0 });

        public static readonly DependencyProperty BrushColorProperty = DependencyProperty.Register("BrushColor", typeof(System.Windows.Media.Color), typeof(SPRiExperimentDisplayDataGrid), new PropertyMetadata { DefaultValue = System.Windows.Media.Colors.Red });
        /// <summary>
        /// DataContextLoadin covers a DataContext that is already present when the grid is built;
        /// later replacements go through DataContextChangedCallback.
        /// </summary>
        public SPRiExperimentDisplayDataGrid()
        {
            InitializeComponent();
            DataContextLoadin();

            DataContextChanged += DataContextChangedCallback;
            // CellValueMode is bound two-way to ValueMode on the DataContext, so a mode set on the
            // grid is written back to the model and a change on the model arrives through
            // OnCellValueModeChanged.
            BindingOperations.SetBinding(this, SPRiExperimentDisplayDataGrid.CellValueModeProperty, new Binding("ValueMode") { Mode = BindingMode.TwoWay });
        }

        /// <summary>
        /// True while kinetic columns are shown; only CellModeChanged sets it.
        /// </summary>
        bool ValueModeFlag = false;
        ExperimentDataGridIndexer codeConverter = new ExperimentDataGridIndexer();


        SPRiExperimentDataModel? DataContextTyped => DataContext as SPRiExperimentDataModel;

        /// <summary>
        /// Unhooks DataLoaded from the old model before hooking the new one, so a model that was
        /// replaced no longer rebuilds this grid's columns when it loads.
        /// </summary>
        private void DataContextChangedCallback(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.DataContextLinkageCleanup(e.OldValue);
            this.DataContextLoadin();
        }

        /// <summary>
        /// Rebuilds the columns only; ItemsSource stays as it is, so the same rows get the other
        /// column set. Without a typed DataContext only ValueModeFlag changes.
        /// </summary>
        public void CellModeChanged()
        {
            if (CellValueMode == "KD")
            {
                ValueModeFlag = true;
                if (DataContextTyped != null)
                {
                    GenerateColumn(DataContextTyped.FittedKinetics);
                }
            }
            else
            {
                ValueModeFlag = false;
                if (DataContextTyped != null)
                {
                    GenerateColumn(DataContextTyped.SampleFlowPhases);
                }
            }
        }

        /// <summary>
        /// DataLoaded handler: builds columns for the current mode, then points ItemsSource at the
        /// model's SpotGroupViewSource view. ItemsSource is assigned only here.
        /// </summary>
        void ContextDataFileLoaded()
        {

            if (DataContextTyped != null)
            {
                if (CellValueMode == "KD")
                {
                    GenerateColumn(DataContextTyped.FittedKinetics);
                }
                else
                {
                    GenerateColumn(DataContextTyped.SampleFlowPhases);
                }
                ItemsSource = this.DataContextTyped.SpotGroupViewSource.View;

            }


        }

        /// <summary>
        /// Only subscribes; nothing is built until the model raises DataLoaded.
        /// </summary>
        void DataContextLoadin()
        {
            if (DataContextTyped != null)
            {
                DataContextTyped.DataLoaded += ContextDataFileLoaded;
            }
        }

        void DataContextLinkageCleanup(object o)
        {
            if (o is SPRiExperimentDataModel experimentDataModel)
            {
                experimentDataModel.DataLoaded -= ContextDataFileLoaded;
            }
        }

        /// <summary>
        /// Adds one template column per fit group in the given order, with the group itself as
        /// Header so templates, copying and sorting can read it back from the column. A null
        /// sequence leaves the existing columns untouched; an empty one clears them.
        /// </summary>
        void GenerateColumn(IEnumerable<FittingResultGroup> kinetics)
        {
            if (kinetics == null)
            {
                return;
            }


            DataTemplate colHdrTemplate = this.FindResource("DataKineticsColumnHeaderTemplate") as DataTemplate;

            DataTemplate cellTemplate = this.FindResource("ColumnKineticsCellTemplate") as DataTemplate;

            Columns.Clear();
            foreach (var kinetic in kinetics)
            {

                // DataGrid_Sorting marks the event handled, so SortMemberPath "Key" only makes the
                // header clickable; the order comes from KineticsSortingComparer.
                Columns.Add(new DataGridTemplateColumn
                {
                    CanUserSort = true,
                    SortMemberPath = "Key",
                    Header = kinetic,
                    HeaderTemplate = colHdrTemplate,
                    CellTemplate = cellTemplate,
                    Width = DataGridLength.SizeToHeader

                });

            }
        }
        /// <summary>
        /// Same as the kinetic overload, but the phases are copied to a list and sorted before
        /// columns are added, so the caller's sequence keeps its order.
        /// </summary>
        void GenerateColumn(IEnumerable<SampleFlowPhase> phases)
        {
            if (phases == null)
            {
                return;
            }


            DataTemplate colHdrTemplate = this.FindResource("DataColumnHeaderTemplate") as DataTemplate;

            DataTemplate cellTemplate = this.FindResource("ColumnCellTemplate") as DataTemplate;

            Columns.Clear();
            List<SampleFlowPhase> list=phases.ToList();
            // Kinetic-titration phases come before all others; within each kind, phases are
            // ordered by T0 + TPeak ascending. Example: (T0 100, TPeak 20) against (T0 50, TPeak
            // 30) gives 120 - 80 = 40, positive, so the second phase comes first.
            list.Sort((x,y)=>{
                if(x.IsKineticTitration != y.IsKineticTitration)
                {
                    if (x.IsKineticTitration)
                    {
                        return -1;
                    }
                    else
                    {
                        return 1;
                    }
                }
                else
                {
                    return x.T0 + x.TPeak - y.T0 - y.TPeak;
                }
            });
            foreach (var flowPhase in list)
            {

                Columns.Add(new DataGridTemplateColumn
                {
                    CanUserSort = true,
                    SortMemberPath = "Key",
                    Header = flowPhase,
                    HeaderTemplate = colHdrTemplate,
                    CellTemplate = cellTemplate,
                    Width = DataGridLength.SizeToCells

                });

            }
        }



        /// <summary>
        /// Reshapes copied rows so each flow-phase column becomes a value plus a deviation and each
        /// kinetic column becomes six fields, with a leading row-name cell. Header and data rows
        /// are expanded the same way so the copied columns line up.
        /// </summary>
        void DataGrid_CopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs e)
        {
            if (e.IsColumnHeadersRow)
            {

                // Walks from the last cell to the first, so inserting at i only shifts cells that
                // have already been handled.
                for (int i = e.ClipboardRowContent.Count; i > 0; i--)
                {

                    DataGridClipboardCellContent item = e.ClipboardRowContent[i-1];
                     if (item.Content is SampleFlowPhase flowPhase)
                    {
                        // In "Z Score" mode no Stdev header is added, matching data rows, which
                        // copy only the Z value.
                        if (CellValueMode != "Z Score")
                        {
                            e.ClipboardRowContent.Insert(i, new DataGridClipboardCellContent(item.Item, item.Column, flowPhase.ToString() + " Stdev"));
                        }

                    }
                    else if (item.Content is FittingResultGroup results)
                    {
                        // Five inserts at the same index land in reverse order, so after the Kd
                        // replacement below the header reads Kd, Kon, Koff, Rmax, RegenResidual,
                        // Signal.
                        e.ClipboardRowContent.Insert(i, new DataGridClipboardCellContent(item.Item, item.Column, results.Key + " Signal"));
                        e.ClipboardRowContent.Insert(i, new DataGridClipboardCellContent(item.Item, item.Column, results.Key + " RegenResidual"));
                        e.ClipboardRowContent.Insert(i, new DataGridClipboardCellContent(item.Item, item.Column, results.Key + " Rmax"));
                        e.ClipboardRowContent.Insert(i, new DataGridClipboardCellContent(item.Item, item.Column, results.Key + " Koff"));
                        e.ClipboardRowContent.Insert(i, new DataGridClipboardCellContent(item.Item, item.Column, results.Key + " Kon"));
                        e.ClipboardRowContent[i - 1] = new DataGridClipboardCellContent(item.Item, item.Column, results.Key + " Kd");
                    }
                }

                // Empty corner cell above the row-name cell that each data row gets at position 0.
                e.ClipboardRowContent.Insert(0, new DataGridClipboardCellContent(null, null, ""));

            }
            else
            {
                // Rows are spot groups keyed by name; the key becomes the first copied cell of the
                // row.
                var row = e.Item as IGrouping<string, SampleSpotDisplayModel>;

                for (int i = e.ClipboardRowContent.Count; i > 0 ; i--)
                {
                    
                    DataGridClipboardCellContent item = e.ClipboardRowContent[i - 1];
                    if (item.Column.Header is SampleFlowPhase flowPhase)
                    {


                        // Z Score values need the stored model, so only this branch passes it; it
                        // replaces the cell and skips the deviation. If the DataContext is not the
                        // model, the code falls through and copies value plus deviation as in
                        // other modes.
                        if (CellValueMode == "Z Score")
                        {
                            if (DataContext is SPRiExperimentDataModel storedData)
                            {
                                e.ClipboardRowContent[i-1] = new DataGridClipboardCellContent(item.Item, item.Column, ExperimentDataGridIndexer.RetriveValue(row, flowPhase, CellValueMode,storedData));
                                continue;
                            }
                            
                        }

                        // The value replaces the cell text and the deviation is inserted right
                        // after it, under the "Stdev" header.
                        e.ClipboardRowContent[i - 1] = new DataGridClipboardCellContent(item.Item, item.Column, ExperimentDataGridIndexer.RetriveValue(row, flowPhase, CellValueMode, null));
                        e.ClipboardRowContent.Insert(i,new DataGridClipboardCellContent(item.Item, item.Column, ExperimentDataGridIndexer.RetriveSTDEVValue(row, flowPhase, CellValueMode)));

                    }
                    else if (item.Column.Header is FittingResultGroup results)
                    {

                        // Same reverse insert order as the header row, giving Kd, Kon, Koff, Rmax,
                        // Regen, Sig.
                        e.ClipboardRowContent.Insert(i, new DataGridClipboardCellContent(item.Item, item.Column, ExperimentDataGridIndexer.RetriveValue(row, results, "Sig")));
                        e.ClipboardRowContent.Insert(i, new DataGridClipboardCellContent(item.Item, item.Column, ExperimentDataGridIndexer.RetriveValue(row, results, "Regen")));
                        e.ClipboardRowContent.Insert(i, new DataGridClipboardCellContent(item.Item, item.Column, ExperimentDataGridIndexer.RetriveValue(row, results, "Rmax")));
                        e.ClipboardRowContent.Insert(i, new DataGridClipboardCellContent(item.Item, item.Column, ExperimentDataGridIndexer.RetriveValue(row, results, "Koff")));
                        e.ClipboardRowContent.Insert(i, new DataGridClipboardCellContent(item.Item, item.Column, ExperimentDataGridIndexer.RetriveValue(row, results, "Kon")));
                        e.ClipboardRowContent[i-1] = new DataGridClipboardCellContent(item.Item, item.Column, ExperimentDataGridIndexer.RetriveValue(row, results, "Kd"));


                    }

                }
                // Row key as the first cell; a row that is not a spot group gives null content.
                e.ClipboardRowContent.Insert(0, new DataGridClipboardCellContent(row?.Key, null, row?.Key));

            }
        }

        /// <summary>
        /// Replaces the grid's own sort with a comparer set on the view. If ItemsSource is not a
        /// ListCollectionView the event is left unhandled and the grid sorts as usual.
        /// </summary>
        private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            if (ItemsSource is not ListCollectionView listCollectionView)
            {
                return;
            }
            object? colText = e.Column.Header;

            if (colText is SampleFlowPhase phase)
            {
                // Values are read with the current mode and model; rows that are not spot groups,
                // or have no value, map to NaN. SortingComparer compares y against x, so the order
                // is descending, and since double.CompareTo ranks NaN below every number, empty
                // cells sink to the bottom.
                listCollectionView.CustomSort = new SortingComparer((object o) =>
                {
                    if (o is IGrouping<string, SampleSpotDisplayModel> row)
                    {
                        return ExperimentDataGridIndexer.RetriveValue(row, phase, CellValueMode, DataContextTyped) ?? double.NaN;
                    }
                    return double.NaN;
                });


            }
            else if(e.Column.Header is FittingResultGroup kinetics)
            {
                // Kinetic columns sort by how complete the fit is, then by signal; see
                // KineticsSortingComparer.
                listCollectionView.CustomSort = new KineticsSortingComparer(kinetics);

            }
            // Handled stops the DataGrid from applying its own sort over the custom one. The sort
            // direction is never read, so each click sorts descending again.
            e.Handled = true;
            listCollectionView.Refresh();
        }

        /// <summary>
        /// Double-click handler set on every cell by the cell style. Records this document as the
        /// layout's last one, refreshes the spots, and moves the video to the clicked column's
        /// phase: the last fitting phase of a kinetic column, or the flow phase itself. Any
        /// exception ends the handler with no message.
        /// </summary>
        private void DataGridCellMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var dataAnalyzer = this.FindLogicalAncestor<DataAnalyzerMainControl>();
                var masterLayout = (dataAnalyzer?.MainDockingManager?.Layout as WelreDor.DockingManagerDataModels.AnalyzerMasterLayoutRoot);
                var dataGridCell = (DataGridCell)(sender);
                var item = dataGridCell.DataContext;
                var seletedKin = (dataGridCell.Column.Header as FittingResultGroup)?.FittingPhases?.Last();
                if (seletedKin == null)
                {
                    seletedKin = dataGridCell.Column.Header as SampleFlowPhase;
                }
                if (masterLayout != null)
                {
                    masterLayout.LastDocID = DataContextTyped.Id;
                    RefreshSpots();
                    if (seletedKin != null)
                        masterLayout?.UpdateSelectedVideoPhase(seletedKin);
                }
            }
            catch
            {

            }

        }

        /// <summary>
        /// Mouse and key releases refresh on every event, which covers selections made by click,
        /// drag or keyboard.
        /// </summary>
        private void MouseUp_Event(object sender, MouseButtonEventArgs e)
        {
            RefreshSpots();
        }

        private void KeyUp_Event(object sender, KeyEventArgs e)
        {
            RefreshSpots();
        }

        /// <summary>
        /// Refreshes only when the number of selected cells equals the model's TotalCount; other
        /// selections are refreshed by the MouseUp and KeyUp handlers.
        /// </summary>
        private void SelectedCells_Changed(object sender, SelectedCellsChangedEventArgs e)
        {
            
            if (DataContextTyped.TotalCount == SelectedCells.Count())
            {
                RefreshSpots();
            }
        }

        /// <summary>
        /// Event-handler overload so a menu item or button can trigger the name sort.
        /// </summary>
        public void SortByName(object sender, RoutedEventArgs e)
        {
            SortByName();

        }

        /// <summary>
        /// Ascending, case-insensitive ordinal sort by group key. For a row that is not a spot
        /// group the cast gives null, reading Key throws, and the catch returns "", which sorts
        /// ahead of named rows.
        /// </summary>
        public void SortByName()
        {
            if (ItemsSource is not ListCollectionView listCollectionView)
            {
                return;
            }
            listCollectionView.CustomSort = new SortingComparer()
            {
                nameRetrival = (object o) =>
                {
                    try
                    {
                        return (o as IGrouping<string, SampleSpotDisplayModel>).Key;
                    }
                    catch
                    {
                        return "";
                    }
                },
                IsRowName = true
            };
            listCollectionView.Refresh();
        }

        /// <summary>
        /// Sets LocalCache to this model's accessor and experiment before the layout is updated,
        /// then sends the current selection to the docking layout's views.
        /// </summary>
        void RefreshSpots()
        {
            var dataSource = (DataContext as SPRiExperimentDataModel);
            if(dataSource!=null)
            {
                LocalCache.CurrentDataAccessor = dataSource.GetDataAccessor();
                LocalCache.CurrentDataModel = dataSource.GetExperiment();
            }
            // Distinct row groups behind the selected cells, so several selected cells in one row
            // count once; allSpots flattens them into individual spots.
            var allGroup = this.SelectedCells.Select(s => s.Item).Distinct().Select(s => (IGrouping<string, SampleSpotDisplayModel>)s);

            var allSpots = allGroup.SelectMany(s => s);
            var cellNames = allGroup.Select(s => s.Key).ToList();

            var allRows = allSpots.ToList();
            var rowName = allSpots.ToList();

            // Distinct column headers among the selected cells. Kinetic headers supply their
            // fitting phases; only when that yields none are flow-phase headers used directly, so
            // in a mixed selection the flow-phase columns are ignored.
            var colValues = (from s in this.SelectedCells select s.Column.Header).Distinct();
            var selectKinetics = from s in colValues select s as FittingResultGroup into i where i != null select i;
            var selectedPhases = selectKinetics.SelectMany(s => s?.FittingPhases ?? new List<SampleFlowPhase>()).ToList();
            if (selectedPhases.Count == 0)
            {
                selectedPhases.AddRange(
                    colValues.SelectMany(
                        s =>
                        {
                            List<SampleFlowPhase> list = new List<SampleFlowPhase>();
                            if (s is SampleFlowPhase flowPhase)
                            {
                                list.Add(flowPhase);
                            }
                            return list;
                        }
                    )
                );
            }
            try
            {
                List<Molecule> molecules;
                var dataAnalyzer = this.FindLogicalAncestor<DataAnalyzerMainControl>();

                var masterLayout = (dataAnalyzer?.MainDockingManager?.Layout as WelreDor.DockingManagerDataModels.AnalyzerMasterLayoutRoot);
                if (masterLayout != null)
                {
                    if (masterLayout.LastDocID != DataContextTyped?.Id)
                        masterLayout.UpdateSelectedVideoPhase(null);
                    masterLayout.LastDocID = DataContextTyped?.Id;
                    // Distinct non-null molecules of the selected spots. The plot receives the
                    // first selected kinetic group, or null when only flow phases are selected.
                    molecules = allSpots.Select(s => s.Molecule).Where(s => s != null).Distinct().ToList();
                    masterLayout.UpdateMolecule(molecules);
                    masterLayout.UpdateSelectedVideoSpots(allRows);
                    masterLayout.RefreshPlotViewer(allRows, selectedPhases, selectKinetics.Any() ? selectKinetics.First() : null, true);
                }

           }
            catch(Exception ex)
            {
                // Any error while updating the views is shown in a message box with its text and
                // stack trace instead of propagating.
                MessageBox.Show(ex.ToString() + "\n\n"+ex.StackTrace?.ToString());
            }
        }

        /// <summary>
        /// Draws a grouped bar chart of the selected rows for the first selected column's phase.
        /// Each row key is split at its first ';' into a group name, which places the bar on the x
        /// axis, and a series name, which picks its colour; keys without ';' are left out.
        /// </summary>
        private void ExportPointData_Click(object sender, RoutedEventArgs e)
        {
            ObservableCollection<IGrouping<string, SampleSpotDisplayModel>> Collection = new ObservableCollection<IGrouping<string, SampleSpotDisplayModel>>();
            foreach (DataGridCellInfo item in this.SelectedCells)
            {
                if (!Collection.Contains(item.Item as IGrouping<string, SampleSpotDisplayModel>))
                {
                    Collection.Add(item.Item as IGrouping<string, SampleSpotDisplayModel>);
                }
            }
            List<SampleFlowPhase> Headers = new List<SampleFlowPhase>();
            foreach (DataGridCellInfo item in this.SelectedCells)
            {

                if (!Headers.Contains(item.Column.Header as SampleFlowPhase)) {
                    Headers.Add(item.Column.Header as SampleFlowPhase);
                }

            }
            SampleFlowPhase thisHeader = Headers.FirstOrDefault();

            List<string> headers = new List<string>();
            List<string> bodies = new List<string>();
            char sepertor = ';';
            // Example: keys "A;x", "A;y" and "B;x" give headers [A, B] and bodies [x, y], in
            // first-seen order.
            foreach (var item in Collection)
            {
                if (item.Key.Contains(sepertor))
                {
                    if (!headers.Contains(item.Key.Substring(0, item.Key.IndexOf(sepertor))))
                    {
                        headers.Add(item.Key.Substring(0, item.Key.IndexOf(sepertor)));
                    }
                    if (!bodies.Contains(item.Key.Substring(item.Key.IndexOf(sepertor) + 1)))
                    {
                        bodies.Add(item.Key.Substring(item.Key.IndexOf(sepertor) + 1));
                    }
                }
            }
            Plot query = new Plot();



            double ytMin = 0.0;

            Plot plt = new Plot();

            Category10 pal = new Category10();

            List<Bar> bars = new List<Bar>();
            List<Tick> ticks = new List<Tick>();
            double mean;
            double stdev;
            // Each group takes bodies.Count slots plus one gap. With two bodies, A;x sits at 1,
            // A;y at 2, B;x at 4, and B;y at 5 with mean and deviation 0, since no row has that
            // key.
            for (int i = 0; i < headers.Count; i++)
            {
                for (int j = 0; j < bodies.Count; j++)
                {

                    // Finds the row for this group and series by rebuilding its key with the
                    // separator.
                    var curVal = Collection.Where(it => it.Key == headers[i] + sepertor + bodies[j]).FirstOrDefault();
                    if (curVal != null && thisHeader != null)
                    {

                        mean = ExperimentDataGridIndexer.RetriveValue(curVal, thisHeader, CellValueMode, null) ?? 0;
                        stdev = ExperimentDataGridIndexer.RetriveSTDEVValue(curVal, thisHeader, CellValueMode);
                    }
                    else
                    {
                        mean = 0;
                        stdev = 0;
                    }
                    if (mean - stdev < ytMin)
                    {
                        ytMin = mean - stdev;
                    }

                    bars.Add(new Bar()
                    {
                        Position =  i * (bodies.Count + 1) + j + 1,
                        Value = mean,
                        FillColor = pal.GetColor(j),
                        Error = stdev
                    });
                }
                // Group label at i*(n+1) + (n+1)/2; for n = 3 series that is
                // slot 2 of bars 1 to 3, their centre.
                ticks.Add(new Tick(i * (bodies.Count + 1) + (bodies.Count + 1) / 2.0, headers[i]));

            }
            plt.Add.Bars(bars);
            plt.Legend.IsVisible = true;
            plt.Legend.Alignment = ScottPlot.Alignment.UpperLeft;
            // Bars carry no labels, so one legend entry per series is added by hand, using the
            // same palette index as the bars.
            for (int i = 0; i < bodies.Count; i++)
            {

                plt.Legend.ManualItems.Add(new LegendItem { LabelText = bodies[i], FillColor = pal.GetColor(i) });

            }
            // Manual ticks put group names under each group instead of numbers; a tick length of 0
            // hides the tick marks.
            plt.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(ticks.ToArray());
            plt.Axes.Bottom.MajorTickStyle.Length = 0;
            plt.HideGrid();
            plt.Axes.Margins(0.05, 0.05,0.2, 1);


            // Opens the chart in its own ScottPlot viewer window.
            ScottPlot.WPF.WpfPlotViewer viewer = ScottPlot.WPF.WpfPlotViewer.Launch(plt);

        }

        private void CurveFittingExport_Click(object sender, RoutedEventArgs e) => DataContextTyped?.CurveFittingExport();

        private void AnalyzeKinetics_Click(object sender, RoutedEventArgs e) => DataContextTyped?.AnalyzeKinetics(DataContextTyped.SampleSpotGroups.SelectMany(g => g).ToList(), false);

        private void FitCurves_Click(object sender, RoutedEventArgs e) => DataContextTyped?.FitCurves(false);

        /// <summary>
        /// Histogram of the selected cells' values, read as the cells show them, in WdHistogram.
        /// </summary>
        private void Histogram_Click(object sender, RoutedEventArgs e)
        {
            var values = SelectedCells.Select(c => c.Column.Header is FittingResultGroup fg
                    ? ExperimentDataGridIndexer.RetriveValue(c.Item as IGrouping<string, SampleSpotDisplayModel>, fg, CellValueMode)
                    : ExperimentDataGridIndexer.RetriveValue(c.Item as IGrouping<string, SampleSpotDisplayModel>, c.Column.Header as SampleFlowPhase, CellValueMode, DataContextTyped))
                .Where(v => v.HasValue && !double.IsNaN(v.Value)).Select(v => v.Value).ToList();
            if (values.Count == 0)
                return;
            var hist = ScottPlot.Statistics.Histogram.WithBinCount(20, values.Min(), values.Max() + (values.Max() - values.Min()) / 20 + 1e-9);
            hist.AddRange(values);
            Plot plt = new Plot();
            plt.Add.Histogram(hist);
            new DockingManagerWindows.WdHistogram(new System.Drawing.Bitmap(new System.IO.MemoryStream(plt.GetImageBytes(600, 400, ScottPlot.ImageFormat.Png)))).Show();
        }

        /// <summary>
        /// Curve overview (ShowCurved) of the spot group and phase picked in WdExportSelect,
        /// which starts on the current cell's row and column.
        /// </summary>
        private void ShowCurved_Click(object sender, RoutedEventArgs e)
        {
            var phases = DataContextTyped?.SampleFlowPhases?.ToList();
            if (phases == null)
                return;
            var wd = new DockingManagerWindows.WdExportSelect(DataContextTyped.SampleSpotGroups.Select(s => s.Key).ToList(), phases.Select(s => s.ToString()).ToList());
            var vm = (DockingManagerWindows.ViewModels.WdExportSelectVM)wd.DataContext;
            vm.SpotsSelectItem = (CurrentItem as SpotGroup)?.Key;
            vm.PhaseSelectItem = (CurrentColumn?.Header as SampleFlowPhase)?.ToString();
            if (wd.ShowDialog() != true)
                return;
            var plot = DataContextTyped.ShowCurved(DataContextTyped.SampleSpotGroups.Where(s => s.Key == vm.SpotsSelectItem).SelectMany(s => s), phases.ElementAtOrDefault(vm.PhaseData.IndexOf(vm.PhaseSelectItem)));
            if (plot != null)
                new[] { plot.Plot }.ShowPlots(vm.SpotsSelectItem);
        }

        /// <summary>
        /// WdSetDataGridColor sets MaxValue, the value at which the cell shading is full.
        /// </summary>
        private void ColorScale_Click(object sender, RoutedEventArgs e)
        {
            var wd = new DockingManagerWindows.WdSetDataGridColor(MaxValue);
            ((DockingManagerWindows.ViewModels.WdSetDataGridColorVM)wd.DataContext).UpdateCellColor += (s, a) => MaxValue = a.Max;
            wd.ShowDialog();
        }

        /// <summary>
        /// WdSetHeaderName renames the column's phase or fit group (the menu item's DataContext).
        /// </summary>
        private void RenameHeader_Click(object sender, RoutedEventArgs e)
        {
            var header = (sender as FrameworkElement)?.DataContext;
            var wd = new DockingManagerWindows.WdSetHeaderName((header as SampleFlowPhase)?.Name ?? (header as FittingResultGroup)?.Key ?? "");
            if (wd.ShowDialog() != true)
                return;
            var name = ((DockingManagerWindows.ViewModels.WdSetHeaderNameVM)wd.DataContext).HeaderName;
            if (header is SampleFlowPhase phase)
                phase.Name = name;
            else if (header is FittingResultGroup group)
                group.Key = name;
            DataContextTyped?.RefreshData();
        }

        /// <summary>
        /// Compares rows by a numeric value in descending order, or by name ascending when
        /// IsRowName is set. The default functions return 0 and "", so a comparer given no function
        /// treats all rows as equal.
        /// </summary>
        private class SortingComparer : System.Collections.IComparer
        {
            public bool IsRowName = false;
            public Func<object?, double> valueRetrival = DefaultRetrival;
            public Func<object?, string> nameRetrival = DefaultNameRetrival;
            public SortingComparer() { }
            public SortingComparer(Func<object?, double> valRet)
            {
                this.valueRetrival = valRet;
            }
            static double DefaultRetrival(object? val) { return 0; }

            static string DefaultNameRetrival(object? val) { return ""; }
            public int Compare(object? x, object? y)
            {
                if (!IsRowName)
                {
                    // Comparing y against x gives descending order; double.CompareTo ranks NaN
                    // lowest, so rows without a value come last.
                    return valueRetrival(y).CompareTo(valueRetrival(x));
                }
                else
                {
                    string xval = nameRetrival(x);
                    string yval = nameRetrival(y);
                    return string.Compare(xval, yval, StringComparison.OrdinalIgnoreCase);
                }

            }
        }

        /// <summary>
        /// Orders rows by how many of FittingChi and Kd are present (0 to 2), more first, then by
        /// Sig descending. Example: a row with both values outranks one with only a chi; two rows
        /// with both are ordered by Sig, 0.8 before 0.5.
        /// </summary>
        private class KineticsSortingComparer : System.Collections.IComparer
        {
            FittingResultGroup fittingResults;
            public KineticsSortingComparer(FittingResultGroup resultGp)
            {

                fittingResults = resultGp;
            }
            public int Compare(object? x, object? y)
            {
                var xrow = x as IGrouping<string, SampleSpotDisplayModel>;
                var yrow = y as IGrouping<string, SampleSpotDisplayModel>;
                // A missing value becomes NaN. Equals is used because
                // double.NaN.Equals(double.NaN) is true, whereas NaN == NaN is false.
                bool xFitSucc = !(ExperimentDataGridIndexer.RetriveValue(xrow,fittingResults,"FittingChi")).GetValueOrDefault(double.NaN).Equals(double.NaN);
                bool yFitSucc = !(ExperimentDataGridIndexer.RetriveValue(yrow,fittingResults,"FittingChi")).GetValueOrDefault(double.NaN).Equals(double.NaN);
                bool xKdValid = !(ExperimentDataGridIndexer.RetriveValue(xrow, fittingResults, "Kd")).GetValueOrDefault(double.NaN).Equals(double.NaN);
                bool yKdValid = !(ExperimentDataGridIndexer.RetriveValue(yrow, fittingResults, "Kd")).GetValueOrDefault(double.NaN).Equals(double.NaN);
                
                int valueCounterX = (xFitSucc?1:0) + (xKdValid?1:0);

                int valueCounterY = (yFitSucc ? 1 : 0) + (yKdValid ? 1 : 0);
                if (valueCounterX != valueCounterY)
                {
                    // Y minus X puts rows with more valid values first, e.g. 2 - 1 = 1 moves y
                    // ahead.
                    return valueCounterY - valueCounterX;
                }
                else
                {

                    double xvalue = (ExperimentDataGridIndexer.RetriveValue(xrow, fittingResults, "Sig")).GetValueOrDefault(double.NaN);
                    double yvalue = (ExperimentDataGridIndexer.RetriveValue(yrow, fittingResults, "Sig")).GetValueOrDefault(double.NaN);

                    // Ties are ordered by Sig descending, with NaN last.
                    return yvalue.CompareTo(xvalue);
                }
            }
        }
    }
}
