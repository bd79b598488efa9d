/*
 * A dockable tab that shows one experiment in a data grid and tracks the file it came from.
 * Setting the path updates the tab's title and tooltip. Only the path is written to and read from
 * the layout XML, and the model is excluded, so a restored tab must load its data again through
 * the reload command. Save and SaveAs do nothing until the model reports it is loaded.
 */
using AvalonDock.Layout;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WelreDor.DockingManagerUserControls;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace WelreDor.DockingManagerDataModels
{
	[Serializable]
	public partial class ExperimentLayoutDocument : LayoutDocument
	{
        private string _fileURL = String.Empty;
        public string FileURL
        {
            get { return this._fileURL; }
            set
            {
                // Null or empty values are ignored, and the previous path and title are kept.
                if (!string.IsNullOrEmpty(value))
                {
                    this._fileURL = value;
                    var name = new FileInfo(this._fileURL).Name;
                    // Names longer than 16 characters are cut to 13 plus "...", so a 20-character
                    // name still shows as 16.
                    this.Title = name.Length > 16 ? name.Substring(0, 13) + "..." : name;
                    this.ToolTip = name;
                }
            }
        }

		[XmlIgnore]
		public string FileName => new FileInfo(_fileURL).Name;

		[RelayCommand]
		public void Save()
		{
			if (this.ExperimentDataModel != null && ExperimentDataModel.IsLoaded)
				ExperimentDataModel.SaveAsync(FileURL);
		}
		[RelayCommand]
		public void SaveAs()
		{
            if (this.ExperimentDataModel != null && ExperimentDataModel.IsLoaded)
			{
				SaveFileDialog saveFileDialog = new()
				{
					Filter = "*.sprianalysis|*.sprianalysis",
					InitialDirectory = new FileInfo(_fileURL).DirectoryName,
					FileName = FileName
				};
				if (saveFileDialog.ShowDialog() == true)
				{
					ExperimentDataModel.SaveAsync(saveFileDialog.FileName);
					// The path is updated after the save starts, so a later Save writes to the new
					// file.
					FileURL = saveFileDialog.FileName;
				}
			}
		}
        public string DisplayName => ExperimentDataModel?.DisplayName ?? string.Empty;
		private SPRiExperimentDataModel experimentDataModel = new();
		public ExperimentLayoutDocument()
		{
			DataGridControl dataGridControl = new();
			Content = dataGridControl;
			// The grid binds to this document and reaches the experiment through its
			// ExperimentDataModel property.
			dataGridControl.DataContext = this;
		}

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);

            if (!string.IsNullOrWhiteSpace(FileURL))
                writer.WriteAttributeString("FileURL", FileURL);
        }
        public override void ReadXml(XmlReader reader)
        {
            // The attribute is read before the base call, while the reader is still on this
            // element.
            if (reader.MoveToAttribute("FileURL"))
                FileURL = reader.Value;
            base.ReadXml(reader);
            // ContentId is known only now, so the experiment takes it here.
            if (ExperimentDataModel != null)
                ExperimentDataModel.Id = ContentId;
        }
        [RelayCommand]
		void ReloadExperiment()
		{
			// If the file is missing, the last 12 characters are replaced with "zip", so
			// "run.sprianalysis" becomes "run.zip".
			if (!File.Exists(FileURL)){
				// assume it is a zip File, try to replace the zip file
				string subFileURL = FileURL.Substring(0, FileURL.Length - 12);	// "sprianalysis"
				string zipFileURL = subFileURL + "zip";
				if (File.Exists(zipFileURL))
				{
					ExperimentDataModel?.LoadData(zipFileURL);
				}
				else
				{
					System.Windows.MessageBox.Show("File Does Not Exist. Please Check.");
				}
			}else
				ExperimentDataModel?.LoadData(FileURL);
		}
		[XmlIgnore]
		public SPRiExperimentDataModel ExperimentDataModel
		{
			get => experimentDataModel;
			set {
				// Change events are raised only when the reference actually differs.
				if (experimentDataModel != value)
				{
					RaisePropertyChanging(nameof(ExperimentDataModel));
					experimentDataModel = value;
					RaisePropertyChanged(nameof(ExperimentDataModel));
				}
			}
		}
	}
}
