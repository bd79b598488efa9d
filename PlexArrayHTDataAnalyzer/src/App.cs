/*
 * Runs at WPF startup before the main window opens. It records this executable's path under the
 * roaming AppData folder, sorts the command-line arguments into mode flags and file paths, and
 * shuts down unless array-only mode is set or ProcessInterlockControl.AnalyzerInit returns true.
 * MainWindow later reads PassedFiles through the typed Current accessor.
 */
using System;
using System.IO;
using System.Windows;
using System.Diagnostics;
using WeltaDor;
using WeltaDor.Tools;
using System.Collections.Generic;

namespace PlexArrayHTDataAnalyzer;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{

    /// <summary>
    /// Filled only during startup; MainWindow copies these paths into its data control.
    /// </summary>
    List<FileInfo> passedFiles = new();
    public IReadOnlyList<FileInfo> PassedFiles => passedFiles;
    public bool ProcessLevelDataExchange {get; private set;}
    public bool OpenReadyToUse {get; private set;}
    public bool ArrayOnlyMode { get; private set; }
    public static new App Current=>(App)Application.Current;

    private void Application_Startup(object sender, StartupEventArgs e)
    {

        string thisExecutable =  Process.GetCurrentProcess().MainModule.FileName;
        string dir = Environment.GetEnvironmentVariable("AppData")+"\\PlexArrayHT";
        string aloc = Environment.GetEnvironmentVariable("AppData")+"\\PlexArrayHT\\AnalyzerLocation.txt";

        try
        {
            if(!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // This write is best effort: any failure creating the folder or the file is swallowed,
            // so startup continues.
            File.WriteAllText(aloc,thisExecutable);
        }
        catch { }

        foreach (string arg in e.Args)
        {
            // Flags are matched exactly and may come in any order; any other argument starting
            // with '-' is ignored rather than taken as a file.
            if(arg == "--array-only"){ArrayOnlyMode= true; continue;}
            if(arg == "--exchange"){ProcessLevelDataExchange = true; continue;}
            if(arg == "--ready-to-use"){OpenReadyToUse = true; continue;}

            if(!arg.StartsWith('-'))
            {
                passedFiles.Add(new FileInfo(arg));
            }
        }

        // Array-only mode skips this check entirely.
        if(!ArrayOnlyMode && ! ProcessInterlockControl.AnalyzerInit()) 
        {
            MessageBox.Show("It Is Forbidden To Analyze Data While Experiment Is Running");
            Application.Current.Shutdown();
        }

        Console.WriteLine("PlexArrayDataAnalyzer 0.0.0");
    }
}
