/*
 * Builds the experiment's spreadsheet and slide material from per-spot readouts, and fills those
 * readouts when a flow phase lacks them. GenerateDataSheet writes setup, analytes and spots, then
 * per-spot responses and per-name statistics. Column headers and row cells are built by two loops
 * that walk phase groups in the same order, so both must change together.
 * FuncPerformDataExtractionAutomated fills each phase's AssosiatedFilterResults, a [Row][Col]
 * array that the sheet code then reads. GetPowerPointData picks video frames from a phase's
 * timing, raises contrast until the histogram shows enough bright pixels, and renders a sensorgram
 * at matching width.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ScottPlot;
using WeltaDor;
using WeltaDor.ReportGeneration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Drawing;
using WeltaDor.Plotter;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using static WeltaDor.AutoStatistics;
using OpenCvSharp;
using ScottPlot.Panels;

namespace WelreDor
{
    public partial class SPRiExperimentDataModel : ObservableObject
    {
        /// <summary>
        /// The toolkit attribute generates an ExportExcelReportCommand property that runs this
        /// method, so the view binds to the command rather than calling it.
        /// </summary>
        [RelayCommand]
        public void ExportExcelReport()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Spread Sheets Document (*.xlsx)|*.xlsx",
                OverwritePrompt = true
            };

            // ShowDialog returns true only when the user confirms a file name; cancelling writes
            // nothing.
            try
            {
                // Process save file dialog box results
                if (dlg.ShowDialog() == true)
                    GenerateDataSheet(dlg.FileName);
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Runs on the caller's thread and blocks until the workbook is written; any failure is
        /// reported in a message box instead of being thrown.
        /// </summary>
        public void GenerateDataSheet(string savePath)
        {
            try
            {

                var spots = experimentData.SampleSpots;
                var phases = SampleFlowPhases;
                // Spots sharing a Name are replicates; each group becomes one row in the
                // Statistics sheet and one block in StatisticsMerged.
                var spotsGroups = spots.GroupBy(s => s.Name).ToList();
                var spotsGprouped = spotsGroups.GroupBy(s => s.Count()).ToList();
                // Phases are grouped by Name, so one analyte's concentration series sits under a
                // single kinetics block whose key is compared with FittedKinetics keys.
                var phaseGroups = phases.GroupBy(s => s.Name).ToList();
                using (ExperimentDataSheets datasheet = new ExperimentDataSheets(savePath) { OpenInDefaultAppAfterClose = true })
                {
                    var sheetInfo = datasheet.CreatSheet("Info");
                    var sheetAnalytes = datasheet.CreatSheet("Analytes");
                    var sheetSpots = datasheet.CreatSheet("Spots");
                    var sheetResults = datasheet.CreatSheet("Responses");
                    var sheetStatistics = datasheet.CreatSheet("Statistics");
                    var sheetStatisticsMerged = datasheet.CreatSheet("StatisticsMerged");
                    sheetInfo.AppendMergedRow("Experiment Setup Infomation");
                    sheetInfo.FillData(this.experimentData.DataAccessor.ExperimentSetups,
                        ("Group", s => s.Key.Group),
                        ("Name", s => s.Key.Name),
                        ("Value", s => s.Value),
                        ("Description", s => s.Key.Description));
                    sheetAnalytes.AppendMergedRow("Flowphase Analytes");
                    sheetAnalytes.FillData(phases);
                    sheetSpots.AppendMergedRow("Printed Spots");
                    sheetSpots.FillData(spots);


                    // Header columns are built here and must match, position for position, the
                    // cells appended per spot below. With one phase group that has kinetics and
                    // two phases, this gives 4 + 2 + 2×9 = 24 columns.
                    var rowHeaders = new List<object>() { "Spot Name", "Row", "Column", "Valid" };
                    var cellMergeInfos = new List<(object mergedCellText, int cols)>() { ("Spot Basic Info", rowHeaders.Count) };
                    string[] kineticsVars = ["pKD", "KD"];
                    // The order of these nine labels matches the nine cells.Add calls in the try
                    // block below; reordering one without the other shifts every later column.
                    string[] vars = ["Filter Passed", "Baseline Absolute Value", "Baseline Noise", "Baseline Spearman", "Assosiation Value", "Dissosiation Value", "Dissosiation Ratio", "Regeneration Value", "Regeneration Ratio"];
                    foreach (var phaseGroup in phaseGroups)
                    {
                        // The kinetics pair is added only for groups with fitted results,
                        // mirroring the check in the row loop so headers and cells stay aligned.
                        if (FittedKinetics.Select(it => it.Key).Contains(phaseGroup.Key))
                        {
                            cellMergeInfos.Add(("Kinetics Global Fitting", kineticsVars.Length));
                            foreach (var v in kineticsVars)
                                rowHeaders.Add(v);
                        }

                        foreach (var phase in phaseGroup)
                        {
                            // Each phase gets a merged header spanning its nine columns, labelled
                            // with the phase name and concentration.
                            cellMergeInfos.Add((phase.Name + " " + phase.ConcentrationWithUnit, vars.Length));
                            foreach (var v in vars)
                                rowHeaders.Add(v);
                        }
                    }
                    sheetResults.AppendMergedRow("Sample Spot Info");
                    sheetResults.AppendMultiMergedCells(cellMergeInfos.ToArray());
                    sheetResults.AppendColumnHeaderRow(rowHeaders.ToArray());
                    // Column headers get an autofilter so the user can sort or filter spots by any
                    // readout.
                    sheetResults.FilterEnabled = true;
                    // One row per printed spot, in SampleSpots order; spot.Row and spot.Col index
                    // the [Row][Col] result arrays.
                    foreach (var spot in spots)
                    {
                        var cells = new List<object>() { spot.Name, spot.RowPlusOne, spot.ColPlusOne, spot.UserMarkValid };
                        foreach (var phaseGroup in phaseGroups)
                        {
                            if (FittedKinetics.Where(it => it.Key == phaseGroup.Key).Count() > 0)
                            {
                                var kineticsGroup = FittedKinetics.Where(it => it.Key == phaseGroup.Key).First().FittingResults;
                                var kinetics = kineticsGroup[spot.Row][spot.Col];
                                // A spot without a fitted result still fills both kinetics columns
                                // with NaN, keeping the row as wide as the header.
                                if (kinetics == null)
                                {
                                    foreach (var v in kineticsVars)
                                        cells.Add(double.NaN);
                                }
                                else
                                {
                                    cells.Add(kinetics.PKD);
                                    cells.Add(kinetics.KD);
                                }
                            }
                            foreach (var phase in phaseGroup)
                            {
                                // Extraction rebuilds AssosiatedFilterResults for every flow
                                // phase, not only this one, so a missing result on one phase
                                // refreshes all of them.
                                if (!phase.HasAssosiatedFilter)
                                    FuncPerformDataExtractionAutomated();
                                // A null entry, which extraction leaves for any spot it did not
                                // process, throws here; the catch then writes nine NaN cells in
                                // place of the readouts.
                                try
                                {
                                    var read = phase.AssosiatedFilterResults[spot.Row][spot.Col];
                                    cells.Add(read.IsFilterPassed);
                                    cells.Add(read.Original.BaselineValue);
                                    cells.Add(read.Subtracted.BaselineStandarDeviation);
                                    cells.Add(read.Subtracted.BaselineSpearman);
                                    cells.Add(read.AssosiationReadOut);
                                    cells.Add(read.DissosiationReadOut);
                                    cells.Add(read.DissosiationRatio);
                                    cells.Add(read.RegenerationReadOut);
                                    cells.Add(read.RegenerationRatio);
                                }
                                catch (Exception)
                                {
                                    foreach (var v in vars)
                                        cells.Add(double.NaN);
                                }
                            }
                        }
                        sheetResults.AppendRow(cells.ToArray());
                    }
                    {
                        // The Statistics sheet uses the same group-and-phase walk but only two
                        // leading columns and eight per phase, e.g. 2 + 2 + 2×8 = 20 columns for
                        // one kinetic group of two phases.
                        var rowHeaders2 = new List<object>() { "Spot Name", "Count" };
                        var cellMergeInfos2 = new List<(object mergedCellText, int cols)>() { ("Summary Of Spots", rowHeaders2.Count) };
                        {
                            string[] kineticsVars2 = ["pKD", "KD"];
                            // Order differs from vars above and must match the eight mean±sd cells
                            // added in the try block further down.
                            string[] vars2 = ["Assosiation Value", "Dissosiation Value", "Dissosiation Ratio", "Regeneration Value", "Regeneration Ratio", "Baseline Absolute Value", "Baseline Noise", "Baseline Spearman"];
                            foreach (var phaseGroup in phaseGroups)
                            {
                                if (FittedKinetics.Select(it => it.Key).Contains(phaseGroup.Key))
                                {
                                    cellMergeInfos2.Add(("Kinetics Global Fitting", kineticsVars2.Length));
                                    foreach (var v in kineticsVars2)
                                        rowHeaders2.Add(v);
                                }
                                foreach (var phase in phaseGroup)
                                {
                                    cellMergeInfos2.Add((phase.Name + " " + phase.ConcentrationWithUnit, vars2.Length));
                                    foreach (var v in vars2)
                                        rowHeaders2.Add(v);
                                }
                            }
                            sheetStatistics.AppendMergedRow("Sample Spot Info");
                            sheetStatistics.AppendMultiMergedCells(cellMergeInfos2.ToArray());
                            sheetStatistics.AppendColumnHeaderRow(rowHeaders2.ToArray());
                            sheetStatistics.FilterEnabled = true;
                            // StatisticsMerged is a long table with one row per analyte,
                            // concentration, spot name and entry, suited to filtering rather than
                            // reading across.
                            sheetStatisticsMerged.AppendMergedRow("SampleSpotStatistics");
                            sheetStatisticsMerged.AppendColumnHeaderRow("Analyte Name", "Analyte Concentration", "Spot Name", "Entry Name", "Count", "Mean", "Stdev");
                            sheetStatisticsMerged.FilterEnabled = true;
                            foreach (var spot in spotsGroups)
                            {
                                // Count is the number of replicate spots with this name; it is
                                // also the divisor of the pass ratio.
                                var cells = new List<object>() { spot.Key, spot.Count() };
                                var count = spot.Count();
                                foreach (var phaseGroup in phaseGroups)
                                {
                                    if (FittedKinetics.Where(it => it.Key == phaseGroup.Key).Count() > 0)
                                    {
                                        try
                                        {
                                            var kineticsGroup = FittedKinetics.Where(it => it.Key == phaseGroup.Key).First().FittingResults;
                                            // The shown code reads mean.PKD and sd.PKD, so
                                            // MeanStandardDeviation returns two objects shaped
                                            // like the inputs holding per-property mean and
                                            // standard deviation. A mean of 7.2345 and sd of 0.051
                                            // become the text "7.23±0.05"; KD gets the raw mean
                                            // only.
                                            var (mean, sd) = AutoStatistics.MeanStandardDeviation(spot.Select(s => kineticsGroup[s.Row][s.Col]));
                                            cells.Add($"{mean.PKD:F2}±{sd.PKD:F2}");
                                            cells.Add(mean.KD);
                                        }
                                        catch
                                        {
                                            foreach (var v in kineticsVars2)
                                                cells.Add(double.NaN);
                                        }
                                    }
                                    foreach (var phase in phaseGroup)
                                    {
                                        if (!phase.HasAssosiatedFilter)
                                            FuncPerformDataExtractionAutomated();
                                        try
                                        {
                                            // Mean and deviation are taken over every replicate,
                                            // whether or not it passed the filter; only validCount
                                            // looks at IsFilterPassed.
                                            var allData = spot.Select(s => phase.AssosiatedFilterResults[s.Row][s.Col]);
                                            var validCount = allData.Where(s => s.IsFilterPassed).Count();
                                            var (mean, sd) = AutoStatistics.MeanStandardDeviation(allData);
                                            // Count and pass-ratio rows carry NaN in the Mean and
                                            // Stdev columns, since they are not averaged
                                            // quantities.
                                            sheetStatisticsMerged.AppendRow(phase.Name, phase.ConcentrationAnyType, spot.Key, "Number Of Spots", count, float.NaN, float.NaN);
                                            // The float cast keeps the ratio fractional: 3 passing
                                            // out of 4 gives 0.75 instead of integer 0.
                                            sheetStatisticsMerged.AppendRow(phase.Name, phase.ConcentrationAnyType, spot.Key, "Pass Ratio", (validCount / (float)count), float.NaN, float.NaN);
                                            // Reflection emits one row per public double or float
                                            // property, so bool flags and nested readouts such as
                                            // Original and Subtracted are skipped; adding a
                                            // numeric property to the readout adds a row here
                                            // automatically.
                                            foreach (var v in typeof(SampleSpotFilterReadOut).GetProperties())
                                            {
                                                var tc = Type.GetTypeCode(v.PropertyType);
                                                if (tc == TypeCode.Double || tc == TypeCode.Single)
                                                {
                                                    // Only the association row repeats the pass ratio in
                                                    // the Count column; other entries leave it as an
                                                    // empty string.
                                                    if (v.Name == nameof(SampleSpotFilterReadOut.AssosiationReadOut))
                                                        sheetStatisticsMerged.AppendRow(phase.Name, phase.ConcentrationAnyType, spot.Key, v.Name,
                                                            validCount / (float)count, v.GetValue(mean), v.GetValue(sd));
                                                    else
                                                        sheetStatisticsMerged.AppendRow(phase.Name, phase.ConcentrationAnyType, spot.Key, v.Name,
                                                            "", v.GetValue(mean), v.GetValue(sd));
                                                }
                                            }
                                            cells.Add($"{mean.AssosiationReadOut:F2}±{sd.AssosiationReadOut:F2}");
                                            cells.Add($"{mean.DissosiationReadOut:F2}±{sd.DissosiationReadOut:F2}");
                                            cells.Add($"{mean.DissosiationRatio:F2}±{sd.DissosiationRatio:F2}");
                                            cells.Add($"{mean.RegenerationReadOut:F2}±{sd.RegenerationReadOut:F2}");
                                            cells.Add($"{mean.RegenerationRatio:F2}±{sd.RegenerationRatio:F2}");
                                            cells.Add($"{mean.Original.BaselineValue:F2}±{sd.Original.BaselineValue:F2}");
                                            cells.Add($"{mean.Subtracted.BaselineStandarDeviation:F2}±{sd.Subtracted.BaselineStandarDeviation:F2}");
                                            cells.Add($"{mean.Subtracted.BaselineSpearman:F2}±{sd.Subtracted.BaselineSpearman:F2}");
                                        }
                                        catch (Exception)
                                        {
                                            foreach (var v in vars2)
                                                cells.Add(double.NaN);
                                        }

                                    }
                                }
                                // Written after all phase groups, so the row holds the name,
                                // count, then each group's kinetics and per-phase cells in header
                                // order.
                                sheetStatistics.AppendRow(cells.ToArray());
                            }
                        }

                    }
                }

            }
            catch (Exception e)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
                MessageBox.Show(e.Message);
            }

        }

        /// <summary>
        /// Reads each sample spot once and builds a readout per flow phase from that same data, so
        /// the cost of reading grows with spots, not spots times phases. Returns a status text that
        /// GenerateDataSheet ignores.
        /// </summary>
        private string FuncPerformDataExtractionAutomated()
        {
            var dataAccessor = GetDataAccessor();
            var flowPhases = SampleFlowPhases.ToList();
            // With no flow phases it returns before touching any results array.
            if (flowPhases == null || flowPhases.Count == 0)
            {
                return "No FlowSample Has Been Defined";
            }
            foreach (var phase in flowPhases)
            {
                // Arrays are sized to the full NRow by NCol grid, so entries for positions that
                // are not sample spots stay null.
                var results = new SampleSpotFilterReadOut[dataAccessor.NRow][];
                for (var r = 0; r < dataAccessor.NRow; r++)
                {
                    results[r] = new SampleSpotFilterReadOut[dataAccessor.NCol];
                }
                phase.AssosiatedFilterResults = results;
            }
            foreach (var spot in GetSampleSpots())
            {
                // The same output object is passed to every phase's readout constructor in the
                // loop below.
                var output = dataAccessor[spot, true, true, UnitMode.Raw];
                for (var k = 0; k < flowPhases.Count; k++)
                {
                    var results = new SampleSpotFilterReadOut(output, flowPhases[k]);
                    flowPhases[k].AssosiatedFilterResults[spot.Row][spot.Col] = results;
                }
            }
            foreach (var p in flowPhases)
            {
                // Assigning each property to itself runs its setter again now that every entry has
                // been filled.
                p.AssosiatedFilterResults = p.AssosiatedFilterResults;
            }
            return $"Totally {flowPhases.Count} flowsamples, data extracted successfully";
        }

        /// <summary>
        /// The generated PowerPointReportCommand opens the dialog on the UI thread and then hands
        /// generation to a pool thread, so the window stays responsive while slides are built.
        /// </summary>
        [RelayCommand]
        public void PowerPointReport()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "*.pptx|*.pptx;*.ppt",
                OverwritePrompt = true
            };

            try
            {
                // Process save file dialog box results
                if (dlg.ShowDialog() == true)
                    Task.Run(() =>
                    {
                        try
                        {
                            GeneratePowerPoint(dlg.FileName);
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(e.Message);

                        }

                    });
            }
            catch (Exception)
            {

            }

        }



        /// <summary>
        /// Returns the PNG difference image, the sensorgram image bytes and the legend text for one
        /// phase. Without a low-quality video the picture is empty and a 500 by 500 size is used
        /// for the chart.
        /// </summary>
        public Tuple<byte[], byte[], string> GetPowerPointData(SampleFlowPhase flowPhase, IReadOnlyList<IGrouping<string, SampleSpotDisplayModel>> spotsGroups, int modelType)
        {
            var AssosiationPicture = Array.Empty<byte>();
            var DissosiationPicture = Array.Empty<byte>();
            int width;
            int height;
            var datAccessor = experimentData?.DataAccessor;
            if (datAccessor?.LowQualityVideo == null)
            {
                AssosiationPicture = [];
                width = 500;
                height = 500;
            }
            else
            {
                // Frame indices come from phase times offset by T0 and divided by FPS times 15;
                // the dissociation frame is compared against the association frame.
                var indexAss = (flowPhase.T0 + flowPhase.TStart) / (datAccessor.FPS * 15);
                var indexDiss = (flowPhase.T0 + flowPhase.TPeak) / (datAccessor.FPS * 15);
                var indexReg = (flowPhase.T0 + flowPhase.T4) / (datAccessor.FPS * 15);
                using var AssosiationImage0 = datAccessor.LowQualityVideo[indexAss];
                using var DissosiationImage0 = datAccessor.LowQualityVideo[indexDiss];
                OpenCvSharp.Mat MatImage = ContrastiveView.Compute(DissosiationImage0, AssosiationImage0, 4, double.NaN);
                AssosiationPicture = new byte[MatImage.Total() * 3];
                // Tries contrast factors 4, 8, 16 and 32, stopping at the first whose image is
                // bright enough; if none is, the factor-32 image is kept.
                for (var x = 4; x < 64; x *= 2)
                {
                    MatImage.Dispose();
                    MatImage = ContrastiveView.Compute(DissosiationImage0, AssosiationImage0, x, double.NaN);
                    // Each image is stamped with its factor, e.g. "x8", so the slide shows which
                    // contrast was chosen.
                    OpenCvSharp.Cv2.PutText(MatImage, "x" + x.ToString(), new OpenCvSharp.Point(0, MatImage.Height), HersheyFonts.HersheySimplex, 1, Scalar.White);
                    AssosiationPicture = new byte[MatImage.Total() * 3];
                    OpenCvSharp.Cv2.ImEncode(".png", MatImage, out AssosiationPicture);
                    Bitmap bmp;
                    //MStream中为最终的图像数据
                    using (System.IO.MemoryStream MStream = new System.IO.MemoryStream(AssosiationPicture))
                    {
                        // The outer Bitmap copy lets bmp stay usable after the stream is disposed
                        // at the end of the using block.
                        using (var innerBmp = new Bitmap(MStream))
                            bmp = new Bitmap(innerBmp);
                        //实现，用户自己主动关闭文件流MStream，之后Image对象不能使用，将会抛出异常
                    }

                    // 获取一幅图片的 RGB 直方图
                    getHistogramRGB(bmp, out int[] hR, out int[] hG, out int[] hB);
                    bmp.Dispose();
                    // Stops once more than 0.5% of the blue or green pixels have values 200 to
                    // 255; with 100,000 pixels that means over 500 bright pixels.
                    if (1.0 * hB.Skip(200).Sum() / hB.Sum() > 0.005 || 1.0 * hG.Skip(200).Sum() / hG.Sum() > 0.005)
                        break;
                }

                // The chosen image's size sets the sensorgram size so both line up on a slide.
                width = MatImage.Width;
                height = MatImage.Height;
                MatImage.Dispose();
            }
            var temp = new ScottPlot.Plot();
            // All spot groups are flattened into one list and plotted for this single phase only.
            PlotTools.PowerPointExport(temp, datAccessor, spotsGroups.SelectMany(it => it).ToList(), new List<SampleFlowPhase>() { flowPhase });
            // For model type 2 the chart is half the image height, e.g. 240 pixels for a 480-pixel
            // image.
            var sensorGram = temp.GetImageBytes(width, modelType == 2 ? height / 2 : height);
            // Legend reads as name followed by concentration in parentheses, e.g. "A(10 nM)".
            var legend = flowPhase.Name + "(" + flowPhase.ConcentrationWithUnit + ")";
            return new Tuple<byte[], byte[], string>(AssosiationPicture, sensorGram, legend);
        }

        /// <summary>
        /// 获得图像各个颜色的灰度值，即图像的RGB直方图
        /// </summary>
        /// <param name="srcBmp">源图像</param>
        /// <param name="hR">R直方图</param>
        /// <param name="hG">G直方图</param>
        /// <param name="hB">B直方图</param>
        public unsafe void getHistogramRGB(Bitmap srcBmp, out int[] hR, out int[] hG, out int[] hB)
        {
            // A null bitmap yields null histograms, which the caller above would then fail on when
            // summing.
            if (srcBmp == null)
            {
                hR = hG = hB = null;
                return;
            }
            hR = new int[256];
            hB = new int[256];
            hG = new int[256]; //直方图矩阵

            // Locking as 24 bpp gives exactly three bytes per pixel whatever the source format,
            // which the j * 3 indexing below relies on.
            System.Drawing.Imaging.BitmapData srcData = srcBmp.LockBits(new Rectangle(0, 0, srcBmp.Width, srcBmp.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb); //锁定srcBmp（以便对其进行读取操作）

            byte* p = null;

            for (int i = 0; i < srcBmp.Height; i++)
            {
                // Rows start Stride bytes apart, because each row may carry padding past Width × 3
                // bytes.
                p = (byte*)srcData.Scan0 + i * srcData.Stride;
                for (int j = 0; j < srcBmp.Width; j++)
                {
                    // In 24 bpp memory the bytes of a pixel run blue, green, red, so offset 0
                    // feeds hB and offset 2 feeds hR.
                    hB[p[(j * 3)]]++;
                    hG[p[(j * 3 + 1)]]++;
                    hR[p[(j * 3 + 2)]]++;
                }
            }
            // Unlocking ends the read access; the bitmap must not be locked again while srcData is
            // still in use.
            srcBmp.UnlockBits(srcData);
            //以上代码实现对源图位图指定区域的读取操作，显然数据类型参数设置与srcData设置保持一致
        }

    }
}
