/*
 * View model behind a slide export panel. It turns the user's checked documents, phases and spots
 * into an ordered list of page models, then writes those pages to a presentation file. When the
 * checked documents change, the spot and phase lists are rebuilt from what all of those documents
 * have in common, and the search commands filter those lists. AddPage and AddToPage pull video and
 * plot data from each document's data model and keep every page's PageId equal to its 1-based
 * position in Pages. CreatePresentation then relies on that numbering to build slide ids and
 * relationship ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScottPlot.WPF;
using System.Windows.Data;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using DocumentFormat.OpenXml.Packaging;
using WeltaDor.ReportGeneration;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ScottPlot;
using System.Drawing;
using WelreDor.DockingManagerDataModels;
using AvalonDock.Layout;
using ScottPlot.Plottables;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using DocumentFormat.OpenXml;
using System.IO;
using System.Windows;

namespace WelreDor.DockingManagerUserControls.ViewModels {
	/// <summary>
	/// Exports data to PPT file.
	/// </summary>
	public partial class PowerPointExportVM : ObservableObject {
		/// <summary>
		/// Holds the intersected spot keys. Its View applies the search filter, and Spots is
		/// refilled from that View rather than from the raw source.
		/// </summary>
		public CollectionViewSource SpotGroupViewSource { get; private set; } = new();
		/// <summary>
		/// Holds the intersected (name, concentration) phase tuples. Phases is refilled from this
		/// View so that the phase search filter takes effect.
		/// </summary>
		public CollectionViewSource PhaseViewSource { get; private set; } = new();
		private FilterEventHandler spotFilterHandler, phaseFilterHandler;

		/// <summary>
		/// Documents the user can add data from to the pages
		/// </summary>
		[ObservableProperty]
		public ObservableCollection<ExperimentLayoutDocument> docs = new();

		/// <summary>
		/// Spots the user can add data for to the pages
		/// </summary>
		[ObservableProperty]
		public ObservableCollection<string> spots = new();

		/// <summary>
		/// Phases of the currently selected documents the user can add
		/// </summary>
		[ObservableProperty]
		public ObservableCollection<Tuple<string, string>> phases = new();

		/// <summary>
		/// Phases the user has checked
		/// </summary>
		[ObservableProperty]
		public ObservableCollection<object> phasesCheckedItems = new();

		/// <summary>
		/// Spots the user has checked
		/// </summary>
		[ObservableProperty]
		public ObservableCollection<object> spotsCheckedItems = new();

		/// <summary>
		/// Documents the user has checked
		/// </summary>
		[ObservableProperty]
		public ObservableCollection<object> docsCheckedItems = new();

		/// <summary>
		/// Image of the Four Part Model option for adding data
		/// </summary>
		[ObservableProperty]
		public BitmapImage fourPartModelImage = new();

		/// <summary>
		/// Image of the Two Part Model option for adding data, where each of the 2 sections can be filled with data
		/// </summary>
		[ObservableProperty]
		public BitmapImage twoPartModelImage = new();

		/// <summary>
		/// Boolean to communicate whether the four part model was chosen for placement of the data
		/// </summary>
		[ObservableProperty]
		public bool fourPartModelIsChecked = false;

		/// <summary>
		/// Boolean to communicate whether the two part model was chosen for placement of the data
		/// </summary>
		[ObservableProperty]
		public bool twoPartModelIsChecked = true;
		/// <summary>
		/// When several documents are checked, true makes AddPage group documents under each
		/// checked phase, titled by phase. False groups phases under each document instead.
		/// </summary>
		public bool docFirstFlag = true;

		/// <summary>
		/// List of pages the user added
		/// </summary>
		[ObservableProperty]
		public ObservableCollection<PowerPointExportModel> pages = new();


		/// <summary>
		/// Constructor that sets the images chosen for document addition, to the radio buttons.
		/// Also adds an event handler for when the docs selected are changed. 
		/// This event handler clears the phases/spots the user has already selected and adds new ones.
		/// </summary>
		public PowerPointExportVM() {
			// Rebuilds both lists whenever the set of checked documents changes, so only spots and
			// phases present in every checked document can be chosen.
			DocsCheckedItems.CollectionChanged += (s, e) => {
				Phases.Clear();
				Spots.Clear();
				// Items whose content is not a DataGridControl, or whose data model is null, are
				// dropped before intersecting.
				var models = DocsCheckedItems
							.Select(s => ((s as ExperimentLayoutDocument)?.Content as DataGridControl)?.ExperimentDataModel).Where(i => i != null);
				// The count check matters because Aggregate without a seed throws on an empty
				// sequence.
				if (models != null && models.Count() != 0) {
					// Pairwise intersection of spot keys: {S1,S2,S3} and {S2,S3,S4} give {S2,S3},
					// and a third document narrows the result further.
					var commonSpots = models.Select(k => k.SampleSpotGroups.Select(s1 => s1.Key)).Aggregate((s1, s2) => s1.Intersect(s2));
					// Setting Source and then enumerating View applies any filter already attached
					// by SearchSpots.
					SpotGroupViewSource.Source = commonSpots;
					foreach (var item in SpotGroupViewSource.View) {
						Spots.Add(item as string);
					}
					// Phases are compared as Tuple values of name and concentration, which compare
					// by content, so the same phase in two documents intersects as one entry.
					var commonPhases = models.Select(l => l.SampleFlowPhases.Select(s1 => Tuple.Create(s1.Name, s1.ConcentrationAnyType))).Aggregate((s1, s2) => s1.Intersect(s2));
					PhaseViewSource.Source = commonPhases;
					foreach (var item in PhaseViewSource.View) {
						Phases.Add(item as Tuple<string, string>);
					}
				}
			};

			// The radio button pictures are decoded from embedded base64 text by
			// Base64ToBitmapImage at construction time.
			TwoPartModelImage = Base64ToBitmapImage("iVBORw0KGgoAAAANSUhEUgAAAUAAAAC0CAYAAADl5PURAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAKlSURBVHhe7d2xCQMxEADBf1eoUtWJSnonSg1ObBA7k/gKEMuBH+5eaz0XQNBr/wLkCCCQJYBAlgACWQIIZAkgkCWAQNZx3wHOOffEr40x9nQmb+V/Tn0rNkAgSwCBLAEEsgQQyBJAIEsAgSwBBLIEEMgSQCBLAIEsAQSyBBDIEkAgSwCBLGcxgSwbIJAlgECWAAJZAghkCSCQ5SgSHzmKxLccRQI4jAACWQIIZAkgkCWAQJYAAlkCCGQJIJAlgECWAAJZAghkCSCQJYBAlgACWQIIZAkgkCWAQJYAAlkCCGQJIJAlgECWAAJZAghkCSCQJYBAlgACWQIIZAkgkCWAQJYAAlkCCGQJIJAlgECWAAJZAghkCSCQJYBAlgACWQIIZAkgkCWAQJYAAlkCCGQJIJAlgECWAAJZAghkCSCQJYBAlgACWQIIZAkgkCWAQJYAAlkCCGQJIJAlgECWAAJZAghkCSCQJYBAlgACWQIIZAkgkCWAQJYAAlkCCGQJIJAlgECWAAJZAghkCSCQJYBAlgACWQIIZAkgkCWAQJYAAln3WuvZM0CKDRDIEkAgSwCBLAEEso77E2TOuSd+bYyxpzN5K/9z6luxAQJZAghkCSCQJYBAlgACWQIIZAkgkCWAQJYAAlkCCGQJIJAlgECWAAJZAghkCSCQJYBAlgACWQIIZAkgkCWAQJYAAlkCCGQJIJAlgECWAAJZAghkCSCQJYBAlgACWQIIZAkgkCWAQJYAAlkCCGQJIJAlgECWAAJZAghkCSCQJYBAlgACWQIIZAkgkCWAQJYAAlkCCGTda61nzwApNkAgSwCBLAEEsgQQyBJAIEsAgSwBBKKu6w2BAStWMfRNuQAAAABJRU5ErkJggg==");
			FourPartModelImage = Base64ToBitmapImage("iVBORw0KGgoAAAANSUhEUgAAAUAAAAC0CAYAAADl5PURAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAQrSURBVHhe7d3NiiJJGIbRSH8g9cLc6MJLFQR3XoNXo2KK5qDEopmGabNwKKvfcyCo+KRWQfGgaWk2h8OhLwCBRvUnQBzPAIl2v9+fi/cbjUbP9ck+JoCbzabueLf1el13/Nvtdivb7bZOvNNyuSzT6bROn8lLYCCWAAKxBBCIJYBALAEEYgkgEEsAgVgCCMQSQCCWAAKxBBCIJYBALAEEYgkgEEsAgVi+EJVofd8/F+/XNM1zAb/7iAACfAcvgYFYAgjEEkAg1qBrgKlvVAx9E8E5wc/wcgAft608nU51ytG2bZlMJnV6zfV6LZfLpU4ZxuNxmc1mdYKfYVAAj8dj2e/39ZEMq9VqcAC7riu73a5OGRaLRZnP53WCn8E1QCCWAAKxBBCIJYBALAEEYgkgEEsAgVgCCMQSQCCWAAKxBBCIJYBALAEEYgkgEEsAgVgCCMQSQCCWAAKxBBCIJYBALAEEYgkgEEsAgVgCCMQSQCCWAAKxBBCIJYBALAEEYgkgEEsAgVgCCMQSQCCWAAKxBBCIJYBALAEEYgkgEEsAgVgCCMQSQCCWAAKxBBCIJYBALAEEYgkgEEsAgVgCCMQSQCCWAAKxBBCIJYBALAEEYgkgEEsAgVgCCMQSQCBWczgc+rr/T/f7vZzP59L3L/36X6Nt2zKZTOr0mq7rnivJaDQq8/m8TvAzvBzAh7T4PTRNU3evSzynh6+cFXynQQEE+HuU8g+dA+4wvsygcwAAAABJRU5ErkJggg==");
		}

		/// <summary>
		/// Command to remove a page, inputted by the xaml
		/// </summary>
		/// <param name="page">Page to remove</param>
		[RelayCommand]
		private void DeletePage(PowerPointExportModel page) {
			// Renumbers the pages after removal so PageIds stay contiguous and 1-based. With pages
			// 1, 2 and 3, deleting page 2 leaves pages 1 and 2, which keeps the slide and
			// relationship ids in CreatePresentation unique.
			Pages.Remove(page);
			Pages.ToList().ForEach(it => it.PageId = Pages.IndexOf(it) + 1);
		}

		/// <summary>
		/// Command to search spots
		/// </summary>
		/// <param name="text">String to search on</param>
		[RelayCommand]
		private void SearchSpots(string text) {
			// The filter accepts everything for null or empty text, otherwise it keeps spot keys
			// that contain the text, case-sensitively.
			SpotGroupViewSource.Filter -= spotFilterHandler;
			spotFilterHandler = (s, e) => {
				var x = e.Item as string;
				if (text == null || text == string.Empty) {
					e.Accepted = true;
				} else {
					e.Accepted = x.Contains(text);
				}
			};
			SpotGroupViewSource.Filter += spotFilterHandler;
			// Spots is cleared and refilled from the filtered View, so the bound list shows only
			// the matches.
			Spots.Clear();
			foreach (var item in SpotGroupViewSource.View) {
				Spots.Add((item as string));
			}
		}

		/// <summary>
		/// Command to search phases
		/// </summary>
		/// <param name="text">String to search on</param>
		[RelayCommand]
		private void SearchPhases(string text) {
			// A phase matches when its name and concentration, joined with nothing between them,
			// contain the text. For example, ("Flow","10") becomes "Flow10", which matches "w1".
			PhaseViewSource.Filter -= phaseFilterHandler;
			phaseFilterHandler = (s, e) => {
				var x = e.Item as Tuple<string, string>;
				if (text == null || text == string.Empty) {
					e.Accepted = true;
				} else {
					e.Accepted = (x.Item1 + x.Item2).Contains(text);
				}
			};
			PhaseViewSource.Filter += phaseFilterHandler;
			Phases.Clear();
			foreach (var item in PhaseViewSource.View) {
				Phases.Add((item as Tuple<string, string>));
			}
		}

		/// <summary>
		/// Command for when the radiobutton is clicked. Sets the chosen model.
		/// </summary>
		/// <param name="model">Which model radio button is pressed: TwoPart/FourPart</param>
		[RelayCommand]
		private void RadioButtonClick(string model) {
			// Any parameter other than "TwoPart" or "FourPart" leaves both flags unchanged.
			if (model == "TwoPart") {
				TwoPartModelIsChecked = true;
				FourPartModelIsChecked = false;
			}
			if(model == "FourPart") {
				TwoPartModelIsChecked = false;
				FourPartModelIsChecked = true;
			}
		}

		/// <summary>
		/// Adds a page, when phases are selected without a selected page. Resulting in data being added to a page with no other information on them
		/// </summary>
		/// <param name="selectedPage">Inputted by the xaml, null if no page is selected</param>
		[RelayCommand]
		private void AddPage(PowerPointExportModel selectedPage) {
			// Insertion index. A selected page's PageId is 1-based, so inserting at it places the
			// new pages just after that page. With no selection the new pages are appended. For
			// example, with a selection of PageId 2 out of 3 pages, insertion happens at index 2
			// and the new page becomes page 3.
			int i = 0;
			if (selectedPage != null) { i = selectedPage.PageId; } else { i = (Pages).Count; }
			var docs = new List<ExperimentLayoutDocument>();
			DocsCheckedItems.ToList().ForEach(item => {
				if (item is ExperimentLayoutDocument d) { docs.Add(d); }
			});
			// Number of sections per slide. It is 2 for the two-part layout and 3 otherwise, and
			// it is stored as ModelType.
			int count = (TwoPartModelIsChecked == true) ? 2 : 3;
			if (docs.Count > 1) {
				if (docFirstFlag == true) {
					for (int j = 0; j < PhasesCheckedItems.Count; j++) {
						// Rounds up the number of pages: 5 documents with count 2 give 5/2 + 1 = 3
						// pages, holding documents [0,1], [2,3] and [4].
						for (int k = 0; k < docs.Count / count + (docs.Count % count != 0 ? 1 : 0); k++) {
							PowerPointExportModel powerPointExport = new();
							powerPointExport.PageId = i;
							powerPointExport.ModelType = count;
							foreach (var doc in docs.Skip(k * count).Take(count)) {
								powerPointExport.Docs.Add(doc);
								var sampleData = (doc.Content as DataGridControl).ExperimentDataModel;
								// A document without a data model ends the whole command. Pages
								// inserted before that point remain.
								if (sampleData == null) { return; }
								// Picks the document's phase whose name and concentration equal
								// the j-th checked tuple. The offered phases come from the
								// intersection over all checked documents.
								var selectedPhase = sampleData.SampleFlowPhases.Where(p => (PhasesCheckedItems[j] as Tuple<string, string>).Item1 == p.Name && (PhasesCheckedItems[j] as Tuple<string, string>).Item2 == p.ConcentrationAnyType).First();
								// Spots are matched by the string form of each checked item
								// against the spot group keys.
								var selectedSpots = sampleData.SampleSpotGroups.Where(s => SpotsCheckedItems.Select(it => it.ToString()).Contains(s.Key)).ToList();
								// In the tuple, Item1 supplies the video and Item2 the plot, both
								// keyed in the page by a name. Item3 is the name used in the
								// per-document branches.
								var returnedTuple = sampleData.GetPowerPointData(selectedPhase, selectedSpots, powerPointExport.ModelType);
								// The document's DisplayName, or FileName when that is null, keys
								// this page's Videos and Plots. Its position in Names decides its
								// section on the slide.
								string name = doc.DisplayName == null ? doc.FileName : doc.DisplayName;
								powerPointExport.Videos.Add(name, returnedTuple.Item1);
								powerPointExport.Plots.Add(name, returnedTuple.Item2);
								powerPointExport.Names.Add(name);
								// Set for each document with the same value. It becomes the slide
								// title for multi-document pages.
								powerPointExport.PhaseName = selectedPhase.Name + selectedPhase.ConcentrationAnyType;
							}
							(Pages).Insert(powerPointExport.PageId, powerPointExport);
							(Pages).ToList().ForEach(it => it.PageId = Pages.IndexOf(it) + 1);
							// Advancing i places the next page of this batch after the one just
							// inserted, which keeps the batch in order after the insertion point.
							i++;
						}
					}
				} else {
					// Per document, the checked phases it contains are split into pages of up to
					// count sections, keyed by the name from Item3.
					for (int j = 0; j < docs.Count; j++) {
						var sampleData = (docs[j].Content as DataGridControl).ExperimentDataModel;
						if (sampleData == null) { return; }
						// Phases are matched by comparing concatenated name and concentration
						// strings.
						var selectedPhases = sampleData.SampleFlowPhases.Where(p => PhasesCheckedItems.Select(it => (it as Tuple<string, string>).Item1 + (it as Tuple<string, string>).Item2).Contains(p.Name + p.ConcentrationAnyType)).ToList();
						var selectedSpots = sampleData.SampleSpotGroups.Where(s => SpotsCheckedItems.Select(it => it.ToString()).Contains(s.Key)).ToList();
						for (int k = 0; k < selectedPhases.Count / count + (selectedPhases.Count % count != 0 ? 1 : 0); k++) {
							PowerPointExportModel powerPointExport = new();
							powerPointExport.PageId = i;
							powerPointExport.ModelType = count;
							powerPointExport.Docs.Add(docs[j]);
							foreach (var phase in selectedPhases.Skip(k * count).Take(count)) {
								var returnedTuple = sampleData.GetPowerPointData(phase, selectedSpots, powerPointExport.ModelType);
								powerPointExport.Videos.Add(returnedTuple.Item3, returnedTuple.Item1);
								powerPointExport.Plots.Add(returnedTuple.Item3, returnedTuple.Item2);
								powerPointExport.Names.Add(returnedTuple.Item3);
							}
							(Pages).Insert(powerPointExport.PageId, powerPointExport);
							(Pages).ToList().ForEach(it => it.PageId = Pages.IndexOf(it) + 1);
							i++;
						}
					}
				}
			} else {
				// Single-document case. The document's phases are chunked into pages, and the
				// slide title later comes from the document name.
				var sampleData = (docs[0].Content as DataGridControl).ExperimentDataModel;
				if (sampleData == null) { return; }
				var selectedPhases = sampleData.SampleFlowPhases.Where(p => PhasesCheckedItems.Select(it => (it as Tuple<string, string>).Item1 + (it as Tuple<string, string>).Item2).Contains(p.Name + p.ConcentrationAnyType)).ToList();
				var selectedSpots = sampleData.SampleSpotGroups.Where(s => SpotsCheckedItems.Select(it => it.ToString()).Contains(s.Key)).ToList();
				for (int k = 0; k < selectedPhases.Count / count + (selectedPhases.Count % count != 0 ? 1 : 0); k++) {
					PowerPointExportModel powerPointExport = new();
					if (powerPointExport.Docs.Count < 1) {
						powerPointExport.Docs.Add(docs[0]);
					}
					powerPointExport.PageId = i;
					powerPointExport.ModelType = count;
					foreach (var phase in selectedPhases.Skip(k * count).Take(count)) {
						var returnedTuple = sampleData.GetPowerPointData(phase, selectedSpots, powerPointExport.ModelType);
						powerPointExport.Videos.Add(returnedTuple.Item3, returnedTuple.Item1);
						powerPointExport.Plots.Add(returnedTuple.Item3, returnedTuple.Item2);
						powerPointExport.Names.Add(returnedTuple.Item3);
					}
					(Pages).Insert(powerPointExport.PageId, powerPointExport);
					(Pages).ToList().ForEach(it => it.PageId = Pages.IndexOf(it) + 1);
					i++;
				}
			}
		}

		/// <summary>
		/// Command to add to page, when page is not null, this can add more data to an existing page, when file doesn't match, it shows an error
		/// When page is null, it calls the add page method
		/// </summary>
		/// <param name="selectedPage">Inputted by the xaml</param>
		[RelayCommand]
		private void AddToPage(PowerPointExportModel selectedPage) {
			// With no page selected, adding falls back to creating new pages at the end.
			if (selectedPage == null) { AddPage(selectedPage); return; }
			// AddToPageValidated shows its own message before refusing.
			if (!AddToPageValidated(selectedPage)) { return; }
			// Validation guarantees the page has exactly one document and that it matches the
			// checked one.
			var sampleData = ((selectedPage.Docs.First().Content as DataGridControl)).ExperimentDataModel;
			if (sampleData == null) { return; }
			var selectedPhases = sampleData.SampleFlowPhases.Where(p => PhasesCheckedItems.Select(it => (it as Tuple<string, string>).Item1 + (it as Tuple<string, string>).Item2).Contains(p.Name + p.ConcentrationAnyType)).ToList();
			var selectedSpots = sampleData.SampleSpotGroups.Where(s => SpotsCheckedItems.Select(it => it.ToString()).Contains(s.Key)).ToList();
			foreach (var phase in selectedPhases) {
				var returnedTuple = sampleData.GetPowerPointData(phase, selectedSpots, selectedPage.ModelType);
				// Stops at the first phase already on the page. Phases added earlier in this loop
				// stay on the page, and the tooltip is not refreshed on this path.
				if (selectedPage.Names.Contains(returnedTuple.Item3)) { MessageBox.Show("Please don't add the same phase"); return; }
				selectedPage.Videos.Add(returnedTuple.Item3, returnedTuple.Item1);
				selectedPage.Plots.Add(returnedTuple.Item3, returnedTuple.Item2);
				selectedPage.Names.Add(returnedTuple.Item3);
			}
			// Refreshes the page's tooltip now that its Names list has grown.
			selectedPage.RefreshToolTip();
		}

		/// <summary>
		/// Final command, generates the pptx file, via method calls. Makes sure there are pages to create the file, before asking where to save it
		/// </summary>
		[RelayCommand]
		private void Generate() {
			// An empty Pages collection would produce a presentation with no slides, so the dialog
			// is never opened in that case.
			if (Pages.Count == 0) { MessageBox.Show("Please add data"); return; }
			SaveFileDialog saveFileDialog = new();
			saveFileDialog.Filter = "*.pptx|*.pptx;*.ppt";
			if (saveFileDialog.ShowDialog() == true) {
				CreatePresentation(saveFileDialog.FileName);
			}
		}

		/// <summary>
		/// Converts a base64 string into a bitmap image. Used for the model images
		/// </summary>
		/// <param name="base64Data">String to convert</param>
		/// <returns></returns>
		private BitmapImage Base64ToBitmapImage(string base64Data) {
			// Convert.FromBase64String throws FormatException on text that is not valid base64.
			var binaryData = Convert.FromBase64String(base64Data);
			var bitmapImage = new BitmapImage();
			bitmapImage.BeginInit();
			// StreamSource has to be assigned between BeginInit and EndInit for BitmapImage to
			// load from it.
			bitmapImage.StreamSource = new MemoryStream(binaryData);
			bitmapImage.EndInit();
			return bitmapImage;
		}

		/// <summary>
		/// Method creates a ppt file, using DocumentFormat.OpenXml and the PPT tools.
		/// </summary>
		/// <param name="url">URL of where to save the file</param>
		private void CreatePresentation(string url) {
			PresentationDocument presentationDocument = PresentationDocument.Create(url, PresentationDocumentType.Presentation);
			PresentationPart presentationPart = presentationDocument.AddPresentationPart();
			presentationPart.Presentation = new DocumentFormat.OpenXml.Presentation.Presentation();
			// The single slide master entry uses relationship id rId1. This must match the id
			// given when the master part is attached further down.
			DocumentFormat.OpenXml.Presentation.SlideMasterIdList slideMasterIdList1 = new DocumentFormat.OpenXml.Presentation.SlideMasterIdList(
																						new DocumentFormat.OpenXml.Presentation.SlideMasterId() {
																							Id = (UInt32Value)2147483648U,
																							RelationshipId = "rId1"
																						});
			DocumentFormat.OpenXml.Presentation.SlideIdList slideIdList1 = new DocumentFormat.OpenXml.Presentation.SlideIdList();
			// Slide dimensions in EMUs, the OpenXml length unit, flagged as a 16:9 screen layout.
			DocumentFormat.OpenXml.Presentation.SlideSize slideSize1 = new DocumentFormat.OpenXml.Presentation.SlideSize() { Cx = 12192000, Cy = 6858000, Type = DocumentFormat.OpenXml.Presentation.SlideSizeValues.Screen16x9 };
			DocumentFormat.OpenXml.Presentation.NotesSize notesSize1 = new DocumentFormat.OpenXml.Presentation.NotesSize() { Cx = 6858000, Cy = 9144000 };
			DocumentFormat.OpenXml.Presentation.DefaultTextStyle defaultTextStyle1 = new DocumentFormat.OpenXml.Presentation.DefaultTextStyle();
			// The children are appended in the order the presentation schema expects.
			presentationPart.Presentation.Append(slideMasterIdList1, slideIdList1, slideSize1, notesSize1, defaultTextStyle1);
			SlideLayoutPart slideLayoutPart;
			SlideMasterPart slideMasterPart;
			ThemePart themePart;
			foreach (var item in Pages) {
				// The slide id and relationship id come from PageId, so page 3 becomes Id 258 (slide
				// ids start at 256) with "pId3". The same relationship id is passed to CreateSlidePart
				// so the list entry and the slide part line up.
				slideIdList1.Append(new DocumentFormat.OpenXml.Presentation.SlideId() { Id = (UInt32)(255 + item.PageId), RelationshipId = "pId" + item.PageId });
				SlidePart slide = PowerPointTools.CreateSlidePart(presentationPart, "pId" + item.PageId);
				// A page with one document is titled by that document. A page with several
				// documents is titled by its PhaseName.
				if (item.Docs.Count == 1) {
					PowerPointTools.AddTextUpLeft(slide, item.Docs.First().DisplayName != null ? item.Docs.First().DisplayName : item.Docs.First().FileName);
					if (item.ModelType == 2) {
						for (int ti = 0; ti < item.Names.Count; ti++) {
							// Two-section pages use PowerPointModel values starting at ti + 4,
							// while other layouts start at ti. The second name on a two-part page
							// therefore maps to (PowerPointModel)5.
							PowerPointTools.AddGroup(slide, (PowerPointModel)(ti + 4), item.Names[ti], item.Videos[item.Names[ti]], item.Plots[item.Names[ti]]);
						}
					} else {
						for (int ti = 0; ti < item.Names.Count; ti++) {
							PowerPointTools.AddGroup(slide, (PowerPointModel)ti, item.Names[ti], item.Videos[item.Names[ti]], item.Plots[item.Names[ti]]);
						}
					}

				} else {
					PowerPointTools.AddTextUpLeft(slide, item.PhaseName);
					if (item.ModelType == 2) {
						for (int ti = 0; ti < item.Names.Count; ti++) {
							PowerPointTools.AddGroup(slide, (PowerPointModel)(ti + 4), item.Names[ti], item.Videos[item.Names[ti]], item.Plots[item.Names[ti]]);
						}
					} else {
						for (int ti = 0; ti < item.Names.Count; ti++) {
							PowerPointTools.AddGroup(slide, (PowerPointModel)ti, item.Names[ti], item.Videos[item.Names[ti]], item.Plots[item.Names[ti]]);
						}
					}
				}
				// The layout, master and theme are built once, while handling the page numbered 1,
				// and attached to the presentation. The master goes under rId1 to match the
				// SlideMasterId, and the theme goes under rId5.
				if (item.PageId == 1) {
					slideLayoutPart = PowerPointTools.CreateSlideLayoutPart(slide);
					slideMasterPart = PowerPointTools.CreateSlideMasterPart(slideLayoutPart);
					themePart = PowerPointTools.CreateTheme(slideMasterPart);
					slideMasterPart.AddPart(slideLayoutPart, "rId1");
					presentationPart.AddPart(slideMasterPart, "rId1");
					presentationPart.AddPart(themePart, "rId5");
				}
			}
			// Disposing the PresentationDocument saves the package to the chosen path and closes
			// it.
			presentationDocument.Dispose();
		}

		/// <summary>
		/// Validates if the add to page button is clicked. This ensures the user has checked the same documents up and to what limit they can add.
		/// </summary>
		/// <param name="page">Selected page, so the number of checked items in the new data add doc can be compared</param>
        /// <returns></returns>
		private bool AddToPageValidated(PowerPointExportModel page) {
			// Adding to a page is allowed only when exactly one document is checked and the page
			// itself holds exactly one document.
			if (DocsCheckedItems.Count == 1 && page.Docs.Count == 1) {
				// The page's section count after adding must be between 1 and ModelType. A
				// two-part page with one video plus two checked phases gives 3, which exceeds 2
				// and is rejected.
				if (PhasesCheckedItems.Count + (page.Videos).Count == 0 || (PhasesCheckedItems.Count + (page.Videos).Count) > page.ModelType) {
					MessageBox.Show("Phases count is not valid");
					return false;
				}
				// Documents are compared by FileURL, so a document with the same display name but
				// a different file is refused.
				if ((DocsCheckedItems.First() as ExperimentLayoutDocument).FileURL != page.Docs.First().FileURL) {
					MessageBox.Show("Please check the same file");
					return false;
				}
			} else {
				MessageBox.Show("Please check the same file");
				return false;
			}
			return true;
		}
	}
}
