/*
 * Turns camera frames into per-spot curves and keeps them in a zip archive of curve entries plus
 * named metadata entries. While recording, each frame goes through Process into a 曲线动态处理器 that
 * writes into a working directory. FreezeStream, or Dispose, then zips that directory on a
 * background task, opens the zip for update and writes out metadata that WriteMeta buffered in
 * memory while no archive existed. The read constructor instead opens an existing zip, and the
 * indexers read curves from whichever source is present. One lock on the instance guards every
 * swap of the archive or the live processor.
 */
using FFmpeg.AutoGen;

using log4net;

using OpenCvSharp;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

using WeltaDor.VideoProcessor;

using Directory = System.IO.Directory;
using Size = System.Drawing.Size;

namespace WeltaDor;                                                          

public class CPUBasedProcessor : IIntergratedProcessor, IDisposable, IImgSubList      
{
    /// <summary>
    /// Changed only through Interlocked so that Process and readers on other threads agree. When a
    /// zip is reopened it is set to the byte length of 0-0-p.curve divided by 4, one float per
    /// frame.
    /// </summary>
    private long frameCount;

    public long FrameCount => Interlocked.Read(ref frameCount);

    public int NRow { get; private set; }
    public int NCol { get; private set; }
    public string FileDescription { get; private set; }
    public int FPS { get; private set; }

    /// <summary>
    /// fileURL is the base path without an extension, used for the .zip and .mov files. dirURL is
    /// the recording directory and always ends in a directory separator (a backslash on Windows).
    /// </summary>
    private string dirURL, fileURL;

    /// <summary>
    /// Live curve source while recording. PrepareCompression disposes it and sets it to null once
    /// the zip exists, and the indexers use it only while compressedCurves is null.
    /// </summary>
    private 曲线动态处理器 liveCurves;

    /// <summary>
    /// Set once by PrepareCompression. Dispose waits on it, so the zip is complete before the
    /// archive is released.
    /// </summary>
    private Task compressionTask;

    private SelfClosingFfmpegVideoEncoder encoder;

    /// <summary>
    /// Frame taken from the encoder once. Process(nint) points its first data plane at each
    /// incoming buffer instead of allocating a new frame.
    /// </summary>
    private AVFrame emptyFrame;

    public double[] NegativeControlSpot { get; set; }

    public double[] NegativeControlSubtracted { get; set; }

    public VideoProcessor.OpencvVideoDecoderFromStream LowQualityVideo { get; private set; }
    public Mat LowQualityReferenceImage { get; private set; }

    /// <summary>
    /// Null while recording into the directory. Otherwise it holds the zip, in Read or Update mode
    /// depending on the last call that reopened it.
    /// </summary>
    public ZipArchive compressedCurves { get; private set; }

    public IDictionary<ExperimentSetupEntry, string> ExperimentSetups { get; private set; } = new Dictionary<ExperimentSetupEntry, string>();

    public ObservableCollection<ImageSubstractionView> ImgSubList { get; private set; } = new ObservableCollection<ImageSubstractionView>();

    public UnitMode DefaultUnitCalibrationMode { get; set; } = UnitMode.dmRIU;

    /// <summary>
    /// A NaN first item means no calibration has been fitted, and CalibrateValue then returns its
    /// input unchanged. PerformUnitCorrection fills all four items.
    /// </summary>
    public (double,double,double,double) CalibrationParam { get; set; } = (double.NaN,double.NaN,double.NaN,double.NaN);
    /// <summary>
    /// 各自独立的校准矩阵.
    /// </summary>
    public (double intercept,double slope)[][] IndependentCalibrationMatrix { get; set; }
    
    /// <summary>
    /// 每个通道独立的修正因子
    /// </summary>
    public (double intercept, double slope)[][] DriftFactors { get; set; }
    /// <summary>
    /// The drift loop in the spot indexer runs over this array's length, so it must not be longer
    /// than the curves it corrects.
    /// </summary>
    public double[] DriftProfileReference { get; set; } = new double[0];
    public ILog logger = LogManager.GetLogger(typeof(CPUBasedProcessor));

    [Obsolete("使用读数位置直接进行构造的API已经不再维护,请使用IEnumeratable<SampleSpot>进行构造")]
    public CPUBasedProcessor(string url, int[,,] indPt, int[,,] indSat, float eps, int fps = 1, Size? size = null)
    {
        // Removes trailing '/' characters and then trailing '\\' characters, so dirURL gets a
        // single appended directory separator.
        url = url.TrimEnd('/');
        url = url.TrimEnd('\\');
        fileURL = url;
        dirURL = url + Path.DirectorySeparatorChar;
        // The grid size comes from the first two dimensions of the point-index array. The third
        // dimension holds each spot's pixel list.
        NRow = indPt.GetLength(0);           
        NCol = indPt.GetLength(1);           
        FPS = fps;                           
        lock (this)                          
        {                                    
            liveCurves = new 曲线动态处理器
                (indPt, indSat, dirURL);    
        }                                    
        FileDescription = url;              
        // The encoder exists only with a positive fps and a given frame size. Without it,
        // Process(nint) analyses frames but encodes none.
        if (fps > 0 && size.HasValue)       
        {                                   
            encoder = new                        
            SelfClosingFfmpegVideoEncoder(fileURL + ".mov", size.Value, fps);    
            emptyFrame = encoder.EmptyFrame();   
        }                                   
    }

