/*
 * Shows a window bound to its own AutoUpdateDataModel, exposed in vm so callers can change the
 * message and progress it displays.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;

namespace WelreDor.DockingManagerWindows
{
    /// <summary>
    /// WdDownloadProgressBar.xaml 的交互逻辑
    /// </summary>
    public partial class WdDownloadProgressBar : Window
    {
        public AutoUpdateDataModel vm;
        public WdDownloadProgressBar()
        {
            InitializeComponent();
            vm = new AutoUpdateDataModel();
            DataContext = vm;
        }

    }
    public partial class AutoUpdateDataModel : ObservableObject
    {
        /// <summary>
        /// ObservableProperty generates Message and ProcessingProgress properties that raise change
        /// notifications for the bindings.
        /// </summary>
        [ObservableProperty]
        public string message = "1";
        [ObservableProperty]
        private double processingProgress = 0;
    }
}
