/*
 * Hosts the analyzer's docking layout and connects the main menu to dialogs, experiment opening
 * and self-update. The constructor installs a fresh AnalyzerMasterLayoutRoot, saves the layout as
 * XML at SaveLoadPath on application exit, and starts a background version check. LoadCmd later
 * restores that saved layout and opens the paths queued in files. Update runs on a worker thread:
 * CheckNeedUpdate chooses the Preview or Stable endpoints and compares the published number with
 * CurrentVersionTime, then the archive is downloaded, extracted, its AutoUpdate folder copied
 * beside the application, and AutoUpdateTool started. zipApi and versionApi, written by
 * CheckNeedUpdate, are read by Update afterwards, so the check must run first.
 */
using AvalonDock.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using WelreDor.DockingManagerWindows;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using Application = System.Windows.Application;
using UserControl = System.Windows.Controls.UserControl;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using WelreDor.Chemistry;
using WelreDor.DockingManagerDataModels;

namespace WelreDor
{
    /// <summary>
    /// Interaction logic for DataAnalyzerMainControl.xaml
    /// </summary>
    public partial class DataAnalyzerMainControl 
    {
        /// <summary>
        /// Paths opened by LoadCmd after the layout is restored; OpenExperimentAuto filters each
        /// one, so missing or non-archive entries are skipped silently.
        /// </summary>
        public List<string> files { get; set; } = new List<string>();
        /// <summary>
        /// Compared against the first run of digits in the downloaded version text; left at 0, any
        /// positive published number counts as newer.
        /// </summary>
        public long CurrentVersionTime = 0;
        /// <summary>
        /// Set once the user accepts an update and cleared when it fails or after the tool is
        /// launched; while set, another Update call only opens an extra progress window and
        /// returns.
        /// </summary>
        bool isUpdating = false;
        /// <summary>
        /// Created on the UI thread and otherwise touched through Dispatcher.Invoke, because the
        /// download loop reaches it from background threads.
        /// </summary>
        WdDownloadProgressBar progressBar = null!;

        /// <summary>
        /// Working folder for the version text, archive and extracted release; the fragments below
        /// are appended by plain string concatenation, which is why each begins with a backslash.
        /// </summary>
        readonly string filePath = @"C:\temp\RalmeraDataAnalyzerUpdate";
        readonly string zipPath = @"\PlexArrayHTDataAnalyzer.zip";
        readonly string dirPath = @"\PlexArrayHTDataAnalyzer";
        readonly string versionPath = @"\version.txt";
        /// <summary>
        /// Request paths relative to the base address from GetUpdateUri; CheckNeedUpdate overwrites
        /// both before each request, so these initial values only matter until the first check.
        /// </summary>
        string zipApi = @"PlexArrayHTDataAnalyzer/Preview/PlexArrayHTDataAnalyzerRelease.zip";
        string versionApi = @"PlexArrayHTDataAnalyzer/Preview/PlexArrayHTDataAnalyzerRelease.txt";

