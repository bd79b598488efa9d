/*
 * Backs a replication-comparison document with commands that move experiments between the included
 * and excluded lists, rerun the comparison, plot reproducibility, and export picks, names, images
 * and slide reports. The visible experiment collections and the id sets in CompareParams are kept
 * in step. Most commands act on the ReplicationCompareResult selected in ComparisonResults. Each
 * command reads shared settings: ExportMinReplication (the minimum HitCount), SortByKd (pKd median
 * or signal median as the sort key), IgnorStructureGroups, and ReferencePlate. A non-null
 * ReferencePlate switches exports to their reference-aware branches. The helper predicates and
 * keys at the end apply the same replication threshold and sort choice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using AvalonDock.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using WeltaDor;
using WeltaDor.Chemistry;
using WeltaDor.Entities;
using WeltaDor.Geometry;
using ScottPlot;
using WelreDor.MessageBoxes;
using Colors = ScottPlot.Colors;
using SkiaSharp;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;

namespace WelreDor.DockingManagerDataModels
{
	public partial class CompareReplicationLayoutDocument : LayoutDocument
	{
        /// <summary>
        /// Moves one experiment out of the comparison. The document leaves the included list, its
        /// id moves from the included to the excluded set in CompareParams, and it is inserted at
        /// the top of the excluded list so it appears first.
        /// </summary>
        [RelayCommand]
        private void MoveExperimentToExcluded(object parameter)
		{
            ExperimentLayoutDocument layoutDocument = (parameter as ExperimentLayoutDocument)!;
            SPRiExperimentDataModel experiment = layoutDocument.Experiment;
            Experiments.Remove(layoutDocument);
            CompareParams.IncludedExperiments.Remove(experiment.Id);
            CompareParams.ExcludedExperiments.Add(experiment.Id);
            ExcludedExperiments.Insert( 0, layoutDocument );
		}
        
        /// <summary>
        /// Mirror of the exclude command. The id moves back to the included set and the document
        /// goes to the top of the included list.
        /// </summary>
        [RelayCommand]
        private void MoveExperimentToIncluded(object parameter)
		{
            ExperimentLayoutDocument layoutDocument = (parameter as ExperimentLayoutDocument)!;
            SPRiExperimentDataModel experiment = layoutDocument.Experiment;
            ExcludedExperiments.Remove(layoutDocument);
            CompareParams.ExcludedExperiments.Remove(experiment.Id);
            CompareParams.IncludedExperiments.Add(experiment.Id);
            Experiments.Insert( 0, layoutDocument );
		}
        
        [RelayCommand]
        private void RefreshExperiments()
        {
	        // Hands the current CompareParams, including the include and exclude id sets, to the
	        // broker, which gathers experiments and then compares them.
	        _broker.CollectExperimentsThenCompare(CompareParams);
        }
        [RelayCommand]
        private void PerformComparison()
        {
	        MakeComparison();
        }
        
        [RelayCommand]
		private void PlotSelectedReproducibility()
		{
			if (ComparisonResults.SelectedItem is ReplicationCompareResult result)
			{
				// Pairs the first current experiment with the first two fields of each item in the
				// selected result. The ligand name lookup is null when the broker has no current
				// data model.
				ScottPlotStatistic statistics = Utilities.DataVisualization.FindReproducibilityStats((_broker.CurrentExperiments![0].Item1, result.Items.Select( it => (it.Item1, it.Item2) ).ToList()), _broker.CurrentDataModel?.FullLigandNameLookup);
				ImagePlotView imagePlotView = new ImagePlotView( statistics.CanvasImage );
				// Sets the callback that runs when leaving fullscreen before the view is shown
				// fullscreen.
				imagePlotView.RestoreBeforeToggleFullscreen = CloseReproducibilityView;
				imagePlotView.ToggleFullscreen();
			}
		}
		
        [RelayCommand]
		private void LoadReferencePlate()
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.DefaultExt = ".repx";
			dialog.Filter = "Data Grid Table|*.repx";
			if (dialog.ShowDialog() == true)
			{
				var ligands = Utilities.DataImportExport.OpenListOfLigand( dialog.FileName );

				// Once set, cherry-pick exports take their reference-plate branches.
				ReferencePlate = ligands;
			}
		}

		[RelayCommand]
		private void ExportCherryPickingListWithSeperatePlate()
		{
			OpenFolderDialog dialog = new OpenFolderDialog() {FolderName = "Please select export folder"};
			if (dialog.ShowDialog() == true)
			{
				// A trailing separator is added so file names can be appended directly.
				string path = dialog.FolderName + "\\";

				if (ComparisonResults.SelectedItem is ReplicationCompareResult result)
				{
					Dictionary<string, List<List<string>>> platemap = ReferencePlate != null ? Utilities.DataImportExport.GeneratePlateMapCherryListWithReference( result, ExportMinReplication, SortByKd, IgnorStructureGroups, ReferencePlate ) 
	                                                               : Utilities.DataImportExport.GeneratePlateMapCherryListWithoutReference( result, ExportMinReplication, SortByKd, IgnorStructureGroups );

					foreach ( KeyValuePair<string, List<List<string>>> pair in platemap )
					{
						// The "Default" key is replaced by the result's analyte name, and the
						// "SPR500" key gets a .SPR500 extension while all others get .csv. For
						// example, key "Default" with analyte "A1" gives folder + "A1.csv".
						string file = $"{path}{(pair.Key == "Default" ? result.AnalyteName : pair.Key)}{(pair.Key == "SPR500" ? ".SPR500" : ".csv")}";
						Utilities.DataImportExport.WritePlateMapCherryPickFile( file, pair.Value, pair.Key == "SPR500" );
					}
				}
			}
		}
		
		[RelayCommand]
		private void CopyCherryPickedSamples()
		{
			if ( ComparisonResults.SelectedItem is ReplicationCompareResult result )
			{
				var samples = result.Items.Where( it =>
				{
					// Keeps entries seen in at least ExportMinReplication replicates and not given
					// a negative user rating.
					return it.Item1.HitCount >= ExportMinReplication && it.Item1.UserMarkRating >= 0;
				} ).Select( it => new ValueTuple<string, string>( $"{it.Item1.AnalyteStructures.JoinStr( "+" )}",
					$"{(!it.Item3.FileInfo.Name.Contains( "-SN" ) ? it.Item3.FileInfo.Name : it.Item3.FileInfo.Name.Substring( 0, it.Item3.FileInfo.Name.LastIndexOf( '-' ) ))} S:{it.Item4.JoinStr( ", ", flow => flow.Index.ToString() )}, NM:{it.Item2.AnalyteName}" )).ToList();
				// LINQ OrderBy is stable. With IgnorStructureGroups every key is "Default", so the
				// original order is kept. Otherwise lines are grouped by their structure string.
				samples = samples.OrderBy(x => IgnorStructureGroups ? "Default" : x.Item1).ToList();
				// One tab-separated line per sample, joined with CRLF so the clipboard text pastes
				// as rows.
				Clipboard.SetText( samples.Select( it => $"{it.Item1}{(string.IsNullOrEmpty( it.Item2 ) ? "" : "\t")}{PolishSampleRefName( it.Item2 )}" ).JoinStr( "\r\n" ) );
			}
		}

		[RelayCommand]
		private void ExportCherryPickingList()
		{
			Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
			dialog.FileName = "CherryPickList"; // Default file name
			dialog.DefaultExt = ".csv"; // Default file extension
			dialog.Filter = "Comma Seperated Value files|*.csv"; // Filter files by extension

			// Show save file dialog box
			if (dialog.ShowDialog() == true)
			{
				if (ComparisonResults.SelectedItem is ReplicationCompareResult result)
				{
					// With a reference plate, each entry is mapped through the plate and ligand
					// lookup into five fields. Only HitCount is filtered in this branch.
					if (ReferencePlate != null)
					{
						List<ValueTuple<string, string, string, string, string>> samples = result.Items
						                                                                          .Where(
							                                                                          it =>
							                                                                          {
								                                                                          return it.Item1.HitCount >= ExportMinReplication;
							                                                                          }
						                                                                          )
						                                                                          .Select(
							                                                                          it =>
								                                                                          Utilities.DataImportExport.GenerateNameToMoleculeIdMap(
									                                                                          it ,
									                                                                          _broker.CurrentDataModel!.FullLigandNameLookup ,
									                                                                          ReferencePlate
								                                                                          )
						                                                                          )
						                                                                          .ToList();
						// Orders by the third or fourth tuple field, compared as strings.
						var sorted = SortByKd ? samples.OrderBy( it => it.Item3 ).ToList() : samples.OrderBy( it => it.Item4 ).ToList();
						// This second stable sort groups rows by the first field while keeping the
						// previous order within each group.
						sorted = sorted.OrderBy(x => IgnorStructureGroups ? "Default" : x.Item1).ToList();
						Utilities.DataImportExport.ExportCherryPickList(
							dialog.FileName ,
							CompareParams.Reference_Sequence ,
							result.Name , 
							sorted
						);
					}
					else
					{
						// Each row holds the joined structures, the structure group, and the pKd
						// and signal medians as text.
						List<ValueTuple<string, string, string, string>> samples = result.Items
						                                                                  .Where( it =>
						                                                                  {
							                                                                  return it.Item1.HitCount >= ExportMinReplication
								                                                                  && it.Item1.UserMarkRating >= 0;
						                                                                  } )
						                                                                  .Select( it => new ValueTuple<string, string, string, string>(
							                                                                  it.Item1.AnalyteStructures.JoinStr( "+" ),
							                                                                  it.Item1.StructureGroup ,
							                                                                  it.Item1.PKdMedian.ToString() ,
							                                                                  it.Item1.SignalMedian.ToString()
						                                                                  ) )
						                                                                  .ToList();
						// This branch sorts only by the chosen median value, with no regrouping by
						// structure.
						var sorted = SortByKd ? samples.OrderBy( it => double.Parse( it.Item3 ) ).ToList() : samples.OrderBy( it => double.Parse( it.Item4 ) ).ToList();
						Utilities.DataImportExport.ExportCherryPickList(
							dialog.FileName ,
							CompareParams.Reference_Sequence ,
							result.Name ,
							sorted
						);
					}
				}
			}
		}

		[RelayCommand]
		private void ExportAllDataImages()
		{
			// Images go to an "export" folder beside the first result's file, so Results must
			// contain at least one entry.
			string path = Results.ToList()[0].Item1.FileInfo.DirectoryName + "\\export\\";
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);

			int i = 0;
			foreach (ValueTuple<SPRiExperimentDataModel, IEnumerable<SampleFlowPhase>, IDictionary<string, IEnumerable<ValueTuple<SampleSpotDisplayModel, SampleSpotKineticsBase>>>> entry in Results)
			{
				// The spot dictionary key is derived from '1' offset by the entry's position, so
				// each experiment reads a different key.
				var stat = Utilities.DataVisualization.ScottPlotDataChart(entry.Item3[( ( '1' + i ).ToChar() ).ToString()].Select( it => ( it.Item1, it.Item2 ) ), entry.Item2);
				stat.SaveImage( path + entry.Item1.FileInfo.Name + ".png" );
				i++;
			}
		}

		[RelayCommand]
		private void LoadNamesLookupTable()
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.DefaultExt = ".names";
			dialog.Filter = "Data Grid Table|*.names";
			// The selection is checked first, so no dialog opens when nothing is selected.
			if (ComparisonResults.SelectedItem is ReplicationCompareResult && dialog.ShowDialog() == true)
			{
				// The loaded table replaces the current one, and the comparison is rerun so the
				// new names take effect.
				CompareParams.NamesLookupTable = Utilities.DataImportExport.OpenNamesLookupTableFile( dialog.FileName );
				MakeComparison();
			}
		}

		[RelayCommand]
		private void ExportLookupOfNames()
		{
			Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
			dialog.FileName = "NamesLookupTable"; // Default file name
			dialog.DefaultExt = ".names"; // Default file extension
			dialog.Filter = "Names Look Up Table files|*.names"; // Filter files by extension

			// Show save file dialog box
			if (dialog.ShowDialog() == true)
			{
				// The dialog is shown first, and the table is written only if a result is
				// selected.
				if (ComparisonResults.SelectedItem is ReplicationCompareResult result)
				{
					Utilities.DataImportExport.ExportLookupOfNames(dialog.FileName, CompareParams.NamesLookupTable);
				}
			}
		}
		
		[RelayCommand]
		private void PowerPointReport()
		{
			if (ComparisonResults.SelectedItem is ReplicationCompareResult result)
			{
				// Uses the experiments of the current study model together with the current
				// export, sorting and fitting settings.
				Report.ExportToPPT(
					result, 
					(_broker.CurrentDataModel as SprStudyDataModel)!.Experiments, 
					ExportMinReplication, 
					CompareParams.AcceptBadFitting, 
					SortByKd,
					CompareParams.ExcludeSameExperimentComparison, 
					ReferencePlate, 
					_broker);
			}
		}
		
        /// <summary>
        /// Rejects spots rated negative by the user and any kinetics that are not
        /// SampleSpotKinetics. Failed fits pass only when AcceptBadFitting is set.
        /// </summary>
        private bool KineticsFilter1((SampleSpotDisplayModel, SampleSpotKineticsBase) s2)
        {
            if (s2.Item1.UserMarkRating < 0) return false;
            
            if (!(s2.Item2 is SampleSpotKinetics smd)) return false;

            return CompareParams.AcceptBadFitting || smd.IsFittingSuccessful;
        }
        
        /// <summary>
        /// Counts the entries that meet the replication threshold and returns the count as text.
        /// </summary>
        private string CountWithMinReplication(ReplicationCompareResult it)
        {
	        return it.Where( x => x.HitCount >= ExportMinReplication ).Count().ToString();
        }

        /// <summary>
        /// An entry passes when it was seen in at least ExportMinReplication replicates. For
        /// example, a HitCount of 2 with a threshold of 3 fails.
        /// </summary>
        private bool ExportFilter(ReplicationCompareEntry it)
        {
	        return it.HitCount >= ExportMinReplication;
        }

        /// <summary>
        /// Sort key: pKd median when SortByKd is set, otherwise signal median.
        /// </summary>
        private double SortByKdFunc(ReplicationCompareEntry s)
        {
	        return SortByKd ? s.PKdMedian : s.SignalMedian;
        }
        
        private bool SampleFilter1(ReplicationCompareEntry it)
        {
	        return it.HitCount >= ExportMinReplication;
        }

        private bool PoolEntriesByGroupRespectWithinGroupFilter3(ReplicationCompareEntry s)
        {
	        return s.HitCount >= ExportMinReplication;
        }

        private double OrderByFunc(ReplicationCompareEntry it)
        {
	        return SortByKd ? it.PKdMedian : it.SignalMedian;
        }

        /// <summary>
        /// Same threshold as the other filters, but entries with a negative user rating are also
        /// dropped.
        /// </summary>
        private bool GroupFilter2(ReplicationCompareEntry it)
        {
	        return it.HitCount >= ExportMinReplication
	               && !(it.UserMarkRating < 0);
        }

        /// <summary>
        /// Entries rated zero or below get "Default" or their structure group as the key, and
        /// positively rated entries get null. For example, a rating of 1 yields null.
        /// </summary>
        private string CountLookupKeyFunc(ReplicationCompareEntry it)
        {
	        return it.UserMarkRating <= 0 ?
		        IgnorStructureGroups ? "Default" : it.StructureGroup : null;
        }

        /// <summary>
        /// Uses the same median choice as the other sort keys.
        /// </summary>
        private double CountOrderByFunc(ReplicationCompareEntry it)
        {
	        return SortByKd ? it.PKdMedian : it.SignalMedian; 
        }
    }
}
