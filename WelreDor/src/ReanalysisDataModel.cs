/*
 * A view model lets the user build a list of videos, define the spot grid from the first frame of
 * the first video (by manual selection or by auto-alignment), and pick flow-phase timings parsed
 * from a text log or replaced by an XML block taken from a reference zip. StartAnalysis writes the
 * metadata to a staging directory, then runs a three-stage pipeline. A scheduler starts one reader
 * task per video in list order. A relay task feeds frames into a bounded raw queue and sends every
 * 120th frame to a preview encoder. The main task averages each spot and its surround per frame
 * into ring buffers that are flushed to per-spot curve files, and a continuation zips the
 * directory and deletes it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using Window = System.Windows.Window;
using Microsoft.Win32;
using System.Windows.Automation;
using System.Text.RegularExpressions;
using WelreDor.ArraySelection;
using OpenCvSharp;
using System.Drawing;
using WeltaDor;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Color = System.Windows.Media.Color;
using Bitmap = System.Drawing.Bitmap;
using Rectangle = System.Drawing.Rectangle;
using Rect = System.Windows.Rect;
using Point = System.Windows.Point;
using Size = System.Drawing.Size;
using System.Threading;
using System.Windows.Resources;
using MaterialDesignThemes.Wpf;

namespace WelreDor
{
    public partial class ReanalysisDataModel : ObservableObject
    {
        /// <summary>
        /// Spot grid consumed by StartAnalysis. It is replaced as a whole by ImportArray or
        /// AlignArray and never edited in place, so the generated setter is what raises the change
        /// notification.
        /// </summary>
        [ObservableProperty]
        List<SampleSpotDisplayModel> spots = new List<SampleSpotDisplayModel>();

        /// <summary>
        /// Phase group chosen from LoadedFlowphaseGroups. A null value makes StartAnalysis ask
        /// whether to continue with an empty phase list.
        /// </summary>
        [ObservableProperty]
        List<SampleFlowPhase> selectedPhaseGroup;

        [RelayCommand]
        void ImportVideos()
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "*.mov|*.mov";
            dlg.Multiselect = true;
            if (dlg.ShowDialog() == true)
            {
                foreach (var f in dlg.FileNames)
                {
                    // Every chosen path is appended as is, so picking a file that is already
                    // listed adds it a second time, and that video is then processed twice.
                    VideoUrls.Add(f);
                }
            }
        }

        /// <summary>
        /// Ordered list of input videos. StartAnalysis copies it at start and reads the videos in
        /// this order, and only the first entry is used for array selection and alignment.
        /// </summary>
        public ObservableCollection<string> VideoUrls { get; init; } = new ObservableCollection<string>();

        [RelayCommand]
        void RemoveVideoFromList(object toRemove)
        {
            // Strings are copied out of the argument before any removal so that enumeration of v
            // is finished before VideoUrls changes. Non-string items are ignored, and removing a
            // path that is not in the list does nothing.
            if (toRemove is IList v)
            {
                List<string> toBe = new List<string>();
                foreach (var vv in v)
                {
                    if (vv is string s)
                        toBe.Add(s);
                }
                foreach(var t in toBe)
                VideoUrls.Remove(t);
            }
        }

        [RelayCommand]
        void ImportArray()
        {
            try
            {
                // The array is defined on a frame of the first listed video, so at least one video
                // must be loaded.
                if (VideoUrls.Count == 0)
                {
                    MessageBox.Show("Please Select Video First");
                    return;
                }
                // The preallocated single-channel buffer receives the first decoded frame, which
                // is handed to the selector as its image.
                using (Mat m = new Mat(2448, 2448, MatType.CV_8UC1))
                {
                    using (VideoCapture VideoCapture = new VideoCapture(VideoUrls.First(), VideoCaptureAPIs.MSMF))
                    {
                        VideoCapture.IsOpened();
                        VideoCapture.Read(m);
                        ArraySelector selectorView = new ArraySelector();
                        selectorView.DataModel.OriginalImage = m;
                        var result = selectorView.ShowInDialog("Select Array", 800, 600);
                        if (result == true)
                        {
                            List<SampleSpotDisplayModel> availableSpots = new List<SampleSpotDisplayModel>();
                            foreach (var sp in selectorView.DataModel.SampleSpotsEnumerable)
                            {
                                // A spot left with a NaN ratio radius gets its default, so every
                                // spot passed on carries a finite radius.
                                if (double.IsNaN(sp.RatioRadius))
                                    sp.RatioRadius = sp.RatioRadiusDefault;
                                availableSpots.Add(sp);
                            }
                            // Assigning a new list replaces the old grid only when the dialog is
                            // confirmed. Cancelling keeps the previous spots.
                            Spots = availableSpots;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error:\n" + e.Message);
            }
        }

        [RelayCommand]
        void AlignArray()
        {
            try
            {

                using (Mat m = new Mat(2448, 2448, MatType.CV_8UC1))
                {
                    if (VideoUrls.Count == 0)
                    {
                        MessageBox.Show("Please Select Video First");
                        return;
                    }
                    using (VideoCapture VideoCapture = new VideoCapture(VideoUrls.First(), VideoCaptureAPIs.MSMF))
                    {
                        VideoCapture.IsOpened();
                        VideoCapture.Read(m);
                        var selectorView = new ArraySelectorAuto();
                        selectorView.DataContext.LoadImage(m);
                        var result = selectorView.ShowInDialog("SelectArray", 800, 600);
                        if (result == true)
                        {
                            // The auto-aligner's spots are taken as they are, without the NaN
                            // radius substitution that ImportArray applies.
                            Spots = selectorView.DataContext.SampleSpotsEnumerable.ToList();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error:\n" + e.Message);
            }

        }

        /// <summary>
        /// Matches one timing line of the form
        /// Name:&lt;text&gt;TBase:&lt;n&gt;Tstart:&lt;n&gt;TPeak:&lt;n&gt;TEnd:&lt;n&gt;TFin:&lt;n&gt;TReBase:&lt;n&gt;.
        /// The name is group 1 and the six integers are groups 2 to 7.
        /// </summary>
        Regex TimelineRegex = new Regex(@"^Name:(.*)TBase:(\d+)Tstart:(\d+)TPeak:(\d+)TEnd:(\d+)TFin:(\d+)TReBase:(\d+)$", RegexOptions.Compiled);

        (string name, int tBase, int tStart, int tPeak, int tEnd, int tFin, int tReBase) ReadTimeLine(string l)
        {
            // An example: "Name:AbcTBase:10Tstart:5TPeak:20TEnd:30TFin:40TReBase:50" yields
            // ("Abc", 10, 5, 20, 30, 40, 50).
            var m = TimelineRegex.Match(l);
            if(m.Success)
            {
                return (m.Groups[1].Value, int.Parse(m.Groups[2].Value),
                    int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value),
                    int.Parse(m.Groups[5].Value), int.Parse(m.Groups[6].Value), 
                    int.Parse(m.Groups[7].Value));
            }
            // On no match, an empty name with every time set to -1 is returned rather than an
            // exception. Callers still add this tuple to their group.
            return (String.Empty, -1, -1, -1, -1, -1, -1);
        }

        [RelayCommand]
        void LoadTimeSetup()
        {
            try
            {
                var dlg = new OpenFileDialog();
                dlg.Filter = "*|*";
                if(dlg.ShowDialog() == true)
                {
                    List<List<(string name, int tBase, int tStart, int tPeak, int tEnd, int tFin, int tReBase)>> groups = new List<List<(string name, int tBase, int tStart, int tPeak, int tEnd, int tFin, int tReBase)>>();
                    // The GB2312 code page is not available in .NET 6 until the code-pages
                    // provider is registered, so registration must come before GetEncoding.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    var allEncodings = Encoding.GetEncodings();
                    using var stream = new StreamReader(dlg.FileName,Encoding.GetEncoding("GB2312"));
                    while(!stream.EndOfStream)
                    {
                        var content = stream.ReadLine();
                        
                        // Only lines ending with this fixed marker open a block. The Name: lines
                        // that follow it up to the first other line form one group.
                        if(content.EndsWith("实验各个阶段处理后数据："))
                        {
                            var typeInfo = content.Substring(0, 23);
                            List<(string name, int tBase, int tStart, int tPeak, int tEnd, int tFin, int tReBase)> group = new List<(string name, int tBase, int tStart, int tPeak, int tEnd, int tFin, int tReBase)>();
                            string l = stream.ReadLine();
                            // Reading stops at end of file (null) or at the first line not
                            // starting with "Name:". That line is consumed and is not rechecked as
                            // a block marker.
                            while (l != null && l.StartsWith("Name:"))
                            {
                                group.Add(ReadTimeLine(l));
                                l = stream.ReadLine();
                            }
                            // A marker with no timing lines below it adds nothing.
                            if (group.Count == 0)
                                continue;
                            if (groups.Count == 0)
                            {
                                groups.Add(group);
                            }
                            else
                            {
                                var last = groups.Last();
                                // Consecutive blocks are merged. A shorter block always starts a
                                // new group. A block one entry longer whose prefix matches the
                                // previous group replaces it. A same-length block replaces it when
                                // all entries match except the last, which needs only its name and
                                // tBase to match. A block two or more entries longer is dropped.
                                if(last.Count > group.Count)
                                {
                                    groups.Add(group);
                                    continue;
                                }
                                else if(last.Count == group.Count)
                                {
                                    // For equal counts, every entry except the last is compared on
                                    // all seven fields. The last entry is compared on name and
                                    // tBase only, so its later times may differ.
                                    bool isEqual = true;
                                    for(int i = 0; i < last.Count-1; i++)
                                    {
                                        isEqual &= last[i].name == group[i].name && last[i].tBase == group[i].tBase
                                            && last[i].tStart == group[i].tStart && last[i].tPeak == group[i].tPeak && 
                                            last[i].tEnd == group[i].tEnd && last[i].tFin == group[i].tFin && last[i].tReBase == group[i].tReBase;
                                    }
                                    isEqual &= last.Last().name == group.Last().name;
                                    isEqual &= last.Last().tBase == group.Last().tBase;
                                    if (isEqual)
                                        groups[groups.Count - 1] = group;
                                    else
                                        groups.Add(group);
                                }
                                else if(last.Count == group.Count - 1 )
                                {
                                    // Every entry of the previous group must equal the same-index
                                    // entry of the new one. The extra trailing entry is not
                                    // compared.
                                    bool isEqual = true;
                                    for (int i = 0; i < last.Count; i++)
                                    {
                                        isEqual &= last[i].name == group[i].name && last[i].tBase == group[i].tBase
                                            && last[i].tStart == group[i].tStart && last[i].tPeak == group[i].tPeak &&
                                            last[i].tEnd == group[i].tEnd && last[i].tFin == group[i].tFin && last[i].tReBase == group[i].tReBase;
                                    }
                                    if (isEqual)
                                        groups[groups.Count - 1] = group;
                                    else
                                        groups.Add(group);
                                }
                            }
                        }
                    }
                    foreach(var gp in groups)
                    {
                        // Phase times in the file are offsets from tBase, so they are made
                        // absolute. For example, tBase 10 and tStart 5 give a start of 15, while
                        // the first argument stays the raw tBase.
                        LoadedFlowphaseGroups.Add(gp.Select(s => new SampleFlowPhase(s.tBase, s.tBase + s.tStart, s.tBase + s.tPeak, s.tBase + s.tEnd, s.tBase + s.tFin, s.tBase + s.tReBase, float.NaN, float.NaN,"") { Name = s.name }).ToList());
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error:\n" + e.Message);
                
            }
        }

        /// <summary>
        /// Each element is one merged group from LoadTimeSetup. Groups are only ever appended, so
        /// loading a second file adds to the existing ones.
        /// </summary>
        public ObservableCollection<List<SampleFlowPhase>> LoadedFlowphaseGroups { get; private init; } = new ObservableCollection<List<SampleFlowPhase>>();

        /// <summary>
        /// Raw XML text of FlowDefinitions.xml from a reference zip. When it is non-empty, it
        /// overwrites the file that StartAnalysis wrote from the selected group, and it is cleared
        /// after one use.
        /// </summary>
        private string referenceFlowPhase = "";

        [RelayCommand]
        void LoadFlowphaseFromReferenceZip()
        {
            try
            {
                var ofd = new OpenFileDialog();
                ofd.Title = "Select Reference Zip With Flow Phase Info";
                ofd.Filter = "*.zip|*.zip";
                if (ofd.ShowDialog() == true)
                {
                    using var zip = ZipFile.OpenRead(ofd.FileName);
                    var entry = zip.GetEntry("FlowDefinitions.xml");
                    if(entry != null)
                    {
                        using var sr = new StreamReader(entry.Open());
                        // The entry text is stored without parsing, so it is written back
                        // byte-for-byte at compression time.
                        referenceFlowPhase = sr.ReadToEnd();
                    }
                }
            }
            catch
            {
                
            }
        }

        [ObservableProperty]
        double processingProgress = 100;

        /// <summary>
        /// Setting this also re-evaluates StartAnalysisCommand's CanExecute, which disables the
        /// start command while it is false.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(StartAnalysisCommand))]
        bool processingVacent = true;

        [ObservableProperty]
        string timeInformation = "";

        /// <summary>
        /// IncludeCancelCommand generates a cancel command that signals ct. The token is observed
        /// only by the video scheduler and reader loops.
        /// </summary>
        [RelayCommand(CanExecute = nameof(ProcessingVacent), AllowConcurrentExecutions = true, IncludeCancelCommand = true)]
        Task StartAnalysis(CancellationToken ct)
        {
            // The progress is set before any validation, so the early returns below leave it at 0.
            ProcessingProgress = 0;

            if (VideoUrls.Count == 0)
            {
                MessageBox.Show("No Video Avaliable");
                return Task.CompletedTask;
            }

            if(Spots.Count == 0)
            {
                MessageBox.Show("No Spots Has Been Selected");
                return Task.CompletedTask;
            }

            // The grid size is the largest row and column index plus one. For example, spots with
            // rows 0 to 3 and columns 0 to 5 give 4 by 6, even where some cells have no spot.
            var nrow = Spots.Select(s=>s.Row).Max() + 1;
            var ncol = Spots.Select(s => s.Col).Max() + 1;


            int[,,] spotID = null, satID = null;

            try
            {
                // Builds per-cell lists of pixel offsets for the spot (id) and its surround
                // (satID). Lists end at the first negative value or at the third dimension's
                // length.
                var result = CPUBasedProcessor.GeneratePtIDs(Spots, new Size(2448, 2448), nrow, ncol);
                spotID = result.indPt;
                satID = result.indSat;
            }
            catch(Exception)
            {

                System.Windows.MessageBox.Show("Spot Selection Error");

                return Task.CompletedTask;
            }

            // The phase group is captured once here, so later UI changes do not affect this run.
            List<SampleFlowPhase>? selectedFlowPhase = SelectedPhaseGroup;

            if (selectedFlowPhase == null)
            {
                if (MessageBox.Show("No Flowphase Info Has Been Selected, Continue?","No Sample Info",MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    selectedFlowPhase = new List<SampleFlowPhase>();
                }
                else
                {
                    return Task.CompletedTask;
                }
            }

            string targetZipDir = "";
            string targetZip = "";
            var dlg = new SaveFileDialog();
            dlg.Filter = "*.zip|*.zip";
            if (dlg.ShowDialog() == true)
            {
                // An existing target zip is deleted only after the user confirms.
                // ZipFile.CreateFromDirectory later needs the target path to be free.
                if (System.IO.File.Exists(dlg.FileName))
                {
                    if (MessageBox.Show("Selected File Exists, Overwrite?", "Selected File Exists", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        System.IO.File.Delete(dlg.FileName);
                    }
                    else
                    {
                        return Task.CompletedTask;
                    }
                }
                targetZip = dlg.FileName;
                // All outputs are staged in "<zip>.dir", which is wiped and recreated empty. The
                // curve files opened with Append therefore always start empty.
                targetZipDir = dlg.FileName + ".dir";
                if (System.IO.Directory.Exists(targetZipDir))
                {
                    System.IO.Directory.Delete(targetZipDir, true);
                }

                System.IO.Directory.CreateDirectory(targetZipDir);
            }
            else
            {
                return Task.CompletedTask;
            }
            // The list is copied so that edits to VideoUrls during processing do not affect the
            // reader tasks or the progress total.
            var videourls = VideoUrls.ToList();
            using (var sw = new StreamWriter(targetZipDir + "\\AssosiatedVideos.txt"))
            {
                foreach (var vid in videourls)
                {
                    FileInfo fi = new FileInfo(vid);
                    if(fi.Exists)
                    {
                        sw.WriteLine(fi.FullName);
                        sw.WriteLine(fi.Length);
                    }
                }
            }

            // Spots and the phase list are serialized before processing starts, so the archive
            // records exactly the inputs used.
            var serializer = new XmlSerializer(typeof(List<SampleSpotDisplayModel>));
            using(var fs = File.Create(targetZipDir + "\\SpotDefinitions.xml"))
            {
                serializer.Serialize(fs, Spots);
            }

            var serializer2 = new XmlSerializer(typeof(List<SampleFlowPhase>));
            using (var fs = File.Create(targetZipDir + "\\FlowDefinitions.xml"))
            {
                serializer2.Serialize(fs, selectedFlowPhase);
            }

            ProcessingVacent = false;
            // Each entry pairs a reader task with the frame queue it fills. The relay task drains
            // the entries in order, which keeps frames from different videos in sequence.
            ConcurrentQueue<(Task taskInstance, ConcurrentQueue<Mat> results)> capQueue = new ConcurrentQueue<(Task taskInstance, ConcurrentQueue<Mat> results)>();
            Task capQueueTask = Task.Run(()=> {
                foreach(var vidurl in videourls)
                {
                    // No new reader is scheduled while more than one entry is waiting, so at most
                    // two videos are queued beyond the one being drained.
                    while(capQueue.Count > 1)
                    {
                        Thread.Sleep(500);
                    }
                    if (ct.IsCancellationRequested)
                        return;
                    ConcurrentQueue<Mat> q = new ConcurrentQueue<Mat>();
                    // A reader decodes into its own queue and pauses while more than 32 frames
                    // wait there. It stops at the end of the video or on cancellation, disposing
                    // the unused Mat on the failed read.
                    capQueue.Enqueue((Task.Run(()=> {
                        using VideoCapture cap = new VideoCapture(vidurl, VideoCaptureAPIs.ANY);
                        while (!ct.IsCancellationRequested)
                        {
                            if (q.Count > 32)
                            {
                                Thread.Sleep(50);
                                continue;
                            }
                            var mat = new Mat();
                            if (cap.Read(mat))
                            {
                                // Only channel 0 is kept, so every frame is single-channel and the
                                // extraction loop can read one byte per pixel offset.
                                Cv2.ExtractChannel(mat,mat,0);
                                q.Enqueue(mat);
                            }
                            else
                            {
                                mat.Dispose();
                                return;
                            }
                        }
                    }), q));
                }
            }, ct);

            ConcurrentQueue<Mat> rawImgQueue = new ConcurrentQueue<Mat>();
            ConcurrentQueue<Mat> lqEncQueue = new ConcurrentQueue<Mat>();



            // Relays frames until the scheduler has finished and every reader entry is drained.
            // For each entry, it waits for that reader to finish and its queue to empty before
            // moving on.
            Task rawImgTask = Task.Run(()=> {
                // counter runs across all videos, so the preview receives global frames 0, 120,
                // 240 and so on, not every 120th frame of each file.
                int lowQCount = 120;
                int counter = 0;
                while(!capQueueTask.IsCompleted || capQueue.Count > 0)
                {
                    if (capQueue.TryDequeue(out var v))
                    {
                        var taskInst = v.taskInstance;
                        var res = v.results;
                        while(!taskInst.IsCompleted || res.Count > 0)
                        {
                            
                            // Back pressure: relaying pauses while more than 32 frames wait for
                            // extraction.
                            while (rawImgQueue.Count > 32)
                            {
                                Thread.Sleep(500);
                            }
                            if (res.TryDequeue(out var mat))
                            {
                                // The preview gets its own copy because the extraction loop
                                // disposes the original after use.
                                if(counter % lowQCount == 0)
                                {
                                    Mat tqmat = new Mat();
                                    mat.CopyTo(tqmat);
                                    lqEncQueue.Enqueue(tqmat);
                                }
                                counter++;
                                rawImgQueue.Enqueue(mat);
                            }
                            else
                            {
                                Thread.Sleep(500);
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(500);
                    }
                }
                // A fault in the scheduler is rethrown, so rawImgTask ends faulted instead of
                // completing normally.
                if (capQueueTask.Exception != null)
                    throw capQueueTask.Exception;
            }, ct);

            // Encodes the sampled frames as a 512x512 grayscale preview showing change against the
            // first sampled frame. It runs until the relay task completes and its queue is empty.
            void LowQualityEncoding()
            {
                using Mat refImg = new Mat();
                using VideoWriter vw = new VideoWriter(targetZipDir+"\\LowQuality.mov",FourCC.H264,1.0 / 15.0,new OpenCvSharp.Size(512, 512), false);
                int counter = 0;
                while (!rawImgTask.IsCompleted || lqEncQueue.Count > 0)
                {
                    if(lqEncQueue.TryDequeue(out var m))
                    {
                        try
                        {
                            // The first sampled frame becomes the reference and is also saved,
                            // downscaled, as LowQualityReference.png. The first preview frame is
                            // therefore uniformly 128.
                            if (refImg.Empty())
                            {
                                m.CopyTo(refImg);
                                using Mat refres = new Mat();
                                Cv2.Resize(refImg, refres, new OpenCvSharp.Size(512, 512), interpolation: InterpolationFlags.Linear);
                                refres.ImWrite(targetZipDir + "\\LowQualityReference.png");
                            }
                            // Each pixel becomes 4*(frame−reference)+128, saturated to 0–255. For
                            // example, 100 against a reference of 90 gives 168, and 50 against 90
                            // gives 0.
                            Cv2.AddWeighted(m, 4, refImg, -4, 128, m);
                            // Frames are downscaled in place to the 512x512 size the writer was
                            // opened with.
                            Cv2.Resize(m, m, new OpenCvSharp.Size(512, 512), interpolation: InterpolationFlags.Linear);
                            vw.Write(m);
                            counter++;
                        }
                        catch (Exception)
                        {
                           
                        }
                        finally
                        {
                            m.Dispose();
                        }
                    }
                    else
                    {
                        Thread.Sleep(500);
                    }
                }
                vw.Release();
                vw.Dispose();

            }

            // Runs alongside extraction. The final continuation waits on it so the preview file is
            // closed before zipping.
            var lqEncTask = Task.Run(LowQualityEncoding);

            return Task.Run(() =>
            {
                // Each spot keeps a ring of membuf frames. For an 8x8 grid, memp and mems each
                // hold 64*32768 = 2,097,152 floats.
                int membuf = 32768;
                // Layout: the value for spot j at frame k sits at j + nrow*ncol*(k % membuf), with
                // j = r + nrow*c.
                var memp = new float[nrow * ncol * membuf];
                var mems = new float[nrow * ncol * membuf];
                for (int i = 0; i < nrow * ncol * membuf; i++)
                {
                    memp[i] = 2;
                    mems[i] = 2;
                }
                long counter = 0;
                // Appends one full buffer of membuf frames for every column of row r. It must only
                // run once every slot holds a frame of the current block.
                void BinaryParallelWrite(int r)
                {
                    Parallel.For(0, ncol, c =>
                    {
                        using (BinaryWriter br = new BinaryWriter(System.IO.File.Open(targetZipDir + $"\\{r}-{c}-p.curve", System.IO.FileMode.Append)))
                        {
                            for (int i = 0; i < membuf; i++)
                            {
                                // This index matches the layout used when writing, since j = r +
                                // nrow*c.
                                br.Write(memp[r + nrow * c + nrow * ncol * i]);
                            }
                        }
                        using (BinaryWriter br = new BinaryWriter(System.IO.File.Open(targetZipDir + $"\\{r}-{c}-s.curve", System.IO.FileMode.Append)))
                        {
                            for (int i = 0; i < membuf; i++)
                            {
                                br.Write(mems[r + nrow * c + nrow * ncol * i]);
                            }
                        }
                        return;
                    });
                }
                DateTime fpsTimer = DateTime.Now;
                // Creates empty p.curve files. The s.curve files come into existence on the first
                // Append open.
                Parallel.For(0, nrow, Cr =>
                {
                    Parallel.For(0, ncol, c =>
                    {
                        using (BinaryWriter br = new BinaryWriter(System.IO.File.Open(targetZipDir + $"\\{Cr}-{c}-p.curve", System.IO.FileMode.Create)))
                        {
                        }
                    });
                   
                });
                unsafe
                {
                    // The consumer runs until the relay task completes and the raw queue is empty,
                    // sleeping 500 ms whenever it finds nothing.
                    while (!rawImgTask.IsCompleted || rawImgQueue.Count > 0)
                    {
                        if (rawImgQueue.TryDequeue(out var mat))
                        {
                            try
                            {
                                // Offsets from spotID and satID are read as byte positions from
                                // the frame's data start, which depends on the frame being
                                // single-channel as arranged by the reader.
                                byte* datPtr = (byte*)mat.DataStart;
                                int indexMaxLengthSp = spotID.GetLength(2);
                                int indexMaxLengthSat = satID.GetLength(2);
                                Parallel.For(0, nrow * ncol, j =>
                                {
                                    // j is decomposed column-major. For example, with nrow 4, j=9
                                    // gives r=1 and c=2, and r + nrow*c gives 9 back.
                                    var r = j % nrow;
                                    var c = j / nrow;
                                    int count = 0;
                                    float acc = 0;
                                    for (int i = 0; i < indexMaxLengthSp; i++)
                                    {
                                        if (spotID[r, c, i] < 0)
                                        {
                                            break;
                                        }
                                        count++;
                                        acc += datPtr[spotID[r, c, i]];
                                    }
                                    int satcount = 0;
                                    float satacc = 0;
                                    for (int i = 0; i < indexMaxLengthSat; i++)
                                    {
                                        if (satID[r, c, i] < 0)
                                        {
                                            break;
                                        }
                                        satcount++;
                                        satacc += datPtr[satID[r, c, i]];
                                    }
                                    // The spot value is the mean of its pixels, or 0 with no
                                    // pixels. For example, pixels 200 and 210 give 205.
                                    memp[j + nrow * ncol * (counter % membuf)] = count == 0 ? 0 : (acc / count);
                                    // The corrected value is the spot mean minus the surround
                                    // mean, or minus 0 with no surround pixels. For example, 205
                                    // minus a surround of 60 gives 145.
                                    mems[j + nrow * ncol * (counter % membuf)] = memp[j + nrow * ncol * (counter % membuf)] - (satcount == 0 ? 0 : (satacc / satcount));
                                });
                                // After frame index membuf−1 of each block (counter+1 = 32768,
                                // 65536, …) the whole ring is full and is flushed. Later frames
                                // then overwrite it from slot 0.
                                if ((counter + 1) % membuf == 0)
                                {
                                    Parallel.For(0, nrow, r =>
                                    {
                                        BinaryParallelWrite(r);
                                    });
                                }
                                // A frame whose processing throws skips this increment through the
                                // catch. Its slot is then overwritten by the next frame.
                                counter++;
                                // Integer percentage against count*480. For example, 2 videos at
                                // counter 300 give 30000/960 = 31.
                                ProcessingProgress = (100 * counter / (videourls.Count * 480));
                                if (counter % 120 == 0)
                                {
                                    var timeSpan = DateTime.Now - fpsTimer;
                                    var sec = timeSpan.TotalSeconds;
                                    // Remaining minutes are 1 + elapsed*(remaining
                                    // frames)/counter/60, in integer arithmetic. For example, 2
                                    // videos with counter 120 after 30 s give 30*840/120/60 = 3,
                                    // so 4 minutes.
                                    TimeInformation = $"About {1 + (int)sec * (videourls.Count * 480 - counter) / counter / 60} minutes ";
                                }
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                            finally
                            {
                                mat.Dispose();
                            }
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                }

                // Writes the partial block left in the ring. For example, 40,000 frames flushed
                // 32,768 earlier, and 40,000 % 32,768 = 7,232 remain. An exact multiple leaves 0
                // to write.
                Parallel.For(0, nrow, r =>
                {
                    Parallel.For(0, ncol, c =>
                    {
                        using (BinaryWriter br = new BinaryWriter(System.IO.File.Open(targetZipDir + $"\\{r}-{c}-p.curve", System.IO.FileMode.Append)))
                        {
                            for (int i = 0; i < counter % membuf; i++)
                            {
                                var v = memp[r + nrow * c + nrow * ncol * i];
                                br.Write(v);
                            }
                        }
                        using (BinaryWriter br = new BinaryWriter(System.IO.File.Open(targetZipDir + $"\\{r}-{c}-s.curve", System.IO.FileMode.Append)))
                        {
                            for (int i = 0; i < counter % membuf; i++)
                            {
                                var v = mems[r + nrow * c + nrow * ncol * i];
                                br.Write(v);
                            }
                        }
                    });
                });

                // The metadata file holds four lines: 8, nrow, ncol and counter+1.
                using (StreamWriter sw = new StreamWriter(File.Create(targetZipDir + $"\\generalMeta"),Encoding.UTF8))
                {
                    sw.Write($"8\n{nrow}\n{ncol}\n{counter+1}");
                }
            }).ContinueWith(t=>
            {
                try
                {
                    // Runs whether extraction ended normally or not. It waits for the preview
                    // writer to release LowQuality.mov before the directory is compressed.
                    lqEncTask.Wait();
                    Dispatcher.CurrentDispatcher.Invoke(() =>
                    {
                        TimeInformation = "Compressing";
                    });
                    // A stored reference block replaces the FlowDefinitions.xml written earlier.
                    // It is cleared so that the next run uses its own selection again.
                    if (referenceFlowPhase != string.Empty)
                    {
                        using (var sw = new StreamWriter(Path.Combine(targetZipDir, "FlowDefinitions.xml")))
                        {
                            sw.Write(referenceFlowPhase);
                            referenceFlowPhase = "";
                        }
                    }
                    // The staging directory's contents go into the zip root, and the directory is
                    // removed once the archive exists.
                    ZipFile.CreateFromDirectory(targetZipDir, targetZip, CompressionLevel.Optimal, false);
                    Directory.Delete(targetZipDir, true);
                    ProcessingProgress = 100;
                    TimeInformation = t.IsFaulted ? "Failed" : "Finished";
                    Application.Current.Dispatcher.Invoke(() => ProcessingVacent = true);
                    if (t.Exception != null)
                        MessageBox.Show("Error:\n" + t.Exception.InnerException?.Message);
                }
                catch (Exception e)
                {
                    TimeInformation = "Failed";
                    Application.Current.Dispatcher.Invoke(() => ProcessingVacent = true);
                    MessageBox.Show("Error:\n" + e.Message);
                    
                }
            });
        }
    }
}