        public DataAnalyzerMainControl()
        {

            InitializeComponent();
            // The layout is assigned before DataContext so that bindings and the docking manager
            // refer to the same root object.
            MainDockingManager.Layout = new AnalyzerMasterLayoutRoot();
            DataContext = MainDockingManager.Layout;
            MainDockingManager.UpdateLayout();
            // If SaveLoadPath is null nothing is written; FileMode.Create truncates any earlier
            // file, and Hidden is emptied first so closed panes are not persisted.
            Application.Current.Exit += (s, e) =>
            {
                var path = AnalyzerMasterLayoutRoot.SaveLoadPath;
                if (path != null)
                {
                    var xmlser = new XmlSerializer(typeof(AnalyzerMasterLayoutRoot));
                    using (var fs = new FileStream(path, FileMode.Create))
                    {
                        MainDockingManager.Layout.Hidden.Clear();
                        xmlser.Serialize(fs, MainDockingManager.Layout);
                    }
                }
            };
            // The check runs off the UI thread after a one-second pause; CheckNeedUpdate itself
            // marshals its DataContext read to the dispatcher, and a failed check just shows
            // nothing.
            Task.Run(async () =>
            {
                Thread.Sleep(1000);
                if (await CheckNeedUpdate())
                {
                    MessageBox.Show("New version is avaliable, auto-update in \"Help\" menu.");
                }
            });

        }
        /// <summary>
        /// Any exception while reading or restoring the saved layout is swallowed; because the
        /// docking manager receives the new root before the restore steps, a failure partway can
        /// leave that root installed while DataContext still points at the previous one.
        /// </summary>
        private void LoadCmd(object sender, EventArgs e)
        {

            var path = AnalyzerMasterLayoutRoot.SaveLoadPath;
            if (File.Exists(path))
            {
                try
                {
                    var xmlser = new XmlSerializer(typeof(AnalyzerMasterLayoutRoot));
                    using (var fs = new FileStream(path, FileMode.Open))
                    {

                        var layoutRoot = xmlser.Deserialize(fs) as AnalyzerMasterLayoutRoot;
                        fs.Close();
                        if (layoutRoot != null)
                        {
                            MainDockingManager.Layout = layoutRoot;

                            //Clear the removed history
                            layoutRoot.Hidden.Clear();

                            //restore Plot
                            layoutRoot.RestorePlot();
                            // Runs after RestorePlot and before InitEvent, so events are wired
                            // only on the pruned tree.
                            layoutRoot.ClearEmpty(true);
                            layoutRoot.InitEvent();

                            DataContext = layoutRoot;

                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // Queued files are opened whether or not a saved layout was found or restored.
            foreach (string file in files)
            {
                OpenExperimentAuto(file);
            }
        }

        private void OpenCommandCanExcute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
			// The open command is never disabled.
			e.CanExecute = true;
			e.Handled=true;
		}

		private void OpenCommandExcuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            e.Handled=true;
            var viewModel = MainDockingManager.Layout as AnalyzerMasterLayoutRoot;
            if (viewModel != null)
            {
                // A single filter entry labelled *.zip whose pattern also accepts .sprianalysis
                // files.
                var openFileDialog = new OpenFileDialog() { Filter = "*.zip|*.zip;*.sprianalysis" };
                if (openFileDialog.ShowDialog() == true)
                {
                    viewModel.OpenExperiment(openFileDialog.FileName);
                }
            }

        }

        public void OpenExperimentAuto(string fileName)
        {
            if (!File.Exists(fileName)) return;
            // Matches by substring rather than extension, so for example "run.zip.bak" passes this
            // test and is handed to OpenExperiment.
            if (!fileName.Contains(".sprianalysis") && !fileName.Contains(".zip"))
            {
                return;
            }
            // When the layout is not an AnalyzerMasterLayoutRoot the call does nothing.
            var viewModel = MainDockingManager.Layout as AnalyzerMasterLayoutRoot;
            if (viewModel != null)
            {
                viewModel.OpenExperiment(fileName);
            }
        }

        private void SaveAllClick(object sender, RoutedEventArgs e)
        {
            (MainDockingManager.Layout as AnalyzerMasterLayoutRoot)?.AutoSave();
        }

        private void DrugLibrary(object sender, RoutedEventArgs e)
        {
            LibraryViewer library = new();

            library.ShowInDialog("Drug Library Viewer", 800, 600);
        }

        private void OpenSlideDeckBuilder(object sender, RoutedEventArgs e)
        {
            var vm = new DockingManagerUserControls.ViewModels.PowerPointExportVM();
            // Collects every experiment document anywhere in the layout tree, not only the visible
            // or focused one.
            foreach (var doc in MainDockingManager.Layout.Descendents().OfType<ExperimentLayoutDocument>())
                vm.Docs.Add(doc);
            new DockingManagerUserControls.PowerPointExportControl { DataContext = vm }.ShowInDialog("Slide Deck Builder", 1100, 700);
        }

        private void OpenCompareExperiments(object sender, RoutedEventArgs e)
        {
            var vm = new DockingManagerUserControls.ViewModels.CompareVM();
            foreach (var doc in MainDockingManager.Layout.Descendents().OfType<ExperimentLayoutDocument>())
                vm.Docs.Add(doc);
            new DockingManagerUserControls.CompareControl { DataContext = vm }.ShowInDialog("Compare Experiments", 1100, 700);
        }

        /// <summary>
        /// Setups of the experiment last made current; its archive is opened read-only, so only
        /// the entries editable while analysing can change, and only in memory (reports read them).
        /// </summary>
        private void ExperimentSetupsClick(object sender, RoutedEventArgs e)
        {
            LocalCache.CurrentDataAccessor?.ExperimentSetups.EditInDialog(false, true);
        }

        private void KineticsSettingsClick(object sender, RoutedEventArgs e)
        {
            var dialog = new KineticsSettings { Owner = Window.GetWindow(this) };
            // The dialog opens even when the last focused document is not an experiment; its
            // values are then discarded.
            var experiment = (MainDockingManager.Layout.LastFocusedDocument as ExperimentLayoutDocument)?.ExperimentDataModel;
            // Minimal Dissociation has no threshold in the experiment and stays unread.
            if (dialog.ShowDialog() == true && experiment != null && dialog.DataContext is KineticsSettingsViewModel vm)
            {
                // Only these two values are copied back into the experiment model.
                experiment.ScreeningSNR = vm.SignalNoiseRatio;
                experiment.ScreeningRegenResidual = vm.MinimalRegeneration;
            }
        }

        private void MultiExposureAnalysisClick(object sender, RoutedEventArgs e)
        {
            new MultiExposureAnalysis { DataContext = new MultiExposureAnalysisDataModel() }.ShowInDialog("Multi-Exposure Analysis");
        }

        private void ScanCalibratorClick(object sender, RoutedEventArgs e)
        {
            // Accepts only files whose names end in sprscanraw.mov; load errors are shown as a
            // message box instead of propagating.
            var dlg = new OpenFileDialog { Filter = "*sprscanraw.mov|*sprscanraw.mov" };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    SPRScan.ScanCalibrator.LoadVideo(dlg.FileName).ShowDialog();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Resolves the update host by DNS and takes its first address; a lookup failure, or an
        /// empty address list (which leaves no host in the URI), throws, and both callers catch
        /// that inside their try blocks.
        /// </summary>
        private Uri GetUpdateUri()
        {
            var ip = Dns.GetHostEntry("updates.example").AddressList.FirstOrDefault();
            return  new Uri($"http://{ip}:8000/");

        }

        private async Task<bool> CheckNeedUpdate(bool isRollBack =false)
        {
            Dispatcher.Invoke(() =>
            {
                // A rollback always uses the Stable endpoints, whatever the preview setting says.
                if ((DataContext as AnalyzerMasterLayoutRoot).UpdateToPreview && !isRollBack)
                {
                    zipApi = @"PlexArrayHTDataAnalyzer/Preview/PlexArrayHTDataAnalyzerRelease.zip";
                    versionApi = @"PlexArrayHTDataAnalyzer/Preview/PlexArrayHTDataAnalyzerRelease.txt";
                }
                else
                {
                    zipApi = @"PlexArrayHTDataAnalyzer/Stable/PlexArrayHTDataAnalyzerRelease.zip";
                    versionApi = @"PlexArrayHTDataAnalyzer/Stable/PlexArrayHTDataAnalyzerRelease.txt";
                }
            });
            if (!Directory.Exists(filePath))
                Directory.CreateDirectory(filePath);
            // The previous version file is removed so a failed request never leaves stale text to
            // be read.
            if (File.Exists(filePath + versionPath))
            {
                File.Delete(filePath + versionPath);
            }
            try
            {
                using var client = new HttpClient
                {
                    BaseAddress = GetUpdateUri()
                };
                // Only headers are awaited here; a non-success status falls through to the final
                // return false.
                using var response = await client.GetAsync(versionApi, HttpCompletionOption.ResponseHeadersRead);
                if (response.IsSuccessStatusCode)
                {
                    // The body is saved to disk, then the same stream is rewound and read back as
                    // text.
                    using var fs = File.Create(filePath + versionPath);
                    var stream = response.Content.ReadAsStreamAsync().Result;
                    stream.CopyTo(fs);
                    fs.Position = 0;
                    StreamReader streamReader = new StreamReader(fs);
                    string content = streamReader.ReadToEnd();
                    stream.Close();
                    streamReader.Close();

                    // Takes the first digit run, e.g. "build 1234 r5" yields 1234; with no digits
                    // TryParse fails, version stays 0, and the result is false unless
                    // CurrentVersionTime is negative.
                    var time = Regex.Match(content, "[0-9]+").Value;
                    long.TryParse(Regex.Match(content, "[0-9]+").Value, out long version);
                    // Strictly greater, so an equal published number means no update.
                    return version > CurrentVersionTime;
                }
            }
            catch
            {
                // DNS, network and file errors are all reported as no update available.
                return false;
            }
            return false;
        }
        /// <summary>
        /// async void and started through Task.Run, so it begins on a pool thread; progress-window
        /// work goes through Dispatcher.Invoke while message boxes are shown directly.
        /// </summary>
        private async void Update(bool isRollBack)
        {
            if (isUpdating)
            {
                Dispatcher.Invoke(() =>
                {
                    progressBar = new WdDownloadProgressBar()
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    };
                    progressBar.Show();
                });
                return;
            }
            if (!Directory.Exists(filePath))
                Directory.CreateDirectory(filePath);
            // Leftovers from an earlier run are deleted before anything is downloaded.
            if (File.Exists(filePath + zipPath))
            {
                File.Delete(filePath + zipPath);
            }
            if (File.Exists(filePath + versionPath))
            {
                File.Delete(filePath + versionPath);
            }
            // The check still runs for a rollback because it switches the endpoints to Stable; the
            // rollback then proceeds even if the number is not newer.
            if (await CheckNeedUpdate(isRollBack) || isRollBack)
            {
                var e = MessageBox.Show((isRollBack ? "Roll back Stable" : "A new") + " version is available,do you want to update?\n Analyzer will be closed and unsaved changes will lost!", "Confirm Message", MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                if (e == MessageBoxResult.Yes)
                {
                    isUpdating = true;
                    Dispatcher.Invoke(() =>
                    {
                        progressBar = new WdDownloadProgressBar()
                        {
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        };
                        progressBar.Show();
                        progressBar.vm.Message = "Preparing files...";
                    });
                }
                else
                {
                    isUpdating = false;
                    return;
                }
                try
                {
                    using var client = new HttpClient
                    {
                        BaseAddress = GetUpdateUri()
                    };

                    // EnsureSuccessStatusCode throws on an error status, which the catch below
                    // turns into a failed download.
                    using var response = await client.GetAsync(zipApi, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    // -1 when the server sends no Content-Length; that value is used directly as
                    // the total in the progress arithmetic below.
                    var totalLen = response.Content.Headers.ContentLength ?? -1L;

                    using var fs = File.Create(filePath + zipPath);
                    using var stream = await response.Content.ReadAsStreamAsync();

                    var buffer = new byte[81920];
                    long totalBytesRead = 0L;
                    int read;
                    // With ConfigureAwait(false) the loop may continue on any pool thread, which
                    // is why every progress update goes through Dispatcher.Invoke.
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) != 0)
                    {
                        await fs.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        totalBytesRead += read;
                        var callback = new Action(() =>
                        {
                            // For 52428800 of 104857600 bytes this shows "50.0 mb/ 100.0 mb
                            // downloaded." and a progress of 50.
                            progressBar.vm.Message = (totalBytesRead / 1024.0 / 1024.0).ToString("F1") + " mb/ " + (totalLen / 1024.0 / 1024.0).ToString("F1") + " mb downloaded.";
                            progressBar.vm.ProcessingProgress = 100L * totalBytesRead / totalLen;
                        });

                        // Invoke is synchronous, so the lambda reads the byte count of this
                        // iteration before the next read changes it.
                        Dispatcher.Invoke(callback);
                    }
                }
                catch
                {
                    // Any download failure shows the message and then closes the window
                    // immediately, clearing isUpdating so another attempt can start.
                    Dispatcher.Invoke(() =>
                    {
                        progressBar.vm.Message = "Fail to download files.";
                    });
                    isUpdating = false;
                    Dispatcher.Invoke(() => progressBar.Close());
                    return;
                }

                Dispatcher.Invoke(() =>
                {
                    progressBar.vm.Message = "Extracting files...";
                    progressBar.vm.ProcessingProgress = 0;
                });

                // An existing extraction folder is emptied first because ExtractToDirectory
                // without overwrite throws when a target file already exists.
                DirectoryInfo city = new(filePath + dirPath);
                if (!city.Exists)
                {
                    city.Create();
                }
                else
                {
                    foreach (var dir in city.GetFileSystemInfos())
                    {
                        if (dir is DirectoryInfo)
                        {
                            DirectoryInfo d1 = new DirectoryInfo(dir.FullName);
                            d1.Delete(true);
                        }
                        else
                        {
                            File.Delete(dir.FullName);
                        }
                    }
                }
                // Fixed progress steps with 100 ms pauses on the UI thread; they do not measure
                // extraction.
                Dispatcher.Invoke(() =>
                {
                    progressBar.vm.ProcessingProgress = 20;
                    Thread.Sleep(100);
                    progressBar.vm.ProcessingProgress = 50;
                    Thread.Sleep(100);
                    progressBar.vm.ProcessingProgress = 80;

                });
                try
                {
                    ZipFile.ExtractToDirectory(filePath + zipPath, filePath + dirPath);
                }
                catch
                {
                    // A corrupt or truncated download ends the update, as a failed one does.
                    isUpdating = false;
                    Dispatcher.Invoke(() => progressBar.Close());
                    return;
                }
                Dispatcher.Invoke(() =>
                {
                    progressBar.vm.ProcessingProgress = 100;
                });
                try
                {
                    // A running AutoUpdateTool is stopped so its files can be overwritten;
                    // "AutoUpdate" is relative to the process working directory.
                    Process.GetProcessesByName("AutoUpdateTool").ToList().ForEach(p => p.Kill());
                    DirectoryInfo updateInfo = new("AutoUpdate");
                    if (!updateInfo.Exists)
                    {
                        updateInfo.Create();
                    }
                    // The release must carry an AutoUpdate folder; without it the update stops
                    // after extraction.
                    if (!Directory.Exists(filePath + dirPath + @"\AutoUpdate"))
                    {
                        MessageBox.Show("No UpdateTool in the new version");
                        Dispatcher.Invoke(() =>
                        {
                            progressBar.Close();
                        });
                        return;
                    }
                    // Copies into the working-directory AutoUpdate folder, overwriting files that
                    // share a name.
                    CopyDirectory(filePath + dirPath + @"\AutoUpdate", "AutoUpdate");
                }
                catch
                {
                    MessageBox.Show("Update AutoUpdateTool Error");
                    Dispatcher.Invoke(() =>
                    {
                        progressBar.Close();
                    });
                    return;
                }


                Dispatcher.Invoke(() =>
                {
                    progressBar.vm.Message = "Saving files...";
                    progressBar.vm.ProcessingProgress = 100;
                });
                Thread.Sleep(100);
                // Stops any tool instance started meanwhile, then launches the new one by a path
                // relative to the working directory; this method does not close the analyzer
                // itself.
                Process.GetProcessesByName("AutoUpdateTool").ToList().ForEach(p => p.Kill());
                Process.Start(@"AutoUpdate\AutoUpdateTool.exe");
                isUpdating = false;

            }
            else
            {
                // Also reached when the check itself failed, since CheckNeedUpdate returns false
                // on errors.
                MessageBox.Show("No new version found");
            }
        }

        private async void UpdateCommand(object sender, RoutedEventArgs e)
        {
            // Because Update is async void, this task finishes at Update's first await, not when
            // the update ends; exceptions escaping Update are not seen here.
            await Task.Run(() =>
            {
                Update(false);
            });
        }

        private async void RollBackCommand(object sender, RoutedEventArgs e)
        {
            await Task.Run(() =>
            {
                Update(true);
            });
        }

        /// <summary>
        /// Recursively merges srcPath into destPath, creating subfolders as needed and overwriting
        /// same-name files; destPath must already exist, as Update ensures by creating AutoUpdate
        /// first. The catch rethrows unchanged.
        /// </summary>
        public void CopyDirectory(string srcPath, string destPath)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(srcPath);
                FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();  //获取目录下（不包含子目录）的文件和子目录
                foreach (FileSystemInfo i in fileinfo)
                {
                    if (i is DirectoryInfo)     //判断是否文件夹
                    {
                        if (!Directory.Exists(destPath + "\\" + i.Name))
                        {
                            Directory.CreateDirectory(destPath + "\\" + i.Name);   //目标目录下不存在此文件夹即创建子文件夹
                        }
                        CopyDirectory(i.FullName, destPath + "\\" + i.Name);    //递归调用复制子文件夹
                    }
                    else
                    {
                        File.Copy(i.FullName, destPath + "\\" + i.Name, true);      //不是文件夹即复制文件，true表示可以覆盖同名文件
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

}