    /// <summary>
    /// Builds, for each grid cell, the linear pixel indices (x + width*y) of the spot disc and of a
    /// surrounding background set, each list ended by -1. Disc pixels lie within the radius of the
    /// spot centre. Background pixels come from a widening window around the spot where the soft
    /// spot mask is low. Every row and column in the grid needs a spot, because the counting loops
    /// read every list. Example: width 640 and RatioRadiusOrDefault 0.01 give rad 6.4 and a scan
    /// box of ±12.8 pixels.
    /// </summary>
    public static (int[,,] indPt, int[,,] indSat) GeneratePtIDs(IEnumerable<SampleSpot> spots, Size inputSize, int nRow, int nCol)
    {
        // Both maxima start at int.MinValue, so the first spot always replaces them. The radius is
        // truncated to int when stored.
        int maxHatRad = int.MinValue;                                        
        int maxPtNum = int.MinValue;                                         
        List<int>[,] rets1 = new List<int>[nRow, nCol];                      
        List<int>[,] rets2 = new List<int>[nRow, nCol];                      
        byte[,] mask1 = new byte[inputSize.Height, inputSize.Width];         
        byte[,] mask2 = new byte[inputSize.Height, inputSize.Width];         
        // Row-major linear index. It must match the layout of the frames later passed to the curve
        // processor.
        Func<int, int, int> getPtNumber = (x, y) => x + inputSize.Width * y; 
        foreach (var item in spots)                                          
        {                                                                    
            var cpx = inputSize.Width * item.RatioPositionX;                 
            var cpy = inputSize.Height * item.RatioPositionY;                
            var rad = inputSize.Width * item.RatioRadiusOrDefault;           
            maxHatRad = (int)Math.Max(rad, maxHatRad);                       
            // The scan box reaches two radii from the centre and is clipped to the image. The end
            // bounds stay double and are used as exclusive limits.
            int startX = Math.Max(0, (int)(cpx - rad * 2));                  
            double endX = Math.Min(inputSize.Width, cpx + rad * 2);          
            int startY = Math.Max(0, (int)(cpy - rad * 2));                  
            double endY = Math.Min(inputSize.Height, cpy + rad * 2);         
            var list1 = new List<int>();                                     
            rets1[item.Row, item.Col] = list1;                               
            for (int x = startX; x < endX; x++)                              
            {                                                                
                for (int y = startY; y < endY; y++)                          
                {                                                            
                    double xx = x - cpx;                                     
                    double yy = y - cpy;                                     
                    var len = Math.Sqrt(xx * xx + yy * yy);                  
                    // Soft weight falling from 255 at the centre to 127 at one radius, reaching 0
                    // near two radii. Where spots overlap, the higher weight is kept.
                    var result1 = (byte)Math.Max(0, 255 - (int)(128 * len / rad));
                    mask1[y, x] = Math.Max(mask1[y, x], result1);            
                    if (len < rad)                                           
                    {                                                        
                        list1.Add(getPtNumber(x, y));

                        mask2[y, x] = 255;
                    }
                }
            }

            maxPtNum = Math.Max(list1.Count, maxPtNum);
        }
        // Bounding box of every pixel with weight of at least 128, which holds the spot cores. The
        // background windows are clipped to this box.
        int c1 = int.MaxValue;                               
        int c2 = int.MinValue;                               
        int r1 = int.MaxValue;                               
        int r2 = int.MinValue;                               
        for (int i = 0; i < inputSize.Width; i++)            
        {                                                    
            for (int j = 0; j < inputSize.Height; j++)       
            {                                                
                if (mask1[j, i] >= 128)                      
                {                                            
                    c1 = Math.Min(i, c1);                    
                    c2 = Math.Max(i, c2);                    
                    r1 = Math.Min(j, r1);                    
                    r2 = Math.Max(j, r2);                    
                }                                            
            }                                                
        }                                                    
        var mask = new byte[inputSize.Height, inputSize.Width];
        // Background windows grow from 3 to 12 times the largest radius over the t loop.
        maxHatRad *= 3;                                                  
        foreach (var item in spots)                                      
        {                                                                
            var list = new List<int>();                                  
            rets2[item.Row, item.Col] = list;                            
            var cpx = inputSize.Width * item.RatioPositionX;             
            var cpy = inputSize.Height * item.RatioPositionY;            
            for (int t = 1; t < 5; t++)                                  
            {                                                            
                var cc = Math.Max(c1, cpx - maxHatRad * t);              
                var cr = Math.Min(c2, cpx + maxHatRad * t);              
                var rd = Math.Max(r1, cpy - maxHatRad * t);              
                var ru = Math.Min(r2, cpy + maxHatRad * t);              
                // Thresholds 0, 32, …, 192 admit pixels that are ever closer to spots. The loops
                // stop once the background list holds more than 1.5 times the largest disc pixel
                // count. Example: a largest disc of 100 pixels stops at more than 150.
                for (byte weight = 0; weight <= 192; weight += 32)       
                {                                                        
                    for (int i = (int)cc; i < cr; i++)                   
                    {                                                    
                        for (int j = (int)rd; j < ru; j++)               
                        {                                                
                            if (mask1[j, i] <= weight)                   
                            {                                            
                                mask[j, i] = 128;                        
                                list.Add(getPtNumber(i, j));             
                            }                                            
                        }                                                
                    }                                                    
                    // Breaks only the threshold loop. The check after it also ends the window
                    // loop.
                    if (list.Count > maxPtNum * 3 / 2) break;            
                }                                                        
                if (list.Count > maxPtNum * 3 / 2) break;                
            }                                                            
        }                                                                
        int maxPts1, maxPts2;                                            
        maxPts1 = 0;                                                     
        maxPts2 = 0;                                                     
        foreach (var item in rets1) maxPts1 = Math.Max(item.Count, maxPts1);
        foreach (var item in rets2) maxPts2 = Math.Max(item.Count, maxPts2);
        // The third dimension is the longest list plus one, which leaves room for the -1 end
        // marker. Cells with shorter lists keep zeros after their marker.
        var indPt = new int[nRow, nCol, maxPts1 + 1];                    
        var indSat = new int[nRow, nCol, maxPts2 + 1];                   
        foreach (var item in spots)                                      
        {                                                                
            var list1 = rets1[item.Row, item.Col];                       
            var list2 = rets2[item.Row, item.Col];                       
            for (int i = 0; i < list1.Count; i++)                        
            {                                                            
                indPt[item.Row, item.Col, i] = list1[i];                 
            }                                                            
            for (int i = 0; i < list2.Count; i++)                        
            {                                                            
                indSat[item.Row, item.Col, i] = list2[i];                
            }                                                            
            indPt[item.Row, item.Col, list1.Count] = -1;                 
            indSat[item.Row, item.Col, list2.Count] = -1;                
        }                                                                
        return (indPt, indSat);
    }

