/*
 * Loads TIFF scans chosen by the user into a list, keeping one image per file. LoadImages, exposed
 * as the generated LoadImagesCommand, opens a multi-select dialog and builds a ScanData for each
 * file.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpenCvSharp;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using System.Windows;

namespace WelreDor
{
    public partial class MultiExposureAnalysisDataModel : ObservableObject
    {
        /// <summary>
        /// Scans from every load are appended; nothing here clears the list.
        /// </summary>
        List<ScanData> LoadedImages = new List<ScanData>();

        public MultiExposureAnalysisDataModel()
        {
            
        }

        private class ScanData : ObservableObject
        {
            public string Name { get; private set; } = "Undefined";
            public Mat MainScanImage;

            /// <summary>
            /// Keeps the page with the largest pixel area. The strict comparison keeps the earlier
            /// page on ties: 100x100 and 200x50 both give 10000, so the first page stays. All other
            /// pages are then disposed.
            /// </summary>
            public ScanData(string url)
            {
                Name = url;
                Cv2.ImReadMulti(url, out Mat[] multipages, ImreadModes.AnyColor);

                foreach (var page in multipages)
                {
                    if (MainScanImage == null)
                        MainScanImage = page;
                    else
                    {
                        if ((MainScanImage.Width * MainScanImage.Height) < (page.Width * page.Height))
                            MainScanImage = page;
                    }
                }

                foreach (var page in multipages)
                {
                    if (page != MainScanImage)
                        page.Dispose();
                }
            }
        }

        [RelayCommand]
        private void LoadImages()
        {
            OpenFileDialog dialog = new OpenFileDialog { Multiselect = true };
            dialog.Filter = "*.tif|*.tif";

            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                foreach (var file in dialog.FileNames)
                {
                    LoadedImages.Add(new ScanData(file));
                }
            }
            else
            {
                // A cancelled dialog shows this message and loads nothing.
                MessageBox.Show("No Files Selected");
            }
        }
    }
}
