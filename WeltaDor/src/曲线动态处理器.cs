/*
 * Turns each incoming camera frame into one averaged value per spot for two pixel index sets,
 * PointIndex feeding the plain buffers and SatIndex the sat buffers, written into the current slot
 * of one of two 480-slot unmanaged buffers. Every 480 frames the full buffer goes to a background
 * task that inserts it into the cruvedata table, one blob row per spot, and writing switches to
 * the other buffer. Spots read through the indexer are registered for display: their history is
 * loaded from the table in the background, each new frame is appended to them, and a background
 * loop drops spots no longer read. All of this shared state is guarded by lock(this). Freezing
 * stops frame intake and writes each spot's whole curve to files; Dispose then frees the buffers.
 */
using log4net;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaDor
{
    public class 曲线动态处理器 : IDisposable
    {
        /// <summary>
        /// Two buffers per kind, chosen by CurrentDataIndex: one takes new frames while the other
        /// may still be read by an upload task.
        /// </summary>
        private Unmanaged3DFloatArray[] satArray;
        private Unmanaged3DFloatArray[] plainArray;

        public static int MemoryReservationSizeMB { get; set; } = 256;

        /// <summary>
        /// The division runs before the multiplications, so it truncates. For example, 256 MB and
        /// 96 spots give 262144 / 96 = 2730, then 2730 * 256 * 2 = 1397760. An nSpot of zero throws
        /// DivideByZeroException.
        /// </summary>
        public static int ComputeFramesAllowed(int sizeMB, int nSpot)
        {
            return sizeMB * 1024 / nSpot * 256 * 2;
        }

        public string SaveDir { get; private set; }

        /// <summary>
        /// For each spot, a list of pixel offsets into the raw frame that ends at the first
        /// negative entry; the first two dimensions of PointIndex set the grid size.
        /// </summary>
        private int[,,] PointIndex { get; set; }
        private int[,,] SatIndex { get; set; }

        /// <summary>
        /// Selects which of the two buffers takes new frames; it flips between 0 and 1 at each
        /// batch boundary.
        /// </summary>
        private int CurrentDataIndex;
        /// <summary>
        /// Count of frames taken so far. Modulo UploadPackageSize it gives the slot for the next
        /// frame, and it is also the expected length of every display curve.
        /// </summary>
        private int currentFrameIndex;

        /// <summary>
        /// Display curves keyed by (row, col): element 0 holds sat values and element 1 plain
        /// values, one entry per frame.
        /// </summary>
        private ConcurrentDictionary<Tuple<int, int>, List<double>[]> showPoints;
        /// <summary>
        /// Frame count at the moment each display spot was last read through the indexer; the
        /// housekeeping loop uses it to drop spots that stop being read.
        /// </summary>
        private ConcurrentDictionary<Tuple<int, int>, int> showPointsLastIndex;

        private int nRow;
        private int nCol;

        /// <summary>
        /// Frames per batch and per uploaded blob; this must match the 480 float slots that the
        /// 1920-byte buffers hold.
        /// </summary>
        private int UploadPackageSize = 480;

        /// <summary>
        /// The batch uploads started so far; freezing waits for them before reading the history.
        /// </summary>
        private List<Task> uploadTasks = new List<Task>();

        public ILog logger = LogManager.GetLogger(typeof(曲线动态处理器));
        /// <summary>
        /// Trailing backslashes are trimmed; file paths are later built by joining SaveDir and a
        /// name with the platform's directory separator. The buffer grid comes from the first two dimensions of pointIndex,
        /// so satIndex needs at least the same row and column counts.
        /// </summary>
        public 曲线动态处理器(int[,,] pointIndex, int[,,] satIndex, string saveDir)
        {
            this.SaveDir = saveDir.TrimEnd('\\');
            if (!Directory.Exists(SaveDir))
            {
                Directory.CreateDirectory(SaveDir);
            }
            this.PointIndex = pointIndex;
            this.SatIndex = satIndex;
            this.nRow = pointIndex.GetLength(0);
            this.nCol = pointIndex.GetLength(1);
            satArray = new Unmanaged3DFloatArray[2];
            plainArray = new Unmanaged3DFloatArray[2];

            for (int i = 0; i < 2; i++)
            {
                // The third argument is a byte count, so 1920 bytes give 480 float slots, one per
                // frame of a batch.
                satArray[i] = new Unmanaged3DFloatArray(nRow, nCol, 1920);
                plainArray[i] = new Unmanaged3DFloatArray(nRow, nCol, 1920);
            }

            showPoints = new ConcurrentDictionary<Tuple<int, int>, List<double>[]>();
            showPointsLastIndex = new ConcurrentDictionary<Tuple<int, int>, int>();	
            // Housekeeping loop that checks every ten seconds until freezing starts.
            Task.Run(() =>
            {
                while (!冻结已开始)
                {
                    Thread.Sleep(10000);

                    lock (this)
                    {
                        if (showPointsLastIndex.Count > 0)
                        {
                            // Pruning only happens while some spot has been read within the last
                            // 100 frames, so an idle display keeps all its spots. For example, at
                            // frame 1000 with last reads at 950 and 850, the spot read at 850 is
                            // removed.
                            if (currentFrameIndex - showPointsLastIndex.Max(it => it.Value) < 100)
                            {
                                List<Tuple<int, int>> rmKeys = new List<Tuple<int, int>>();

                                foreach (var item in showPointsLastIndex)
                                {
                                    // Entries whose last-read value is 0 are always kept.
                                    if (currentFrameIndex - item.Value > 100 && item.Value != 0)
                                    {
                                        rmKeys.Add(item.Key);
                                    }
                                }

                                // Keys are collected first and removed afterwards, while the lock
                                // is still held.
                                foreach (var item in rmKeys)
                                {
                                    RemovePoint(item);
                                }
                            }
                        }
                    }
                }
            });
         
        }

        /// <summary>
        /// Returns one spot's display curve, with one value per frame taken so far. A spot seen for
        /// the first time is only registered, and a registered spot whose history is still loading
        /// gives an all-zero array of the current length; an unregistered spot also gets zeros.
        /// With subtract set each value is plain minus sat; otherwise a copy of the plain curve is
        /// returned.
        /// </summary>
        public double[] this[int row, int col, bool subtract, bool denoise]
        {
            get
            {
                lock (this)
                {

                    if (showPoints.Keys.Contains(new Tuple<int, int>(row, col)))
                    {
                        // The lengths match only once both the backfill from the current buffer in
                        // the frame methods and the history load in AddShowPoint have landed.
                        if (showPoints[new Tuple<int, int>(row, col)][0].Count != this.currentFrameIndex)
                        {
                            return new double[currentFrameIndex];
                        }

                        if (showPointsLastIndex.ContainsKey(new Tuple<int, int>(row, col)))
                        {
                            // Reading refreshes the spot's last-read mark so the housekeeping loop
                            // keeps it.
                            showPointsLastIndex[new Tuple<int, int>(row, col)] = currentFrameIndex;
                        }

                        if (subtract)
                        {
                            var res = new double[currentFrameIndex];

                            for (int i = 0; i < res.Length; i++)
                            {
                                if (i == showPoints[new Tuple<int, int>(row, col)][0].Count)
                                    break;

                                res[i] = (showPoints[new Tuple<int, int>(row, col)][1][i] - showPoints[new Tuple<int, int>(row, col)][0][i]);
                            }
                            return res;
                        }
                        else
                        {
                            return showPoints[new Tuple<int, int>(row, col)][1].ToArray();
                        }
                    }
                    else
                    {
                        // Registration is held back for the first 21 frames after each batch
                        // boundary, so the background history read starts at least 21 frames after
                        // the upload launched at that boundary. At frame 490 the remainder is 10
                        // and nothing is registered; at frame 501 it is 21 and the spot is added.
                        if(this.currentFrameIndex % UploadPackageSize > 20)
                        {
                            showPoints.TryAdd(new Tuple<int, int>(row, col), new List<double>[] { new List<double>(), new List<double>() });
                            showPointsLastIndex.TryAdd(new Tuple<int, int>(row, col), this.currentFrameIndex);
                        
                            Task.Run(() =>
                            {
                                AddShowPoint(row, col);
                            });//这里新开个线程读数据库，读取的数据是这一帧之前、通过通道上传的数据
                        }
                    }
                    return new double[currentFrameIndex];
                }
            }
        }
        /// <summary>
        /// Removes the spot from both dictionaries; the housekeeping loop calls it while holding
        /// the lock.
        /// </summary>
        private void RemovePoint(Tuple<int, int> point)
        {
            if(showPoints.Keys.Contains(point))
            {
                List<double>[] list;
                showPoints.TryRemove(point,out list);

                int item;
                showPointsLastIndex.TryRemove(point, out item);
            }
        }
        /// <summary>
        /// Loads every stored batch for the spot in saveIndex order, joins them, and prepends them
        /// to the display lists under the lock, so live frames appended meanwhile stay after them.
        /// For example, a spot registered at frame 1000 finds batches 1 and 2 with 960 frames in
        /// the table. The next frame backfills slots 0 to 40, and 960 + 41 gives 1001 entries,
        /// matching currentFrameIndex after that frame.
        /// </summary>
        private void AddShowPoint(int row, int col)
        {
            var logStr = string.Format("SELECT saveIndex , sat,plain FROM ralmera.cruvedata where ncol = {0} and nrow = {1} order by saveIndex; ", col, row);
            var vssss = 曲线动态处理器.ExecuteDataTable(logStr);
            var cruveDataList = ModelConvertHelper<CruveDataModel>.ConvertToModel(vssss);

            List<float> dataList = new List<float>();
            List<float> plainList = new List<float>();

            cruveDataList.ForEach(data =>
            {
                dataList.AddRange(data.SatArray);
                plainList.AddRange(data.PlainArray);

            });

            lock (this)
            {
                showPoints[new Tuple<int, int>(row, col)][0].InsertRange(0, dataList.Select(it => (double)it));
                showPoints[new Tuple<int, int>(row, col)][1].InsertRange(0, plainList.Select(it => (double)it));
            }
        }


        /// <summary>
        /// For each spot, averages the 8-bit pixels at the listed byte offsets, stopping at the
        /// first negative offset, and stores the mean in the given slot; a spot with no offsets
        /// gets 0. For example, offsets 10, 11, -1 over pixels 100 and 50 give 75. Offsets go
        /// through a raw pointer, so each one must lie inside the frame buffer.
        /// </summary>
        private unsafe void AnalyzeByteData(IntPtr data, int[,,] index, Unmanaged3DFloatArray output, int outputIndex)
        {
            byte* ptr = (byte*)(void*)data;
            var lastDim = index.GetLength(2);
         
            for (int i = 0; i < nRow; i++)
            {
                for (int j = 0; j < nCol; j++)
                {
                    var count = 0;
                    float sum = 0;
                    for (int k = 0; k < lastDim; k++)
                    {
                        if (index[i, j, k] < 0)
                            break;
                        count++;
                        sum += ptr[index[i, j, k]];
                    }

                    output[i, j, outputIndex] = count == 0 ? 0 : sum / count;
                }
            }
        }

        /// <summary>
        /// Takes one 8-bit single-channel frame and does nothing once freezing has started. Under
        /// the lock it averages the frame into the current buffer, adds the new values to each
        /// display curve, and advances the frame count.
        /// </summary>
        public void 分析8UC1(IntPtr dataStart)
        {
            if (冻结已开始)
                return;

            lock(this)
            {
                // At a nonzero multiple of 480 frames the current buffer is full. It is uploaded
                // in the background with the buffer index and count captured first, then writing
                // moves to the other buffer before slot 0 is overwritten. For example, at frame
                // 480 buffer 0, holding frames 0 to 479, is uploaded as saveIndex 1, and frame 480
                // goes to slot 0 of buffer 1.
                if (currentFrameIndex != 0 && currentFrameIndex % UploadPackageSize == 0)//设每分钟最坏情况是128帧，则应当3秒钟上传一次
                {
                    int dataIndex = CurrentDataIndex;
                    int frameIndex = currentFrameIndex;
                    uploadTasks.Add(Task.Run(() =>
                    {
                        UploadSQL(dataIndex, frameIndex);
                    }));

                    CurrentDataIndex = 1 - CurrentDataIndex;
                }

                // Both index sets write the same slot, so plain and sat stay aligned by frame.
                AnalyzeByteData(dataStart, this.PointIndex, plainArray[CurrentDataIndex], currentFrameIndex % UploadPackageSize);
                AnalyzeByteData(dataStart, this.SatIndex, satArray[CurrentDataIndex], currentFrameIndex % UploadPackageSize);

                foreach (var item in showPoints)
                {
                    // A list whose length is a multiple of 480 but lags the frame count has just
                    // been registered or has just received its history. It gets every slot of the
                    // current batch up to this frame, not only the newest one; any other list gets
                    // just this frame's slot.
                    if (item.Value[0].Count % UploadPackageSize == 0 && item.Value[0].Count != currentFrameIndex)
                    {
                        for (int timeIdx = 0; timeIdx < currentFrameIndex % UploadPackageSize + 1; timeIdx++)
                        {
                            item.Value[0].Add(satArray[CurrentDataIndex][item.Key.Item1, item.Key.Item2, timeIdx]);
                            item.Value[1].Add(plainArray[CurrentDataIndex][item.Key.Item1, item.Key.Item2, timeIdx]);
                        }
                    }
                    else
                    {
                        item.Value[0].Add(satArray[CurrentDataIndex][item.Key.Item1, item.Key.Item2, currentFrameIndex % UploadPackageSize]);
                        item.Value[1].Add(plainArray[CurrentDataIndex][item.Key.Item1, item.Key.Item2, currentFrameIndex % UploadPackageSize]);
                    }

                }
                // This comes last, so throughout the call the slot of the frame just written is
                // currentFrameIndex % 480.
                currentFrameIndex++;
            }
        }

        /// <summary>
        /// Uses the same averaging as the byte version, but reads the frame as 32-bit floats, so
        /// offsets count float elements rather than bytes.
        /// </summary>
        private unsafe void AnalyzeFloatData(IntPtr data, int[,,] index, Unmanaged3DFloatArray output, int outputIndex)
        {
            float* ptr = (float*)(void*)data;
            var lastDim = index.GetLength(2);

            for (int i = 0; i < nRow; i++)
            {
                for (int j = 0; j < nCol; j++)
                {
                    var count = 0;
                    float sum = 0;
                    for (int k = 0; k < lastDim; k++)
                    {
                        if (index[i, j, k] < 0)
                            break;
                        count++;
                        sum += ptr[index[i, j, k]];
                    }

                    output[i, j, outputIndex] = count == 0 ? 0 : sum / count;
                }
            }
        }

        /// <summary>
        /// Float-frame counterpart of the 8-bit method, with the same batching, buffer switch and
        /// display-curve update; only the pixel read differs.
        /// </summary>
        public void 分析32FC1(IntPtr dataStart)
        {
            if (冻结已开始)
                return;

            lock (this)
            {
                if (currentFrameIndex != 0 && currentFrameIndex % UploadPackageSize == 0)//设每分钟最坏情况是128帧，则应当3秒钟上传一次
                {
                    int dataIndex = CurrentDataIndex;
                    int frameIndex = currentFrameIndex;

                    uploadTasks.Add(Task.Run(() =>
                    {
                        UploadSQL(dataIndex, frameIndex);
                    }));

                    CurrentDataIndex = 1 - CurrentDataIndex;
                }

                AnalyzeFloatData(dataStart, this.PointIndex, plainArray[CurrentDataIndex], currentFrameIndex % UploadPackageSize);
                AnalyzeFloatData(dataStart, this.SatIndex, satArray[CurrentDataIndex], currentFrameIndex % UploadPackageSize);

                foreach (var item in showPoints)
                {
                    if (item.Value[0].Count % UploadPackageSize == 0 && item.Value[0].Count != currentFrameIndex)
                    {
                        for (int timeIdx = 0; timeIdx < currentFrameIndex % UploadPackageSize + 1; timeIdx++)
                        {
                            item.Value[0].Add(satArray[CurrentDataIndex][item.Key.Item1, item.Key.Item2, timeIdx]);
                            item.Value[1].Add(plainArray[CurrentDataIndex][item.Key.Item1, item.Key.Item2, timeIdx]);
                        }
                    }
                    else
                    {
                        item.Value[0].Add(satArray[CurrentDataIndex][item.Key.Item1, item.Key.Item2, currentFrameIndex % UploadPackageSize]);
                        item.Value[1].Add(plainArray[CurrentDataIndex][item.Key.Item1, item.Key.Item2, currentFrameIndex % UploadPackageSize]);
                    }

                }


                currentFrameIndex++;
            }
        }

        /// <summary>
        /// Builds one multi-row INSERT with a row per spot. Each row carries the spot's 480 sat and
        /// 480 plain floats as two 1920-byte blobs, with saveIndex = frameIndex / 480, and
        /// parameter number p belongs to spot p = i * nCol + j. For an 8 by 12 grid that is 96
        /// rows, 192 parameters and 368640 bytes of blob data.
        /// </summary>
        private void UploadSQL(int dataIndex, int frameIndex)
        {
            StringBuilder sqlStr = new StringBuilder();
            // The packet-limit statement runs first, in the same command as the insert.
            sqlStr.Append("SET global max_allowed_packet = 1024*1024*100;\n");
            sqlStr.Append("INSERT INTO ralmera.cruvedata (nrow, ncol, saveIndex, sat, plain) VALUES ");
            var pIndex = 0;
            // Two slots per spot: 2p for Sat p and 2p + 1 for Plain p.
            var paramArray = new MySqlParameter[nRow * nCol * 2];
            for (int i = 0; i < nRow; i++)
            {
                for (int j = 0; j < nCol; j++)
                {
                    // A comma goes before every row except the first.
                    if (i != 0 || j != 0)
                        sqlStr.Append(", ");

                    sqlStr.Append(string.Format("({0}, {1}, {2}, @Sat{3}, @Plain{4})", i, j, frameIndex / UploadPackageSize, pIndex, pIndex));

                    float[] dataFloats = new float[UploadPackageSize];

                    float[] plainFloats = new float[UploadPackageSize];
                    for (int k = 0; k < UploadPackageSize; k++)
                    {
                        dataFloats[k] = satArray[dataIndex][i, j, k];
                        plainFloats[k] = plainArray[dataIndex][i, j, k];
                    }

                    byte[] bytes = new byte[dataFloats.Length * sizeof(float)];
                    // BlockCopy takes the raw float bytes in machine order; CruveDataModel decodes
                    // them the same way.
                    Buffer.BlockCopy(dataFloats, 0, bytes, 0, bytes.Length);

                    byte[] bytes1 = new byte[plainFloats.Length * sizeof(float)];
                    Buffer.BlockCopy(plainFloats, 0, bytes1, 0, bytes1.Length);

                    paramArray[2 * pIndex] = new MySqlParameter(string.Format("Sat{0}", pIndex), MySqlDbType.Blob);
                    paramArray[2 * pIndex].Value = bytes;

                    paramArray[2 * pIndex + 1] = new MySqlParameter(string.Format("Plain{0}", pIndex), MySqlDbType.Blob);
                    paramArray[2 * pIndex + 1].Value = bytes1;

                    pIndex++;
                }
            }
            sqlStr.Append(";\n");

            ExecuteNonQuery(sqlStr.ToString(), paramArray);

        }

        /// <summary>
        /// Runs one statement on a new connection, which is closed when the using block ends, and
        /// returns the count of affected rows.
        /// </summary>
        public static int ExecuteNonQuery(string SQLString, params MySqlParameter[] cmdParms)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                using (MySqlCommand cmd = new MySqlCommand())
                {
                    try
                    {
                        PrepareCommand(cmd, connection, null, SQLString, cmdParms);
                        int rows = cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                        return rows;
                    }
                    catch (MySqlException e)
                    {
                        throw e;
                    }
                }
            }
        }
        /// <summary>
        /// Runs a query on its own connection and returns the first table filled into a new
        /// DataSet. A MySqlException is turned into a plain Exception that carries only its
        /// message.
        /// </summary>
        public static DataTable ExecuteDataTable(string SQLString)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                DataSet ds = new DataSet();

                try
                {
                    connection.Open();

                    MySqlDataAdapter command = new MySqlDataAdapter(SQLString, connection);
                    command.Fill(ds, "ds");
                }
                catch (MySqlException ex)
                {
                    throw new Exception(ex.Message);
                }
                return ds.Tables[0];
            }
        }

        /// <summary>
        /// Opens the connection if needed, then attaches the text, the optional transaction and the
        /// parameters to the command.
        /// </summary>
        private static void PrepareCommand(MySqlCommand cmd, MySqlConnection conn, MySqlTransaction trans, string cmdText, MySqlParameter[] cmdParms)
        {
            //打开数据连接
            if (conn.State != ConnectionState.Open)
                conn.Open();

            // 赋值连接属性，告诉command 对象在哪个 connection 连接对象上工作
            cmd.Connection = conn;
            // 赋值数据库命令command 要执行的T-SQL语句或命令函数（或存储过程 Store Procedure ）。
            cmd.CommandText = cmdText;

            //判断是否赋值事务
            if (trans != null)
                cmd.Transaction = trans;
            // 赋值CommandType 属性值，告诉 command 对象如何解释 CommandText 属性字符串，即如何执行架设置
            cmd.CommandType = CommandType.Text;

            //判断参数是否空
            if (cmdParms != null)
            {
                //遍历参数值
                foreach (MySqlParameter parameter in cmdParms)
                {
                    // Null input values are sent as SQL NULL.
                    if ((parameter.Direction == ParameterDirection.InputOutput || parameter.Direction == ParameterDirection.Input) && (parameter.Value == null))
                    {
                        parameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(parameter);
                }
            }
        }

        /// <summary>
        /// Set once freezing begins. The frame methods then return at once, and the housekeeping
        /// loop ends after its current pass.
        /// </summary>
        public bool 冻结已开始 { get; private set; }
        /// <summary>
        /// Set only after the curve files and FinishingMeta are written; other callers wait on it.
        /// </summary>
        public bool 已冻结 { get; private set; }
        /// <summary>
        /// Ends the run and writes two files of raw 32-bit floats per spot, one value per frame:
        /// -p.curve holds the plain value and -s.curve holds plain minus sat. A second call polls
        /// every 500 ms until the first finishes. History comes from the table, and frames newer
        /// than the stored batches are taken from the current buffer by slot. A spot that fails is
        /// logged and skipped, and FinishingMeta is written last.
        /// </summary>
        public void 冻结文件()
        {
            if (冻结已开始)
            {
                while (!已冻结)
                {
                    Thread.Sleep(500);
                }
                return;
            }

            冻结已开始 = true;
            // A batch upload still in flight would be missing from the history read below.
            lock (this)
                SpinWait.SpinUntil(() => uploadTasks.All(t => t.IsCompleted));

            if (!Directory.Exists(SaveDir))
            {
                Directory.CreateDirectory(SaveDir);
            }

            logger.Info($"开始打包点位数据");
            for (int i = 0; i < nRow; i++)
            {
                for (int j = 0; j < nCol; j++)
                {
                    try
                    {
                        using (BinaryWriter pointBw = new BinaryWriter(File.Create(Path.Combine(SaveDir, string.Format("{0}-{1}-p.curve", i, j)))))
                        {
                            using (BinaryWriter satBw = new BinaryWriter(File.Create(Path.Combine(SaveDir, string.Format("{0}-{1}-s.curve", i, j)))))
                            {
                                //从数据库中取历史数据
                                var logStr = string.Format("SELECT saveIndex , sat,plain FROM ralmera.cruvedata where ncol = {0} and nrow = {1} order by saveIndex; ", j, i);
                                var vssss = ExecuteDataTable(logStr);
                                var cruveDataList = ModelConvertHelper<CruveDataModel>.ConvertToModel(vssss);

                                List<float> dataList = new List<float>();
                                List<float> plainList = new List<float>();

                                cruveDataList.ForEach(data =>
                                {
                                    dataList.AddRange(data.SatArray);
                                    plainList.AddRange(data.PlainArray);
                                    
                                });

                                //如果历史数据不够，则取当前存储器内的数据
                                for (int index = dataList.Count; index < this.currentFrameIndex; index++)
                                {
                                    dataList.Add(this.satArray[CurrentDataIndex][i, j, index% UploadPackageSize]);
                                    plainList.Add(this.plainArray[CurrentDataIndex][i, j, index% UploadPackageSize]);
                                }

                                for (int index = 0; index < this.currentFrameIndex; index++)
                                {
                                    // BinaryWriter writes each float as four little-endian bytes
                                    // with no header, so a file's length divided by 4 gives the
                                    // frame count.
                                    pointBw.Write(plainList[index]);
                                    satBw.Write(plainList[index] - dataList[index]);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                       
                        logger.Info($"打包点位数据异常"+ ex.Message + ex.StackTrace);
                    }
                }

            }

            logger.Info($"结束打包点位数据，开始打包FinishingMeta文件");

            // Layout: nRow as int32, nCol as int32, then a float 0.
            using (BinaryWriter bw = new BinaryWriter(File.Create(Path.Combine(SaveDir, "FinishingMeta"))))
            {
                bw.Write(nRow);
                bw.Write(nCol);
                bw.Write(0.0f);
            }

            已冻结 = true;

            logger.Info($"点位数据打包完成");
        }

        /// <summary>
        /// Freezes first if no freeze has begun, waits until the files are written, then frees the
        /// four buffers and clears their references.
        /// </summary>
        public void Dispose()
        {
            if (!冻结已开始)
                this.冻结文件();

            while (!已冻结)
            {
                Thread.Sleep(500);
            }

            for (int i = 0; i < 2; i++)
            {
                satArray[i].Dispose();
                plainArray[i].Dispose();
                satArray[i] = null;
                plainArray[i] = null;
            }

            
        }

        /// <summary>
        /// Every connection opened by the static helpers uses this string.
        /// </summary>
        public static string connectionString = "server=localhost;uid=root;pwd=YOUR_PASSWORD;database=Ralmera";

        /// <summary>
        /// Holds one separate unmanaged block per spot, indexed [row, col, slot]; the indexes are
        /// not bounds-checked.
        /// </summary>
        private class Unmanaged3DFloatArray : IDisposable
        {
            unsafe private float*[,] memories;

            /// <summary>
            /// length goes to AllocHGlobal as a byte count, so each block holds length / 4 floats,
            /// and the memory is not zeroed.
            /// </summary>
            unsafe public Unmanaged3DFloatArray(int nrow, int ncol, int length)
            {
                NRow = nrow;
                NCol = ncol;
                Length = length;
                memories = new float*[nrow, ncol];
                for (int i = 0; i < nrow; i++)
                    for (int j = 0; j < ncol; j++)
                        memories[i, j] = (float*)(void*)Marshal.AllocHGlobal(length);
            }
            /// <summary>
            /// After Dispose, reads return NaN and writes are dropped.
            /// </summary>
            public unsafe float this[int r, int c, int l]
            {
                get
                {
                    if (memories == null)
                        return float.NaN;
                    else
                        return memories[r, c][l];
                }
                set
                {
                    if (memories != null)
                        memories[r, c][l] = value;
                }
            }

            private int NRow, NCol, Length;
            private int totalLength;

            /// <summary>
            /// Swaps the block table out atomically so the indexer sees null before the blocks are
            /// freed.
            /// </summary>
            unsafe public void Dispose()
            {
                var mem = Interlocked.Exchange(ref memories, null);
                for (int i = 0; i < NRow; i++)
                    for (int j = 0; j < NCol; j++)
                        Marshal.FreeHGlobal((IntPtr)(void*)mem[i, j]);
            }
        }
    }
}
