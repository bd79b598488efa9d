/*
 * Groups several SPR scan recordings so that they share one spot set and one CurveResolver. Every
 * video added or spot set assigned is pushed into each member. Curves are extracted and screened
 * per video, then packed row by row into the shared resolver's Data, with each video's DataMapper
 * recording where its spots went. The FitData methods upload first and then start the resolver's
 * fit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MathNet.Numerics.Statistics;
using OpenCvSharp;
using WeltaDor.SprModeling;
using TorchSharp;

namespace WeltaDor.SprModeling
{
    public sealed class SPRScanVideos : ObservableCollection<SPRScanVideo>
    {
        /// <summary>
        /// Shared by every member video, so fitted results that a video reads through its own
        /// Resolver come from this object.
        /// </summary>
        public CurveResolver Resolver { get; private set; } = new CurveResolver();

        private IEnumerable<SampleSpot> sampleSpots = new SampleSpot[0];

        public SPRScanVideos()
        {
        }


        /// <summary>
        /// Wraps a single recording in a new collection. The collection initializer calls the Add
        /// below, so the video receives the shared settings.
        /// </summary>
        public static implicit operator SPRScanVideos(SPRScanVideo vid)
        {
            return new SPRScanVideos { vid };
        }

        /// <summary>
        /// This Add hides the base method, so the shared spots and resolver are applied only when
        /// it is called through this type. Items.Add adds to the inner list directly and raises no
        /// CollectionChanged event.
        /// </summary>
        public new void Add(SPRScanVideo scanVid)
        {
            scanVid.SampleSpots = sampleSpots;
            scanVid.Resolver = Resolver;
            Items.Add(scanVid);
        }


        /// <summary>
        ///     IEnumerable similar to SampleSpots
        /// </summary>
        /// <remarks>
        ///     Though the order of  SampleSpot is the same as
        ///     SPRScanVideo.SampleSpots, it is not recommended to count on
        ///     order, use mapper instead
        /// </remarks>
        public IEnumerable<SampleSpot> SampleSpots
        {
            get => sampleSpots;
            set
            {
                sampleSpots = value;
                // Pushes the same spot sequence to every existing member so they all extract the
                // same cells.
                foreach (var a in this)
                {
                    a.SampleSpots = value;
                }
            }
        }


        public void ComputeMin_dI()
        {
            // Locking the collection keeps the other locked operations here from running at the
            // same time. The videos themselves are processed in parallel.
            lock (this)
            {
                Parallel.ForEach(this, v => { v.Compute_dI(); });
            }
        }


        public (double, double) ComputStatistics_dI()
        {
            // Pools the Min_dI values of all videos into a single mean and standard deviation,
            // returned as a (mean, deviation) pair.
            return this.SelectMany(s => s.Min_dI_Enumerable).MeanStandardDeviation();
        }


        public void ExtractData(CancellationToken ct)
        {
            lock (this)
            {
                // The per-video success flags returned by ExtractData are discarded.
                Parallel.ForEach(this, v => { v.ExtractData(ct); });
            }
        }

        private int[,,] DataMapper { get; set; }


        public void ScreenAndUploadData()
        {
            if (Count == 0)
            {
                return;
            }

            if (!SampleSpots.Any())
            {
                return;
            }

            if (Resolver == null)
            {
                Resolver = new CurveResolver();
            }


            // The grid size is derived the same way as in SPRScanVideo.ExtractData.
            var nRow = SampleSpots.Select(s => s.Row).Max() + 1;
            var nCol = SampleSpots.Select(s => s.Col).Max() + 1;


            foreach (var v in this)
            {
                v.Compute_dI();
            }

            // Curves are kept only if their dI lies strictly inside the pooled mean ± one standard
            // deviation. With a mean of 0.2 and a deviation of 0.05, the accepted range is 0.15 to
            // 0.25 exclusive.
            var (ave, std) = ComputStatistics_dI();
            var upper = ave + std;
            var lower = ave - std;

            var dataCount = 0;
            foreach (var v in this)
            {
                v.NRow = nRow;
                v.NCol = nCol;

                if (v.Min_dI == null)
                {
                    continue;
                }

                var buffer = v.Min_dI;
                var upperBound = buffer.GetUpperBound(0);
                var upperBound2 = buffer.GetUpperBound(1);
                // Counts every spot cell of every video that passes the test, which sizes the
                // resolver's Data.
                for (var lowerBound = buffer.GetLowerBound(0); lowerBound <= upperBound; lowerBound++)
                {
                    for (var lowerBound2 = buffer.GetLowerBound(1); lowerBound2 <= upperBound2; lowerBound2++)
                    {
                        var bl = buffer[lowerBound, lowerBound2];
                        var row = lowerBound;
                        var col = lowerBound2;
                        if (!v.SampleSpots.Any(sp => sp.Row == row && sp.Col == col))
                        {
                            continue;
                        }

                        if (bl >= upper || bl <= lower)
                        {
                            continue;
                        }

                        dataCount++;
                    }
                }
            }

            // Rows are as wide as the longest recording, and shorter curves leave zeros at the
            // end.
            var length = this.Max(s => s.NFrame);
            Resolver.Data = new double[dataCount, 1, length];

            // Row numbers run across all videos in collection order, and each video's DataMapper
            // records the row of each kept spot, or -1 for a rejected one.
            var index = 0;
            foreach (var v in this)
            {
                v.DataMapper = new int[nRow, nCol, 2];
                foreach (var s in v.SampleSpots)
                {
                    if (v.Min_dI != null && v.Min_dI[s.Row, s.Col] > lower && v.Min_dI[s.Row, s.Col] < upper)
                    {
                        var dt = v.Data[s.Row, s.Col, 0];

                        for (var i = 0; i < dt.Length; i++)
                        {
                            Resolver.Data[index, 0, i] = dt[i];
                        }

                        v.DataMapper[s.Row, s.Col, 0] = index;
                        index++;
                    }
                    else
                    {
                        v.DataMapper[s.Row, s.Col, 0] = -1;
                    }
                }
            }
        }

        public void UploadData()
        {
            // Unlike screening, this keeps every spot the user marked valid, in every video.
            var effectivePts = SampleSpots.Where(sp => sp.UserMarkValid).ToList();

            if (Count == 0)
            {
                return;
            }

            if (!effectivePts.Any())
            {
                return;
            }

            if (Resolver == null)
            {
                Resolver = new CurveResolver();
            }


            var nRow = SampleSpots.Select(s => s.Row).Max() + 1;
            var nCol = SampleSpots.Select(s => s.Col).Max() + 1;

            // There is one row per valid spot per video. With 12 valid spots and 3 videos that
            // gives 36 rows, and the second video fills rows 12 to 23.
            var dataCount = effectivePts.Count * Count;

            var length = this.Max(s => s.NFrame);
            Resolver.Data = new double[dataCount, 1, length];


            var index = 0;
            foreach (var v in this)
            {
                v.DataMapper = new int[nRow, nCol, 2];
                foreach (var s in effectivePts)
                {
                    var dt = v.Data[s.Row, s.Col, 0];

                    for (var i = 0; i < dt.Length; i++)
                    {
                        Resolver.Data[index, 0, i] = dt[i];
                    }

                    v.DataMapper[s.Row, s.Col, 0] = index;
                    index++;
                }
            }
        }


        public void FitData(CancellationToken ct, Action<int, torch.Tensor, IReadOnlyList<double>> callback = null,
            bool screenData = false, bool weightData = false)
        {
            // screenData chooses between keeping spots by the dI statistics and keeping them by
            // the user's marks.
            if (screenData)
            {
                ScreenAndUploadData();
            }
            else
            {
                UploadData();
            }

            // The fit is skipped when cancellation was requested during upload.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            Resolver.FitSPRScanCurve(ct, callback, null, weightData, true, true, false, false);
        }

        /// <summary>
        /// Always screens by dI, then calls the same fit as FitData with different flag values.
        /// </summary>
        public void FitDataOptimizeFactors(CancellationToken ct,
            Action<int, torch.Tensor, IReadOnlyList<double>> callback = null)
        {
            ScreenAndUploadData();

            if (ct.IsCancellationRequested)
            {
                return;
            }

            Resolver.FitSPRScanCurve(ct, callback, null, true, true, true, false, true);
        }
    }
}
