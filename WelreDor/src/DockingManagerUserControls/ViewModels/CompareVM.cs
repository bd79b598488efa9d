/*
 * Finds what the checked experiments share and charts one spot group across them. Each change to
 * DocsCheckedItems rebuilds Spots and Phases from the intersection of the experiments' spot group
 * keys and flow phases, read through two CollectionViewSource views that the search commands later
 * filter. Generate takes the first checked spot group and phase, reads a value and deviation per
 * matching phase from each document, and rebuilds Plot as a labelled bar chart.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelreDor.DockingManagerDataModels;
using ScottPlot;
using ScottPlot.Palettes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace WelreDor.DockingManagerUserControls.ViewModels
{
    public partial class CompareVM : ObservableObject
    {
        public CollectionViewSource SpotGroupViewSource { get; private set; } = new CollectionViewSource();
        public CollectionViewSource PhaseViewSource { get; private set; } = new CollectionViewSource();
        private FilterEventHandler spotFilterHandler, phaseFilterHandler;

        [ObservableProperty]
        Plot plot = new Plot();
        [ObservableProperty]
        public ObservableCollection<ExperimentLayoutDocument> docs = new();
        [ObservableProperty]
        public ObservableCollection<string> spots = new();
        [ObservableProperty]
        public bool isSpotSelectedAll;
        [ObservableProperty]
        public ObservableCollection<Tuple<string, string>> phases = new();
        [ObservableProperty]
        public ObservableCollection<object> phasesCheckedItems = new();
        [ObservableProperty]
        public  ObservableCollection<object> spotsCheckedItems = new();
        [ObservableProperty]
        public ObservableCollection<object> docsCheckedItems = new();

        public CompareVM()
        {
            // Checking or unchecking a document rebuilds both lists through this handler, which is
            // tied to this collection instance.
            DocsCheckedItems.CollectionChanged += DocsChangedHandler;
        }

        private void DocsChangedHandler(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Cleared first so that unchecking every document leaves both lists empty rather than
            // stale.
            Phases.Clear();
            Spots.Clear();
            var expModels = DocsCheckedItems.Select(doc => ((doc as ExperimentLayoutDocument)?.Content as DataGridControl)?.ExperimentDataModel).Where(i => i != null);

            // Aggregate throws on an empty sequence, so the intersection runs only with at least
            // one model; with exactly one, its own keys pass through unchanged.
            if (expModels != null && expModels.Count() > 0)
            {
                var groups = expModels.Select(k => k.SampleSpotGroups.Select(s1 => s1.Key)).Aggregate((s1, s2) => s1.Intersect(s2)).Distinct();
                // Phases match only when name and concentration are both equal, since Tuple
                // compares item by item; ("Flow","10") and ("Flow","20") stay separate.
                var phases = expModels.Select(l => l.SampleFlowPhases.Select(s1 => Tuple.Create(s1.Name, s1.ConcentrationAnyType))).Aggregate((s1, s2) => s1.Intersect(s2)).Distinct();


                SpotGroupViewSource.Source = (groups);
                // Reading the view rather than the source applies any filter already attached by
                // SearchSpots.
                foreach (var item in SpotGroupViewSource.View)
                    if (item is string)
                        Spots.Add(item as string);


                PhaseViewSource.Source = (phases);
                foreach (var item in PhaseViewSource.View)
                    if (item is Tuple<string, string>)
                        Phases.Add(item as Tuple<string, string>);

            }

        }

        private void SpotPhaseSelectionChanged()
        {

        }

        [RelayCommand]
        public void Generate()
        {
            // A fresh Plot is assigned before the checks, so an early return still replaces the
            // previous chart with an empty one.
            Plot = new Plot();

            
            
            if (PhasesCheckedItems.Count == 0 | SpotsCheckedItems.Count == 0)
            {
                MessageBox.Show("Please Check One Phase and Spots");
                return;
            }

            // Only the first checked spot group and phase are plotted; further checks are ignored.
            string spotName = SpotsCheckedItems.First() as string;
           
            // The phase key is name and concentration joined, later matched with Contains against
            // each phase of every document.
            string phaseName = PhasesCheckedItems.Select(s => (s as Tuple<string,string>).Item1+ (s as Tuple<string, string>).Item2).First();

            if (spotName == null || spotName == "" || phaseName == null || phaseName == "")
                return;

            List<double> values = new();
            List<double> stDevs = new();


            foreach (ExperimentLayoutDocument doc in DocsCheckedItems)
            {
                if ((doc.Content as DataGridControl).ExperimentDataModel.SampleSpotGroups.Count!=0) 
                {
                    var ss = (doc.Content as DataGridControl).ExperimentDataModel.SampleSpotGroups.Where(it=>it.Key == spotName).First();

                    var sfps = (doc.Content as DataGridControl).ExperimentDataModel.SampleFlowPhases.Where(it => phaseName.Contains(it.Name)&&phaseName.Contains(it.ConcentrationWithUnit)).ToList();


                    foreach (var sfp in sfps)
                    {
                        // A missing value plots as zero height, while its deviation is still added
                        // so values and stDevs keep the same indexes.
                        var uv1 = ExperimentDataGridIndexer.RetriveValue(ss, sfp, "SubtractedSpotAssosiation");
                       if (uv1 == null)
                        {
                            values.Add(0);
                        }else
                        {
                            values.Add(uv1.Value);
                        }
                        stDevs.Add(ExperimentDataGridIndexer.RetriveSTDEVValue(ss, sfp, "SubtractedSpotAssosiation"));
                    }

                    
                }
            }

            // One label per checked document, falling back to Sample when it has no display name.
            var xlabels = DocsCheckedItems.Select(it=> (it as ExperimentLayoutDocument).DisplayName == null ? "Sample" : (it as ExperimentLayoutDocument).DisplayName ).ToList();

            List<Tick>ticks = new();
            List<Bar> bars = new();

            Category10 category10 = new();

            for (int i = 0;i< values.Count();i++) 
            {
                // Bars sit at even positions 0, 2, 4 so each has one unit of gap to its
                // neighbours.
                bars.Add(new Bar()
                {
                    Position = 2 * i,
                    Value = values[i],
                    Error = stDevs[i],

                    FillColor = category10.GetColor(0)
                });

                // Labels spread evenly over bars: with 2 documents and 6 bars, i*2/6 gives label 0
                // for bars 0 to 2 and label 1 for bars 3 to 5.
                ticks.Add(new Tick(2 * i, xlabels[i * xlabels.Count() / values.Count()]));
            }

            Plot.Add.Bars(bars);

            Plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(ticks.ToArray());
            Plot.Axes.Bottom.TickLabelStyle.FontSize = 20;
            Plot.Axes.Left.TickLabelStyle.FontSize = 12;
            Plot.Axes.Bottom.MajorTickStyle.Length = 0;
            // No bottom margin keeps bars on the axis, and the top margin leaves room above the
            // error bars.
            Plot.Axes.Margins(0.05, 0.05 , 0, 0.07);
            Plot.Axes.AutoScale();
            Plot.YLabel("Response Unit(Au)", 20);
            Plot.Title(spotName, 30);

        }

        [RelayCommand]
        private void SearchSpots(string? text)
        {
            // The handler captures this call's text; null or empty text accepts every group,
            // otherwise a group stays when it contains the text, case-sensitively.
            SpotGroupViewSource.Filter -= spotFilterHandler;
            spotFilterHandler = ((s, e) =>
            {
                string item = e.Item as String;
                if (text == null || text == String.Empty)
                {
                    e.Accepted = true;
                    return;
                }

                e.Accepted = item.Contains(text);
            });
            SpotGroupViewSource.Filter += spotFilterHandler;


            Spots.Clear();
            foreach (var item in SpotGroupViewSource.View)
                Spots.Add(item as string);
        }

        [RelayCommand]
        private void SearchPhases(string? text)
        {
            PhaseViewSource.Filter -= phaseFilterHandler;
            phaseFilterHandler = ((s, e) =>
            {
                Tuple<string, string> item = e.Item as Tuple<string, string>;
                if (text == null || text == String.Empty)
                {
                    e.Accepted = true;
                    return;
                }

                // Search text is matched against name and concentration joined, the same key
                // Generate uses.
                e.Accepted = (item.Item1+item.Item2).Contains(text);
            });
            PhaseViewSource.Filter += phaseFilterHandler;


            Phases.Clear();
            foreach (var item in PhaseViewSource.View)
                Phases.Add(item as Tuple<string, string>);
        }

    }
}