    /// <param name="spots">
    ///     但凡是int.MinValue的一律不合法,这个函数不负责erorr-tolerance
    /// </param>
    public CPUBasedProcessor(string url, IEnumerable<SampleSpot> spots, int fps, Size inputSize, Mat positionAvoidMask = null)
    {
        // Only a null avoid mask is accepted.
        if (positionAvoidMask != null) throw new NotImplementedException("躲避区域功能尚未实现");

        url = url.TrimEnd('/');
        url = url.TrimEnd('\\');
        fileURL = url;
        dirURL = url + Path.DirectorySeparatorChar;

        FileDescription = url;
        FPS = fps;
        // Grid size is the largest row and column index plus one, so indices must start at 0.
        NRow = spots.Max(s => s.Row) + 1;
        NCol = spots.Max(s => s.Col) + 1;
        NRow = spots.Max(s => s.Row) + 1;
        NCol = spots.Max(s => s.Col) + 1;
        (int[,,] indPt, int[,,] indSat) = GeneratePtIDs(spots, inputSize, NRow, NCol);
        liveCurves = new 曲线动态处理器(indPt, indSat, dirURL);
    }
    
    private SortedDictionary<string, MemoryStream> metasToDump = new ();

    /// <summary>
    /// Opens a recorded .zip for reading. Any other path throws ArgumentException. The metadata
    /// entries are read in order, and each callback receives null when its entry is absent.
    /// ExperimentSetups is initialised before its stored XML is applied on top.
    /// </summary>
    public CPUBasedProcessor(string url, bool readOnly = false)
    {
        IsReadOnly = readOnly;
        ExperimentSetupEntryExtensions.Initialize(ExperimentSetups);
        FileDescription = url;
        FileInfo info = new FileInfo(url);

        if (info.Exists && info.Extension == ".zip")
        {
            // Read-only instances let other readers share the file. Both branches open the archive
            // without write access.
            if (IsReadOnly)
                compressedCurves = new ZipArchive(new FileStream(FileDescription, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read, false);
            else
                compressedCurves = new ZipArchive(new FileStream(FileDescription, FileMode.Open, FileAccess.Read), ZipArchiveMode.Read, false);

            // Replace removes every ".zip" occurrence, not only the extension. dirURL keeps the
            // full name, so no recording directory is expected here.
            fileURL = url.Replace(".zip", "");
            dirURL = url + "\\";

            bool metaReadSuccessful = false;
            this.ReadMeta("ExperimentSetups.xml", st => {
                if (st != null)
                    ExperimentSetupEntryExtensions.SerializeFrom(ExperimentSetups, st);
            });
            // generalMeta holds four lines: FPS, NRow, NCol and the frame count. The fourth line
            // is skipped, because the frame count is taken from the curve length below.
            this.ReadMeta("generalMeta", st =>
            {
                if (st != null)
                {
                    try
                    {
                        // Set before parsing, so a malformed generalMeta still counts as read and
                        // the grid is not rebuilt from entry names.
                        metaReadSuccessful = true;
                        using (StreamReader reader = new StreamReader(st, Encoding.UTF8, false, 128, true))
                        {
                            FPS = int.Parse(reader.ReadLine());
                            NRow = int.Parse(reader.ReadLine());
                            NCol = int.Parse(reader.ReadLine());
                            reader.ReadLine();
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }
                else
                {
                    // 当文件不存在的时候意味着可能是老数据
                    FPS = 1;
                }
            });
            this.ReadMeta("LowQuality.mov", st =>
            {
                if(st != null)
                {
                    LowQualityVideo = new();
                    LowQualityVideo.Init(st, ".mov");
                }
            });
            this.ReadMeta("LowQualityReference.png", st =>
            {
                if(st != null)
                {
                    List<byte> imgEncoded = new();
                    int y = -1;
                    while ((y = st.ReadByte()) != -1)
                    {
                        imgEncoded.Add((byte)y);
                    }

                    LowQualityReferenceImage = Cv2.ImDecode(imgEncoded.ToArray(), ImreadModes.Grayscale);
                }
            });

            try
            {
                var entry = compressedCurves.GetEntry("0-0-p.curve");
                // Uses the uncompressed length, 4 bytes per float sample. Example: 4000 bytes give
                // 1000 frames.
                this.frameCount = entry.Length / 4;                
            }
            catch (System.Exception)
            {
                if (Debugger.IsAttached) Debugger.Break();
            }

            // Without generalMeta, the grid is rebuilt from entry names of the form row-col-x with
            // one to three digits each. Example: "12-3-p.curve" has '-' at index 2, so the row is
            // 12, and then '-' at index 4, so the column is "3". Names without such a dash are
            // skipped.
            if(!metaReadSuccessful)
            {
                this.FPS = 1;
                int maxRow = 0, maxCol = 0;
                foreach (var entry in this.compressedCurves.Entries)
                {
                    int rowDigits, parsedIndex, colDigits = 0;
                    if (entry.Name[1] == '-') rowDigits = 1;
                    else if (entry.Name[2] == '-') rowDigits = 2;
                    else if (entry.Name[3] == '-') rowDigits = 3;
                    else continue;

                    parsedIndex = int.Parse(entry.Name.Substring(0, rowDigits));
                    maxRow = Math.Max(maxRow, parsedIndex);

                    if (entry.Name[rowDigits + 2] == '-') colDigits = 1;
                    else if (entry.Name[rowDigits + 3] == '-') colDigits = 2;
                    else if (entry.Name[rowDigits + 4] == '-') colDigits = 3;

                    parsedIndex = int.Parse(entry.Name.Substring(rowDigits + 1, colDigits));
                    maxCol = Math.Max(maxCol, parsedIndex);
                }

                this.NRow = maxRow + 1;
                this.NCol = maxCol + 1;

                // Stores the rebuilt metadata. On a read-only instance WriteMeta runs the writer
                // into a discarded memory stream, so nothing is saved.
                this.WriteMeta("generalMeta", st =>
                {
                    using (StreamWriter writer = new StreamWriter(st, Encoding.UTF8, 128, true))
                    {
                        writer.Write($"{FPS}\n{NRow}\n{NCol}\n{FrameCount}");
                    }
                });
            }

            // A stored image list replaces the empty default collection.
            ReadMeta("Images.xml", st => {
                if(st != null)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(ObservableCollection<ImageSubstractionView>));
                    if (serializer.Deserialize(st) is ObservableCollection<ImageSubstractionView> views)
                    {
                        ImgSubList = views;
                    }
                }
            });

        }
        else
        {
            throw new ArgumentException("Compressed Curve Open Faliure");
        }
    }
   
    /// <summary>
    /// 完成对单个包的处理,当确认要进行处理的时候
    /// </summary>
    public bool Process(Mat matData)
    {
        // Returns false instead of throwing once recording is frozen or the live processor has
        // been released after compression.
        if (liveCurves == null || liveCurves.已冻结)
        {
            return false;
        }
        // Counted before analysis, so a reader can briefly see one frame more than the live curves
        // hold.
        Interlocked.Increment(ref frameCount);
        liveCurves.分析32FC1(matData.Data);

        return true;
    }

    [Obsolete("Use Process(OpenCvSharp.Mat) instead", true)]
    public unsafe void Process(nint intPtr)
    {
        if (liveCurves == null || liveCurves.已冻结)
        {
            throw new InvalidOperationException("流已经关闭");
        }
        liveCurves.分析8UC1(intPtr);
        Interlocked.Increment(ref frameCount);

        if (encoder != null)
        {
            // The encoder frame borrows the caller's buffer, so the buffer must stay valid until
            // EncodeFrame returns.
            emptyFrame.data[0u] = (byte*)intPtr;
            encoder.EncodeFrame(ref emptyFrame);
        }
    }

    /// <summary>
    /// Disposing the archive writes pending Update-mode changes to disk. It is then reopened in
    /// Read mode.
    /// </summary>
    public void Flush()
    {
        if (IsReadOnly)
        {
            return;
        }
        lock (this) //关闭输入流,并转化为只读类型.
        {
            if (this.compressedCurves != null)
            {
                this.compressedCurves.Dispose();
                this.compressedCurves = null;
                this.compressedCurves = new ZipArchive(new FileStream(this.FileDescription, FileMode.Open, FileAccess.Read), ZipArchiveMode.Read, false);
            }
        }
    }

    /// <summary>
    /// The encoder is disposed first so the .mov file is complete before its full path and byte
    /// length are recorded. Because the zip does not exist yet, that record is buffered in
    /// metasToDump.
    /// </summary>
    public void FreezeStream()
    {
        if (this.encoder != null)
        {
            this.encoder.Dispose();

            WriteMeta("AssosiatedVideos.txt", st =>
            {
                using (var writer = new StreamWriter(st, Encoding.UTF8, 128, true))
                {
                    var fi = new FileInfo(fileURL + ".mov");
                    writer.WriteLine(fi.FullName);
                    writer.WriteLine(fi.Length);
                }
            });

            this.encoder = null;
        }

        this.PrepareCompression();
    }

    /// <summary>
    /// Freezes the live files and starts the compression task only once. The task replaces any old
    /// zip with one built from the working directory, then under the instance lock releases the
    /// live processor and opens the zip for update. It then replaces entries with every buffered
    /// metadata stream, in name order. Failure to delete the working directory is ignored.
    /// </summary>
    private void PrepareCompression()
    {
        if (liveCurves != null)
        {
            this.liveCurves.冻结文件();

            if (this.compressionTask == null)
            {
                this.compressionTask = Task.Run(() =>
                {
                    File.Delete(fileURL + ".zip");
                    ZipFile.CreateFromDirectory(dirURL, fileURL + ".zip");
                    logger.Info("从文件夹创建zip包");
                    lock (this)
                    {
                        if (liveCurves != null)
                        {
                            liveCurves.Dispose();
                            liveCurves = null;
                        }

                        var fs = new FileStream(fileURL + ".zip", FileMode.Open, FileAccess.ReadWrite);
                        compressedCurves = new ZipArchive(fs, ZipArchiveMode.Update);
                        FileDescription = fileURL + ".zip";
                        if(metasToDump.Count != 0)
                        {
                            foreach (var item in metasToDump)
                            {
                                var previous = compressedCurves.GetEntry(item.Key);
                                // Deletes every entry with this name, since a zip may hold
                                // duplicates, so only the new one remains.
                                while(previous != null)
                                {
                                    previous.Delete();
                                    previous = compressedCurves.GetEntry(item.Key);
                                }

                                lock (compressedCurves)
                                {
                                    using (var stream = compressedCurves.CreateEntry(item.Key).Open())
                                    {
                                        item.Value.CopyTo(stream);
                                    }
                                }
                                // The buffered stream is owned by metasToDump and is disposed once
                                // copied.
                                item.Value.Dispose();
                            }

                            metasToDump.Clear();
                        }
                    }

                    // 删除文件夹
                    try
                    {
                        Directory.Delete(dirURL, true);
                        logger.Info("删除文件夹");
                    }
                    catch
                    {

                    }
                });
            }
        }
    }

    /// <summary>
    /// Has three paths. A read-only instance runs the writer into a throwaway stream. An open
    /// archive is switched to Update mode and every same-named entry is deleted before writing.
    /// With no archive yet, the output is buffered in metasToDump and written when compression
    /// finishes. Later writes to the same name replace earlier ones.
    /// </summary>
    public void WriteMeta(string entryURL, Action<Stream> writer, CompressionLevel compression = CompressionLevel.Optimal)
    {
        if (IsReadOnly)
        {
            using (var stream = new MemoryStream())
            {
                writer(stream);
            }
            return;
        }
        lock(this)
        {
            if (compressedCurves != null)
            {
                lock (compressedCurves)
                {
                    if (compressedCurves.Mode == ZipArchiveMode.Read)
                    {
                        compressedCurves.Dispose();
                        compressedCurves = null;
                        compressedCurves = new ZipArchive(new FileStream(this.FileDescription, FileMode.Open, FileAccess.ReadWrite), ZipArchiveMode.Update, false);
                    }

                    for (var entry = compressedCurves.GetEntry(entryURL); entry != null; entry = compressedCurves.GetEntry(entryURL))
                    {
                        entry.Delete();
                    }

                    using (var stream = compressedCurves.CreateEntry(entryURL, compression).Open())
                    {
                        writer(stream);
                    }
                    return;
                }
            }
            var strm = new MemoryStream();
            writer(strm);
            // Rewound so the later CopyTo in PrepareCompression copies from the start.
            strm.Position = 0;
            if(metasToDump.ContainsKey(entryURL))
            {
                metasToDump[entryURL].Dispose();
                metasToDump[entryURL] = strm;
            }
            else
            {
                metasToDump.Add(entryURL, strm);
            }
        }
    }

    /// <summary>
    /// Needs an open archive. A pending buffered write for the same name throws. An archive in
    /// Update mode is disposed, which saves its changes, and reopened in Read mode. The reader gets
    /// null when the entry does not exist.
    /// </summary>
    public void ReadMeta(string entryURL, Action<Stream> reader)
    {
        lock(this)
        {
            if (metasToDump.TryGetValue(entryURL, out var _metaToRead))
                throw new NotImplementedException("从缓冲区中读取数据尚未被实装");

            if (compressedCurves.Mode != ZipArchiveMode.Read)
            {
                compressedCurves.Dispose();
                compressedCurves = null;

                compressedCurves = new ZipArchive(new FileStream(this.FileDescription, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read, false);
            }
            using (var stream = compressedCurves?.GetEntry(entryURL)?.Open())
            {
                reader(stream);
            }
        }
    }

    /// <summary>
    /// Concatenates recordings in time. Returns false when fewer than two archives are given.
    /// Throws when any .curve entry of the first is missing from another. Any existing target file
    /// is overwritten.
    /// </summary>
    public static bool MergeZipFiles(IEnumerable<FileInfo> zipinfos, string mergeTo)
    {
        if (File.Exists(mergeTo))
            File.Delete(mergeTo);

        using (ZipArchive merged = ZipFile.Open(mergeTo, ZipArchiveMode.Create))
        {
            var archives = new List<ZipArchive>();
            var fileNames = new List<string>();
            try
            {
                foreach (var info in zipinfos)
                {
                    fileNames.Add(info.Name);
                    archives.Add(ZipFile.OpenRead(info.FullName));
                }

                if (archives.Count <= 1) return false;

                var curveNames = archives[0].Entries.Select(s => s.Name).Where(s => s.EndsWith(".curve"));
                for (int i = 1; i < archives.Count; i++)
                {
                    var entryNames = archives[i].Entries.Select(s => s.FullName).ToArray();
                    foreach (var entry in archives[0].Entries)
                    {
                        if (entry.FullName.EndsWith(".curve") && !entryNames.Contains(entry.FullName))
                            throw new InvalidOperationException("Zips with different array size cannot be merged");
                    }
                }

                using (var target = merged.CreateEntry("SpotDefinitions.xml").Open())
                {
                    using (var source = archives[0].GetEntry("SpotDefinitions.xml").Open())
                    {
                        source.CopyTo(target);
                    }
                }

                // Cumulative frame starts per archive, taken from each 0-0-p.curve length / 4.
                // Example: lengths of 4000 and 8000 bytes give offsets 0, 1000 and 3000.
                var frameOffsets = new List<int>() { 0 };
                for (int i = 0; i < archives.Count - 1; i++)
                {
                    var entry = archives[i].GetEntry("0-0-p.curve");
                    frameOffsets.Add(frameOffsets.Last() + (int)(entry.Length / 4));
                }

                // Video lists are joined only when every archive has one, in input order.
                bool allHaveVideos = true;
                for (int i = 0; i < archives.Count; i++)
                {
                    allHaveVideos &= archives[i].Entries.Select(s => s.Name).Contains("AssosiatedVideos.txt");
                }
                if (allHaveVideos)
                {
                    using (var target = merged.CreateEntry("AssosiatedVideos.txt").Open())
                    {
                        for (int i = 0; i < archives.Count; i++)
                        {
                            using (var source = archives[i].GetEntry("AssosiatedVideos.txt").Open())
                            {
                                source.CopyTo(target);
                            }
                        }
                    }
                }

                var phases = new List<SampleFlowPhase>();
                for (int i = 0; i < archives.Count; i++)
                {
                    using (var source = archives[i].GetEntry("FlowDefinitions.xml").Open())
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(List<SampleFlowPhase>));
                        if (serializer.Deserialize(source) is List<SampleFlowPhase> list)
                        {
                            foreach (var phase in list)
                            {
                                // Shifts each phase onto the merged time axis and records which
                                // input file it came from.
                                phase.TBase += frameOffsets[i];
                                phase.OriginalFile = fileNames[i];
                                phases.Add(phase);
                            }
                        }
                    }
                }

                using (var target = merged.CreateEntry("FlowDefinitions.xml").Open())
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(List<SampleFlowPhase>));
                    serializer.Serialize(target, phases);
                }

                // Each curve entry of the result is the same-named entries of all archives appended
                // in input order, which matches the frame offsets above.
                foreach (var name in curveNames)
                {
                    using (var target = merged.CreateEntry(name).Open())
                    {
                        foreach (var archive in archives)
                        {
                            using (var source = archive.GetEntry(name).Open())
                            {
                                source.CopyTo(target);
                            }
                        }
                    }
                }

                return true;
            }
            finally
            {
                // The sources are released on every exit, the early return and a throw included.
                foreach (var archive in archives) archive.Dispose();
            }
        }
    }

    /// <summary>
    /// Copies every entry of the open archive into a new zip at url, overwriting any file there.
    /// Throws while still recording, when no archive exists.
    /// </summary>
    public bool Backup(string url)
    {
        lock(this)
        {
            if (compressedCurves != null)
            {
                if (File.Exists(url))
                    File.Delete(url);

                using (ZipArchive IArchive = ZipFile.Open(url, ZipArchiveMode.Create))
                {
                    lock (compressedCurves)
                    {
                        foreach (var item in compressedCurves.Entries)
                        {
                            using (var stream = IArchive.CreateEntry(item.FullName).Open())
                            {
                                using (var stream2 = item.Open())
                                {
                                    stream2.CopyTo(stream);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException($"Only Zip Archive Data Can be Backup");
            }
            return true;
        }
    }


    /// <summary>
    /// Returns one stored curve as doubles. substract selects the "s" entry or live curve,
    /// otherwise "p". From the archive, the array is sized by frameCount and denoising uses a fixed
    /// 2. In the live path it uses readerEPS.
    /// </summary>
    public double[] this[int row, int col, bool substract, bool noiseDown, float readerEPS = 32f]
    {
        get
        {
            if (compressedCurves != null)
            {
                var tempFloatArray = new float[this.frameCount];
                this.ReadMeta($"{row}-{col}-{(substract ? "s" : "p")}.curve", qr =>
                {
                    qr.ReadToFloatArray(tempFloatArray);
                });
                var ret = new double[this.frameCount];

                // 降噪
                if (noiseDown)
                {
                    哈尔工具.三段类哈尔变换(ref tempFloatArray, 2, this.FPS);
                }

                if (substract)
                {
                    for (int i = 0; i < ret.Length; i++)
                    {
                        ret[i] = tempFloatArray[i];
                    }
                }
                else
                {
                    for (int i = 0; i < ret.Length; i++)
                    {
                        ret[i] = tempFloatArray[i];
                    }
                }
                return ret;
            }
            else if (liveCurves != null)
            {
               var ret = liveCurves[row, col, substract, false];

                if (noiseDown)
                {
                    哈尔工具.三段类哈尔变换(ref ret, readerEPS, this.FPS);
                }

                return ret;
            }
            else
            {
                throw new InvalidOperationException($"曲线访问器以外为空");
            }
        }
    }

    /// <summary>
    /// Returns spot, spot minus satellite (the stored "s" curve) and satellite (their difference)
    /// for one spot. The optional steps run in order:
    /// denoise, drift subtraction scaled by the spot's DriftFactors entry, then unit conversion.
    /// Spot minus satellite is recomputed from the converted curves only when units are converted.
    /// </summary>
    public (double[] OriginalReadOuts, double[] SubtractedReads, double[] BackgroundReadOuts) this[SampleSpot sp, bool denoise = true, bool correctDrift = true, UnitMode unitCorrection = UnitMode.Default]
    {
        get
        {
            var ptPropgation = this[sp.Row, sp.Col, false, denoise];
            var satPropgation = this[sp.Row, sp.Col, true, denoise];
            var diffPropgation = new double[ptPropgation.Length];
            for (int i = 0; i < diffPropgation.Length; i++)
            {
                diffPropgation[i] = ptPropgation[i] - satPropgation[i];
            }

            if(correctDrift && DriftProfileReference != null && DriftFactors != null)
            {
                var region = DriftFactors[sp.Row][sp.Col];
                for(int i = 0;i < DriftProfileReference.Length;i++)
                {
                    ptPropgation[i] -= DriftProfileReference[i] * region.intercept;
                    diffPropgation[i] -= DriftProfileReference[i] * region.slope;
                }
            }

            // Default falls back to the instance setting, and then to AU, which leaves values
            // unconverted.
            if (unitCorrection == UnitMode.Default) unitCorrection = this.DefaultUnitCalibrationMode;
            if (unitCorrection == UnitMode.Default) unitCorrection = UnitMode.AU;
            if(unitCorrection != UnitMode.AU)
            {
                for (int i = 0; i < diffPropgation.Length; i++)
                {
                    if (sp.SpotUnitCorrectionIndexes.Length != 0)
                    {
                        // Horner evaluation where coefficient index equals power. Example:
                        // coefficients [1,2,3] at x=2 give 3, then 3*2+2=8, then 8*2+1=17, which
                        // is 1+2*2+3*4.
                        var last = sp.SpotUnitCorrectionIndexes.Last();
                        for (int power = sp.SpotUnitCorrectionIndexes.Length - 2; power >= 0; power--)
                        {
                            last *= ptPropgation[i];
                            last += sp.SpotUnitCorrectionIndexes[power];
                        }
                        ptPropgation[i] = last;
                        // RU mode scales the polynomial result by 100.
                        if (unitCorrection == UnitMode.RU) ptPropgation[i] *= 100;
                    }

                    if (sp.SatelliteUnitCorrectionIndexes.Length != 0)
                    {
                        var last = sp.SatelliteUnitCorrectionIndexes.Last();
                        for (int power = sp.SatelliteUnitCorrectionIndexes.Length - 2; power >= 0; power--)
                        {
                            last *= diffPropgation[i];
                            last += sp.SatelliteUnitCorrectionIndexes[power];
                        }
                        diffPropgation[i] = last;
                        if (unitCorrection == UnitMode.RU) diffPropgation[i] *= 100;
                    }

                    satPropgation[i] = ptPropgation[i] - diffPropgation[i];
                }
            }

            return (ptPropgation, satPropgation, diffPropgation);
        }
    }

    /// <summary>
    /// The fitted model is (256-ru)^P1*P2 + P3/(ru-32) + (ru-32)*P4, with P1 to P4 the four
    /// CalibrationParam items. ru equal to 32 divides by zero, and ru above 256 with a non-integer
    /// P1 gives NaN.
    /// </summary>
    public double CalibrateValue(double ru)
    {
        if(double.IsNaN(CalibrationParam.Item1)) return ru;

        var part1 = Math.Pow(256.0 - ru, CalibrationParam.Item1) * CalibrationParam.Item2;
        var part3 = (ru-32) * CalibrationParam.Item4;
        return part1 + CalibrationParam.Item3 / (ru - 32) + part3;
    }

    /// <summary>
    /// 完成单位的校准.需要包含节名称是Glycerol的节.
    /// </summary>
    public void PerformUnitCorrection(IEnumerable<SampleFlowPhase> phases)
    {
        // Only phases named glycerol, compared in lower case, take part. With none, the method
        // returns without changing CalibrationParam.
        var phs = phases.Where(s => s.Name.ToLower() == "glycerol").ToArray();
        if (phs.Length == 0) return;
        var twinArrayOfPhases = new List<(double innerRU_conc, double[][] ru, double[][] innerRU)>();

        for (int i = 0; i < phs.Length; i++)
        {
            var item = phs[i];
            if (item.Name.ToLower() == "glycerol")
            {
                // Fills a missing concentration from ConcentrationMgMl / 92.09, and otherwise uses
                // a fixed default. It then sets AbsoluteRU on the caller's phase objects.
                if (float.IsNaN(item.Concentration)) item.Concentration = item.ConcentrationMgMl / 92.09f;

                if (float.IsNaN(item.Concentration)) item.Concentration = 0.0543478f;
                item.AbsoluteRU = item.Concentration * 10370f + 1333000f;
            }

            twinArrayOfPhases.Add((item.AbsoluteRU, new double[this.NRow][], new double[this.NRow][]));
        }

        var queueRU = new List<double>();
        var queueRUChange = new List<double>();
        var queuedmRIUChange = new List<double>();

        for (int i = 0; i < NRow; i++)
        {
            foreach (var phsarr in twinArrayOfPhases)
            {
                phsarr.ru[i] = new double[this.NCol];
                phsarr.innerRU[i] = new double[this.NCol];
            }

            for (int innerCol = 0; innerCol < NCol; innerCol++)
            {
                var totalRU = this[i, innerCol, false, false];
                var totalRUSub = this[i, innerCol, true, false];
                var innerRU = totalRU.Select((s, ind) => s - totalRUSub[ind]).ToArray();

                for (int phIt = 0; phIt < phs.Length; phIt++)
                {
                    var phs2 = phs[phIt];
                    // The baseline averages the second third of the start period. The end level
                    // averages the middle third of T1..T2. Example: TBase 100, TStart 30, T1 60
                    // and T2 90 give frames 110–119 and 170–179. TStart below 3 leaves an empty
                    // window, and Average then throws.
                    var startRU = totalRU.Skip(phs2.TBase + phs2.TStart / 3).Take(phs2.TStart / 3).Average();
                    var endRU = totalRU.Skip(phs2.TBase + phs2.T1 + (phs2.T2 - phs2.T1) / 3).Take((phs2.T2 - phs2.T1) / 3).Average();

                    var startRUSub = innerRU.Skip(phs2.TBase + phs2.TStart / 4).Take(phs2.TStart / 2).Average();
                    var endRUSub = innerRU.Skip(phs2.TBase + phs2.T1 + (phs2.T2 - phs2.T1) / 3).Take((phs2.T2 - phs2.T1) / 3).Average();

                    // Each spot and phase adds one spot pair and one difference pair. The three
                    // lists stay index-aligned for the fit below.
                    queueRU.Add(startRU);
                    queueRU.Add(startRUSub);

                    queueRUChange.Add(endRU);
                    queueRUChange.Add(endRUSub);

                    queuedmRIUChange.Add(phs2.Concentration * 103.7);
                    queuedmRIUChange.Add(phs2.Concentration * 103.7);
                }
            }
        }


        Func<double, double, double, double, double, double> getValue = (ru, P1, P2, P3, P4) =>
        {
            var part1 = Math.Pow(256.0 - ru, P1) * P2;
            var part3 = (ru - 32) * P4;
            return part1 + P3 / (ru - 32) + part3;
        };

        {
            // Minimises the sum of squared differences between the model change, from baseline to
            // end level, and Concentration*103.7, starting from (-1, 1, 1, 1). The four results
            // become CalibrationParam.
            CalibrationParam = MathNet.Numerics.FindMinimum.OfFunction((P11, P21, P31, P4) =>
            {
                return queueRU.Select((s, ind) =>
                {
                    var startValue = getValue(s, P11, P21, P31, P4);
                    var residual = getValue(queueRUChange[ind], P11, P21, P31, P4) - startValue - queuedmRIUChange[ind];
                    return residual * residual;
                }).Sum();
            }, -1, 1, 1, 1);
        }
    }

    public bool IsReadOnly { get; init; }

    /// <summary>
    /// Saves ExperimentSetups and generalMeta first. These go to the archive, to the buffer when
    /// none exists yet, or nowhere for read-only instances. If recording has not been compressed,
    /// compression is started if needed. The lock is released while waiting, because the
    /// compression task itself takes this lock and would otherwise deadlock. Disposing the archive
    /// last writes any Update-mode changes.
    /// </summary>
    public void Dispose()
    {
        lock (this)
        {
            this.WriteMeta("ExperimentSetups.xml", st => {
                ExperimentSetupEntryExtensions.SerializeTo(ExperimentSetups, st);
            }, CompressionLevel.Optimal);

            this.WriteMeta("generalMeta", stream =>
            {
                using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8, 128, true))
                {
                    writer.Write($"{FPS}\n{NRow}\n{NCol}\n{FrameCount}");
                }
            }, CompressionLevel.Optimal);

            if (this.compressedCurves == null)
            {
                if (this.compressionTask == null) this.PrepareCompression();
                // 尽可能早释放锁.
                Monitor.Exit(this); ;
                try
                {
                    this.compressionTask?.Wait();
                }
                finally
                {
                    Monitor.Enter(this);
                }
            }

            if (this.compressedCurves != null)
            {
                this.compressedCurves.Dispose();
            }
        }
    }

    /// <summary>
    /// Routes the interface call to the public Dispose, so both paths save and compress the same
    /// way.
    /// </summary>
    void IDisposable.Dispose()
    {
        Dispose();
    }
}
