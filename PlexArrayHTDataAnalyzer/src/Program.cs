/*
 * Custom entry point that keeps one running copy, using a named mutex to tell the first launch
 * apart from later ones. The first launch creates and runs the WPF App. A later launch finds the
 * running process by name, shows it and brings it to the front, sends each existing file argument
 * to its main window as a WM_COPYDATA message, and exits.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows;
using System.Runtime.InteropServices;
using System.IO;
using WeltaDor.Registry;
using System.Windows.Controls;
using System.Reflection;

namespace PlexArrayHTDataAnalyzer;

/// <summary>
/// Mirrors the native copy-data layout: lpData is marshalled as an ANSI string pointer, and cbData
/// counts its bytes plus the terminator.
/// </summary>
public struct COPYDATASTRUCT
{
    public IntPtr dwData;		// DWORD addr
    public int cbData;			//string length
    [MarshalAs(UnmanagedType.LPStr)]
    public string lpData;		//message
}
internal class Program 
{

    [DllImport("User32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);
    [DllImport("User32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
    private const int SW_MAXIMIZE = 3;
    [DllImport("User32.dll")]
    static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);
    private const int WM_COPYDATA = 74;

    [STAThread]
    static void Main(string[] args)
    {
		bool isNewInstance;

        string thisExecutableName = Assembly.GetExecutingAssembly().GetName().Name;
		// The mutex is held for the whole run of the first copy, so later launches see
		// isNewInstance as false until it exits.
		using (new Mutex(true, thisExecutableName, out isNewInstance))
		{
			if (!isNewInstance) //Program is already running. Search it and bring to front
			{
				string executable = Path.GetFileNameWithoutExtension(thisExecutableName);
				int currentId = Process.GetCurrentProcess().Id;
				Process runningInstance = Process.GetProcessesByName(executable).FirstOrDefault(p => p.Id != currentId);
				if (runningInstance != null)
				{
					ShowWindow(runningInstance.MainWindowHandle, 1);
					SetForegroundWindow(runningInstance.MainWindowHandle);

					// Only paths that exist are sent, so flags such as --exchange fail File.Exists
					// and are dropped.
					foreach (string arg in args)
					{
						if (File.Exists(arg)) //Send exist paths
						{
							IntPtr hWnd = runningInstance.MainWindowHandle;
                            // For example, "C:\a.csv" gives 8 bytes, plus one for the null
                            // terminator, so cbData is 9.
                            int len = Encoding.Default.GetBytes(arg).Length;
                            COPYDATASTRUCT data = new();
                            data.dwData = IntPtr.Zero;
							data.cbData = len+1;
							data.lpData = arg;
                            // SendMessage waits until the running window has handled each path
                            // before the next one is sent.
                            SendMessage(hWnd, WM_COPYDATA, IntPtr.Zero, ref data);
                        }
					}

					return;
				}

			}
            else
            {
                App app = new();
                app.InitializeComponent();
                app.Run();
            }
		}
    }
}
