/*
 * Main analysis window. It titles itself from the build time, hands the startup file paths to the
 * hosted data control, asks before closing, and requires activation before use. Once the native
 * handle exists, it hooks the message loop so that paths sent by a second launch via WM_COPYDATA
 * open in the same control.
 */
using PlexArrayHTDataAnalyzer.Documentation;
using System;
using System.IO;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace PlexArrayHTDataAnalyzer;

public partial class MainWindow : Window
{
	public MainWindow()
	{
		InitializeComponent();
		DateTime dt = new DateTime(BuildTime.CompileTime, DateTimeKind.Utc);
		Title = $"PlexArrayDA OpenBeta{dt.Year}-{dt.DayOfYear}\t\t";
     
        foreach (FileInfo f in App.Current.PassedFiles) { 
           mainControl.files.Add(f.FullName); 
        }

		// Anything but OK sets e.Cancel, which keeps the window and its unsaved work open.
		Closing += (s, e) =>
		{
			if (MessageBox.Show("Analyzer closing, unsaved changes will be discarded!", "Closing Analyzer", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
			{
				e.Cancel = true;
			}
		};

        mainControl.CurrentVersionTime = BuildTime.CompileTime;
        // Runs after the window is built; if activation is still missing afterwards, it shuts the
        // application down.
        ActivationWindow.CheckOrAsk();
    }



    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        if (PresentationSource.FromVisual(this) is HwndSource s)
        {
            // Reading Handle forces the native window to exist before the hook is attached.
            _ = s.Handle;
            s.AddHook(WndProc);
        }
    }

	private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wPata, IntPtr IParam, ref Boolean hendled)
	{
        if(msg == WM_COPYDATA)
        {
            // The sender marshals lpData as an ANSI string, so reading the struct back with the
            // same layout yields the file path.
            COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(IParam, typeof(COPYDATASTRUCT));
            mainControl.OpenExperimentAuto(cds.lpData);
        }
        return hwnd;
	}
    private const int WM_COPYDATA = 74;


    private void ApplicationHelp_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        new HelpWindow().Show();
    }
}
