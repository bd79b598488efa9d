/*
 * Holds a fixed array of per-spot samples indexed [row, col, frame] and reads it as averaged
 * windows, phase differences and pass/fail masks. Windowed averages feed the phase reading, which
 * in turn feeds the filter: a spot passes when its first difference lies inside a band and the
 * ratio of its second to its first difference is small enough. Nothing changes after construction.
 */
using OpenCvSharp;

namespace WeltaDor
{
    public class CurveDataPoolMemory : ICurveDataPool<float>
    {
        private readonly float[,,] dataStorage;
        private readonly int nRow, nCol;

        public int Length => dataStorage.GetLength(2);

        public int NRow => nRow;

        public int NCol => nCol;

        /// <summary>
        /// Averages the readSpan frames that end at readFin, inclusive; for example, readFin 20
        /// with span 4 averages frames 17 to 20. readFin must be at least readSpan, so frame 0
        /// never falls in a window. A span of 0 passes the check and gives 0 / 0, which is NaN.
        /// </summary>
        public float[,] this[long readFin, int readSpan] {
            get {
                if (readFin - readSpan < 0) {
                    throw new System.ArgumentException();
                }

                var ret = new float[nRow, nCol];
                for (long j = readFin + 1 - readSpan; j <= readFin; j++) {
                    for (int nrow = 0; nrow < nRow; nrow++) {
                        for (int ncol = 0; ncol < nCol; ncol++) {
                            ret[nrow, ncol] += dataStorage[nrow, ncol, j];
                        }
                    }
                }

                for (int nrow = 0; nrow < nRow; nrow++) {
                    for (int ncol = 0; ncol < nCol; ncol++) {
                        ret[nrow, ncol] /= readSpan;
                    }
                }

                return ret;
            }
        }
        /// <summary>
        /// Averages a window ending at T0 and at T0 plus T2, T4 and TFin, then returns each later
        /// reading minus the T0 baseline in planes 0, 1 and 2.
        /// </summary>
        public float[,,] this[SampleFlowPhase flowPhase, int readSpan] {
            get {
                var grabs = new System.Collections.Generic.List<float[,]>();
                var ret = new float[nRow, nCol, 3];
                //single scan steps, FT, A, B, C

                grabs.Add(this[flowPhase.T0, readSpan]);
                grabs.Add(this[flowPhase.T0 + flowPhase.T2, readSpan]);
                grabs.Add(this[flowPhase.T0 + flowPhase.T4, readSpan]);
                grabs.Add(this[flowPhase.T0 + flowPhase.TFin, readSpan]);
                for (int i = 0; i < nRow; i++) {
                    for (int j = 0; j < nCol; j++) {
                        ret[i, j, 0] = grabs[1][i, j] - grabs[0][i, j];
                        ret[i, j, 1] = grabs[2][i, j] - grabs[0][i, j];
                        ret[i, j, 2] = grabs[3][i, j] - grabs[0][i, j];
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// Keeps the given array itself rather than a copy.
        /// </summary>
        private CurveDataPoolMemory(float[,,] extractedData)
        {
            this.dataStorage = extractedData;
            nRow = extractedData.GetLength(0);
            nCol = extractedData.GetLength(1);
        }

        /// <summary>
        /// Checks that start, span and interval are in range and that (start + span) * interval
        /// frames fit. For example, with 1000 frames, start 10, span 16 and interval 4 need 104
        /// frames and pass.
        /// </summary>
        public bool IndexOK(int start, int span, int interval)
        {
            if (start < 0)
                return false;
            if (span < 1)
                return false;
            if (interval < 1)
                return false;
            if ((start + span) * interval > dataStorage.GetLength(2))
                return false;

            return true;
        }
        /// <summary>
        /// Readings use a span-frame window and are handed back through readOuts. For example, a
        /// first difference of 200 with LowCut 100 and HighCut 1000, and a second difference of 50
        /// with EndCut 0.5, give a ratio of 0.25 and pass.
        /// </summary>
        public bool[,] ApplyFilter(SampleFlowPhase sampleDefi, out float[,,] readOuts, int span = 16)
        {
            var ret = new bool[nRow, nCol];

            readOuts = this[sampleDefi, span];
            for (int i = 0; i < nRow; i++) {
                for (int j = 0; j < nCol; j++) {
                    // All bounds are strict, so a first difference of 0 fails the band unless
                    // LowCut is negative.
                    ret[i, j] = readOuts[i, j, 0] > sampleDefi.LowCut
                     && readOuts[i, j, 0] < sampleDefi.HighCut
                     && (readOuts[i, j, 1] / readOuts[i, j, 0]) < sampleDefi.EndCut;
                }
            }
            return ret;
        }

        /// <summary>
        /// Applies the same test to readings the caller already holds.
        /// </summary>
        public bool[,] ApplyFilter(SampleFlowPhase sampleDefi, in float[,,] readOuts)
        {
            var ret = new bool[nRow, nCol];
            for (int i = 0; i < nRow; i++) {
                for (int j = 0; j < nCol; j++) {
                    ret[i, j] = readOuts[i, j, 0] > sampleDefi.LowCut
                     && readOuts[i, j, 0] < sampleDefi.HighCut
                     && (readOuts[i, j, 1] / readOuts[i, j, 0]) < sampleDefi.EndCut;
                }
            }
            return ret;
        }

        /// <summary>
        /// Copies one spot's full series, every frame.
        /// </summary>
        float[] ICurveDataPool<float>.this[(int i, int j) ptrc] {
            get
            {
                var ret = new float[dataStorage.GetLength(2)];
                for (int k = 0; k < ret.Length; k++) {
                    ret[k] = dataStorage[ptrc.i, ptrc.j, k];
                }
                return ret;
            }
        }
        bool[,] ICurveDataPool<float>.ApplyFilter(SampleFlowPhase sampleDefi, in float[,,] readOuts)
        {
            return this.ApplyFilter(sampleDefi, in readOuts);
        }
    }
}
