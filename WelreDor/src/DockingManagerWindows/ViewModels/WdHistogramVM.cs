/*
 * Shows a histogram handed in as a GDI+ bitmap: the constructor converts it once into a WPF
 * BitmapImage by way of PNG bytes, and the copy command puts that image on the clipboard.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using System.IO;

namespace WelreDor.DockingManagerWindows.ViewModels
{
    public partial class WdHistogramVM : ObservableObject
    {
        [ObservableProperty]
        BitmapImage histogram = new BitmapImage();

        public WdHistogramVM(System.Drawing.Bitmap map)
        {
            Histogram = BitmapToBitmapImage(map);
        }

        [RelayCommand]
        private void CopyImage() 
        {
            try
            {
                // A clipboard failure is reported in a message box instead of propagating out of
                // the command.
                Clipboard.SetImage(Histogram);
            }
            catch
            {
                MessageBox.Show("Clipboard Error");
            }
        }

        public BitmapImage BitmapToBitmapImage(System.Drawing.Bitmap bitmap)
        {
            MemoryStream stream = new MemoryStream();
            // PNG keeps the bitmap's pixels lossless through the conversion.
            bitmap.Save(stream, ImageFormat.Png);
            stream.Position = 0;

            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();

            return bitmapImage;
        }
    }
}
