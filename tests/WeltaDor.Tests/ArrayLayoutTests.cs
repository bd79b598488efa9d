using OpenCvSharp;
using WeltaDor;
using WeltaDor.DataService;
using WeltaDor.ImageProcessor;
using WeltaDor.SprModeling;
using Complex = System.Numerics.Complex;
using Xunit;

namespace WeltaDor.Tests;

/// <summary>
/// Core code behind the array layout windows, the re-analysis of videos and the scan calibrator.
/// </summary>
public class ArrayLayoutTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("weltador-layout-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void SpotAlignerMovesSpotsOntoTheDrawnCircles()
    {
        // Three bright discs of radius 20 on a grey 400 × 300 chip image, as the layout editor
        // holds it (three channels).
        using var image = new Mat(300, 400, MatType.CV_8UC3, new Scalar(60, 60, 60));
        var centres = new[] { new Point(100, 100), new Point(250, 120), new Point(180, 210) };
        foreach (var c in centres)
            Cv2.Circle(image, c, 20, new Scalar(200, 200, 200), -1);
        // The layout puts each spot 7 to 8 pixels off; the last spot lies on blank chip and stays
        // where it is.
        var spots = centres.Select((c, i) => new SampleSpot(0, i)
        {
            RatioPositionX = (c.X + (i == 1 ? -7 : 8)) / 400.0,
            RatioPositionY = (c.Y + (i == 1 ? 8 : -7)) / 300.0,
            RatioRadius = 20 / 400.0,
        }).Append(new SampleSpot(1, 0) { RatioPositionX = 0.85, RatioPositionY = 0.2, RatioRadius = 18 / 400.0 }).ToList();

        var moved = SpotAligner.AlignSpots(image, spots);

        Assert.Equal(3, moved);
        for (int i = 0; i < centres.Length; i++)
        {
            Assert.InRange(spots[i].RatioPositionX * 400, centres[i].X - 2, centres[i].X + 2);
            Assert.InRange(spots[i].RatioPositionY * 300, centres[i].Y - 2, centres[i].Y + 2);
            Assert.InRange(spots[i].RatioRadius * 400, 18, 21);
        }
        Assert.Equal((0.85, 0.2), (spots[3].RatioPositionX, spots[3].RatioPositionY));
    }

    [Fact]
    public void SpotAlignerAlsoMovesSpotsOfARadiusBelowEightPixels()
    {
        // Two discs of radius 6 on a grey 200 × 150 chip image; the layout puts each 2 pixels off.
        using var image = new Mat(150, 200, MatType.CV_8UC3, new Scalar(60, 60, 60));
        var centres = new[] { new Point(60, 50), new Point(140, 100) };
        foreach (var c in centres)
            Cv2.Circle(image, c, 6, new Scalar(200, 200, 200), -1);
        var spots = centres.Select((c, i) => new SampleSpot(0, i)
        {
            RatioPositionX = (c.X + 2) / 200.0,
            RatioPositionY = (c.Y - 2) / 150.0,
            RatioRadius = 6 / 200.0,
        }).ToList();

        Assert.Equal(2, SpotAligner.AlignSpots(image, spots));
        for (int i = 0; i < centres.Length; i++)
        {
            Assert.InRange(spots[i].RatioPositionX * 200, centres[i].X - 1, centres[i].X + 1);
            Assert.InRange(spots[i].RatioPositionY * 150, centres[i].Y - 1, centres[i].Y + 1);
            Assert.InRange(spots[i].RatioRadius * 200, 5, 7);
        }
    }

    [Fact]
    public void GalLayoutBecomesGridsThatSurviveSavingTheArray()
    {
        // Two blocks of 2 rows × 3 columns, 300 units apart, side by side; each spot line gives
        // block, column, row and plate position.
        var gal = Path.Combine(dir, "chip.gal");
        var lines = new List<string>
        {
            "ATF\t1.0", "9\t5", "\"Type=GenePix ArrayList V1.0\"", "\"Supplier=Arrayjet Ltd\"", "\"Created=today\"", "\"Note=\"",
            "\"BlockCount=2\"", "\"BlockType=3\"",
            "\"Block1=5400, 20980, 150, 3, 300, 2, 300\"",
            "\"Block2=12500, 20980, 150, 3, 300, 2, 300\"",
            "Block\tColumn\tRow\tID",
        };
        for (int b = 1; b <= 2; b++)
            for (int r = 1; r <= 2; r++)
                for (int c = 1; c <= 3; c++)
                    lines.Add($"{b}\t{c}\t{r}\tP{b}-{(char)('A' + r - 1)}{c}");
        File.WriteAllLines(gal, lines);

        // What the layout editor does with one GAL file on a 2048-pixel image.
        GalFileDiscription layout;
        using (var reader = new StreamReader(gal)) layout = new GalFileDiscription(reader);
        var grids = new List<PartialGrid>();
        foreach (var block in layout.GalBlocks)
        {
            grids.Add(new PartialGrid(block.ToRectArea(new Size(2048, 2048), new Rect(5400, 20980, 14200, 14200), layout.RowsPerBlock, layout.ColsPerBlock),
                layout.RowsPerBlock, layout.ColsPerBlock, layout.IsGridHex)
            {
                StartingRow = block.BlockRow * layout.RowsPerBlock,
                StartingCol = block.BlockCol * layout.ColsPerBlock,
            });
        }
        // Block 2 starts at x = (12500 - 5400) · 2048 / 14200 = 1024 and spans 600 × 300 units,
        // 86 × 43 px.
        Assert.Equal(new Point(1024, 0), grids[1][0, 0]);
        Assert.Equal(new Point(1024 + 86, 43), grids[1][1, 2]);
        // The user then drags a corner of block 2 and makes it hexagonal.
        grids[1][1] = new Point(1120, 100);
        grids[1].IsHex = true;
        var spots = new List<SampleSpotDisplayModel>();
        for (int r = 0; r < layout.NRowOverall; r++)
            for (int c = 0; c < layout.NColOverall; c++)
                spots.Add(new SampleSpotDisplayModel(r, c) { PlatePosition = layout.ArrayToPlatePosition[r, c], RatioPositionX = c / 10.0, RatioRadius = 0.004 });
        spots[4].Name = "Ligand";

        var file = Path.Combine(dir, "chip.spriarray");
        var saved = new SpriArray { RecordedImageWidth = 2048, RatioDefaultSpotSize = 0.01, Grids = grids, Spots = spots };
        saved.Save(file);
        var loaded = SpriArray.Load(file);

        Assert.Equal(20, loaded.DefaultSpotSize);
        Assert.Equal(2, loaded.Grids.Count);
        for (int g = 0; g < 2; g++)
        {
            Assert.Equal(grids[g].AnchorAttribute, loaded.Grids[g].AnchorAttribute);
            Assert.Equal((grids[g].StartingRow, grids[g].StartingCol, grids[g].IsHex), (loaded.Grids[g].StartingRow, loaded.Grids[g].StartingCol, loaded.Grids[g].IsHex));
            Assert.Equal(grids[g].GetSpots(), loaded.Grids[g].GetSpots());
        }
        Assert.Equal((0, 3), (loaded.Grids[1].StartingRow, loaded.Grids[1].StartingCol));
        Assert.Equal(spots.Select(s => (s.Row, s.Col, s.Name, s.PlatePosition, s.RatioPositionX, s.RatioRadius)),
            loaded.Spots.Select(s => (s.Row, s.Col, s.Name, s.PlatePosition, s.RatioPositionX, s.RatioRadius)));
        Assert.Equal("P1-A2", loaded.Spots[1].Name);
    }

    [Fact]
    public void PixelMapsHoldEachSpotDiscAndABackgroundClearOfAllSpots()
    {
        // A 2 × 2 layout of radius-3 spots on a 60 × 40 frame.
        var size = new System.Drawing.Size(60, 40);
        var centres = new Dictionary<(int, int), (int x, int y)> { [(0, 0)] = (15, 10), [(0, 1)] = (45, 10), [(1, 0)] = (15, 30), [(1, 1)] = (45, 30) };
        var spots = centres.Select(kv => new SampleSpot(kv.Key.Item1, kv.Key.Item2)
        {
            RatioPositionX = kv.Value.x / 60.0, RatioPositionY = kv.Value.y / 40.0, RatioRadius = 3 / 60.0,
        }).ToList();

        var (indPt, indSat) = CPUBasedProcessor.GeneratePtIDs(spots, size, 2, 2);

        static List<int> Read(int[,,] ids, int r, int c)
        {
            var list = new List<int>();
            for (int i = 0; ids[r, c, i] != -1; i++) list.Add(ids[r, c, i]);
            return list;
        }
        double Distance(int id, (int x, int y) centre) => Math.Sqrt(Math.Pow(id % 60 - centre.x, 2) + Math.Pow(id / 60 - centre.y, 2));
        int discSize = 0;
        foreach (var ((r, c), centre) in centres)
        {
            // Frame pixels are numbered x + width · y.
            var expected = Enumerable.Range(0, 60 * 40).Where(id => Distance(id, centre) < 3).ToHashSet();
            var disc = Read(indPt, r, c);
            Assert.Equal(expected, disc.ToHashSet());
            Assert.Equal(expected.Count, disc.Count);
            discSize = disc.Count;

            var background = Read(indSat, r, c);
            Assert.True(background.Count > discSize * 3 / 2, $"{background.Count} background pixels");
            Assert.Equal(background.Count, background.Distinct().Count());
            // Taken from the spot's neighbourhood, at least two radii from every spot.
            Assert.All(background, id => Assert.InRange(Distance(id, centre), 0, 9 * Math.Sqrt(2)));
            Assert.All(background, id => Assert.All(centres.Values, other => Assert.True(Distance(id, other) >= 5.9)));
        }
        Assert.Equal(discSize + 1, indPt.GetLength(2));
    }

    [Fact]
    public void CalibratorTrackerCurveIsTheLeastSquaresParabola()
    {
        // Tracker marks along y = 0.002·x² − 0.3·x + 40 over the arm positions; the mark at 100
        // was set twice, 1 above and 1 below the curve, and counts once at its mean.
        float Y(float x) => 0.002f * x * x - 0.3f * x + 40;
        var marks = new List<(float, float)> { (0, Y(0)), (50, Y(50)), (100, Y(100) + 1), (100, Y(100) - 1), (150, Y(150)), (200, Y(200)) };
        var (k, b, c) = CVTools.二次最小二乘(marks);
        Assert.Equal(0.002, k, 5);
        Assert.Equal(-0.3, b, 3);
        Assert.Equal(40, c, 2);

        // Three positions fix the parabola; two give the line through their means; one a level.
        Assert.Equal((0.002f, -0.3f, 40f), Round(CVTools.二次最小二乘(marks.Where(m => m.Item1 != 100 && m.Item1 != 200))));
        Assert.Equal((0f, 2f, 1f), CVTools.二次最小二乘(new List<(float, float)> { (0, 1), (2, 4), (2, 6) }));
        Assert.Equal((0f, 0f, 7f), CVTools.二次最小二乘(new List<(float, float)> { (3, 7) }));
        static (float, float, float) Round((float k, float b, float c) v) => ((float)Math.Round(v.k, 5), (float)Math.Round(v.b, 4), (float)Math.Round(v.c, 3));
    }

    [Fact]
    public void ScanMinimaComeFromRealStationaryPointsOnly()
    {
        // Pixel 0: y' = (x − 0.7)((x − 0.3)² + 0.01), a minimum at 0.7 and complex stationary
        // points over 0.3. Pixel 1: y' = (x − 0.9)((x − 0.5)² + 0.01), falling over the whole
        // scan (0.2 to 0.8) with complex stationary points over 0.5.
        static double Y(double x, double r, double a) =>
            1 + 10 * (Math.Pow(x, 4) / 4 - (r + 2 * a) * Math.Pow(x, 3) / 3 + (2 * a * r + a * a + 0.01) * x * x / 2 - r * (a * a + 0.01) * x);
        var angles = Enumerable.Range(0, 13).Select(i => 0.2 + 0.05 * i).ToList();
        var vals = angles.Select(x =>
        {
            var mat = new Mat(1, 2, MatType.CV_32FC1);
            mat.Set(0, 0, (float)Y(x, 0.7, 0.3));
            mat.Set(0, 1, (float)Y(x, 0.9, 0.5));
            return mat;
        }).ToList();
        var reference = Enumerable.Range(0, 251).Select(i => 0.8 - 0.6 * i / 250).ToList();
        var scan = new SPRScanResult(vals, angles, reference, 4);

        Assert.Equal(0.7, scan.Thickness.At<double>(0, 0), 3);
        Assert.True(double.IsNaN(scan.Thickness.At<double>(0, 1)));
        // The curve is scaled by its value at the scan's start (0.8), not at 0.3.
        var curve = scan[new Rect2f(0, 0, 0.5f, 1)];
        Assert.Equal(0.7, curve.MinReflection_CosTheta.cosTheta, 3);
        Assert.Equal(Y(0.7, 0.7, 0.3) / Y(0.8, 0.7, 0.3), curve.MinReflection_CosTheta.minReflection, 4);
        vals.ForEach(v => v.Dispose());
    }

    [Fact]
    public void PrismInstallPositionLeadsTheBeamToTheSprAngleAtTheCentre()
    {
        var prism = new PrismModeling { SprAngle = 66 * Math.PI / 180, PrismDown = 0.5 };
        foreach (var installAngle in new[] { -0.1, 0, 0.05 })
        {
            var (shift, armAngle) = prism.ComputeInstallPosition(installAngle);
            // Tracing forward from that arm angle and source offset meets the slide top at x = 0,
            // travelling at the SPR angle from the vertical.
            var (elevation, landing, _) = prism.SimulationByInboundLight(armAngle, installAngle, shift, out var plot);
            plot.Dispose();
            Assert.Equal(0, landing, 9);
            Assert.Equal(Math.PI / 2 - prism.SprAngle, elevation, 9);
        }
    }

    [Fact]
    public void CompressionRatioLookupInvertsTheAngleMapping()
    {
        var table = new OpticalCalculationTools.IncidenceAngleLookupTable();
        table.Init();
        // Lookups in any order come back within the table's precision.
        foreach (var angle in new[] { 1.2, 0.9, 1.45, 0.8 })
        {
            var ratio = OpticalCalculationTools.IncidenceAngleToCompressionRatio(angle, 1.51, 1.72, Math.PI / 3);
            Assert.Equal(angle, table[ratio], 0.001);
        }
        Assert.Throws<ArgumentException>(() => table[5]);
        Assert.Throws<ArgumentException>(() => table[0.01]);
    }

    [Fact]
    public void FilmReflectanceFollowsTheFresnelFormulas()
    {
        const double glass = 1.51, water = 1.333, lambda = 660e-9;
        // p-polarised Fresnel coefficient from media a to b, with cosines from Snell's law.
        static Complex Rp(Complex na, Complex nb, double theta)
        {
            var s = glass * Math.Sin(theta);
            Complex cosA = Complex.Sqrt(1 - s * s / (na * na)), cosB = Complex.Sqrt(1 - s * s / (nb * nb));
            return (nb * cosA - na * cosB) / (nb * cosA + na * cosB);
        }
        // No film: the bare glass/water interface, total reflection above the critical angle.
        var bare = Array.Empty<(Complex, double)>();
        Assert.Equal(Rp(glass, water, 0.35).Magnitude, OpticalCalculationTools.ReflectiveIndexToSPRIntensity(water, bare, glass, 0.35, lambda), 9);
        Assert.Equal(1, OpticalCalculationTools.ReflectiveIndexToSPRIntensity(water, bare, glass, 70 * Math.PI / 180, lambda), 9);

        // A 47 nm gold film: the three-layer Airy sum.
        var gold = new Complex(0.16, 3.6);
        double Dip(double sample) => Enumerable.Range(0, 400).Select(i => (60 + i * 0.05) * Math.PI / 180)
            .MinBy(t => OpticalCalculationTools.ReflectiveIndexToSPRIntensity(sample, new[] { (gold, 47e-9) }, glass, t, lambda));
        foreach (var theta in new[] { 0.3, 1.15, 1.2 })
        {
            var s = glass * Math.Sin(theta);
            var phase = Complex.Exp(2 * Complex.ImaginaryOne * (2 * Math.PI / lambda) * Complex.Sqrt(gold * gold - s * s) * 47e-9);
            var (r01, r12) = (Rp(glass, gold, theta), Rp(gold, water, theta));
            var expected = ((r01 + r12 * phase) / (1 + r01 * r12 * phase)).Magnitude;
            Assert.Equal(expected, OpticalCalculationTools.ReflectiveIndexToSPRIntensity(water, new[] { (gold, 47e-9) }, glass, theta, lambda), 9);
        }
        // The resonance dip moves to larger angles as the sample index rises.
        Assert.True(Dip(1.343) > Dip(water));
    }

    [Fact]
    public void FilmStackReflectanceCarriesThePhaseOfEveryFilmAbove()
    {
        const double glass = 1.51, water = 1.333, lambda = 660e-9;
        var gold = new Complex(0.16, 3.6);
        // A 47 nm gold film laid down in two or three parts reflects as the single film does, as
        // light reaching a deeper interface has crossed every film above it.
        foreach (var theta in new[] { 0.3, 1.15, 1.2 })
        {
            var whole = OpticalCalculationTools.ReflectiveIndexToSPRIntensity(water, new[] { (gold, 47e-9) }, glass, theta, lambda);
            Assert.Equal(whole, OpticalCalculationTools.ReflectiveIndexToSPRIntensity(water, new[] { (gold, 20e-9), (gold, 27e-9) }, glass, theta, lambda), 9);
            Assert.Equal(whole, OpticalCalculationTools.ReflectiveIndexToSPRIntensity(water, new[] { (gold, 20e-9), (gold, 12e-9), (gold, 15e-9) }, glass, theta, lambda), 9);
        }
    }
}

/// <summary>
/// The setup editor's value history. It reads %AppData% once, so it shares a collection with the
/// other tests that set that variable.
/// </summary>
[Collection("AppData")]
public class EntryHistoryTests
{
    [Fact]
    public void HistoryKeepsValuesNewestFirstWithoutRepeats()
    {
        var appData = Path.Combine(Directory.CreateTempSubdirectory("weltador-history-").FullName, "appdata");
        // The log path is joined with backslashes, which name a plain file here.
        var log = appData + "\\PlexArrayHT\\EditHistory.txt";
        // A log left by earlier runs: a repeat, a cleared entry and a value with a space.
        File.WriteAllLines(log, new[] { "Username ann", "Username bob", "Username ann", "SlideID S-1", "\bSlideID", "SlideID S-2", "Project big plan" });
        Environment.SetEnvironmentVariable("AppData", appData);

        Assert.Equal(new[] { "ann", "bob" }, EntryValueHistories.Histories["Username"]);
        Assert.Equal(new[] { "S-2" }, EntryValueHistories.Histories["SlideID"]);
        Assert.Equal(new[] { "big plan" }, EntryValueHistories.Histories["Project"]);
        // Replaying compacted the log, oldest first per entry.
        Assert.Equal(new[] { "Username bob", "Username ann", "SlideID S-2", "Project big plan" }, File.ReadAllLines(log));

        Assert.True(EntryValueHistories.UpdateRecord("Username", "cat"));
        Assert.True(EntryValueHistories.UpdateRecord("Username", "bob"));
        Assert.True(EntryValueHistories.ClearRecord("SlideID"));

        Assert.Equal(new[] { "bob", "cat", "ann" }, EntryValueHistories.Histories["Username"]);
        Assert.Empty(EntryValueHistories.Histories["SlideID"]);
        Assert.Equal(new[] { "Username cat", "Username bob", "\bSlideID" }, File.ReadAllLines(log).Skip(4));

        // On a first run the history's folder does not exist yet; it is made, and values are kept.
        var firstLog = Path.Combine(Path.GetDirectoryName(appData), "new", "PlexArrayHT", "EditHistory.txt");
        EntryValueHistories Open(string log) => (EntryValueHistories)typeof(EntryValueHistories)
            .GetConstructor(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, new[] { typeof(string) })
            .Invoke(new object[] { log });
        var firstRun = Open(firstLog);
        Assert.True(firstRun.UpdateEntryRecord("Username", "ann"));
        Assert.Equal(new[] { "Username ann" }, File.ReadAllLines(firstLog));
        // A value with a line break is kept in memory only, so the log still replays in full.
        Assert.False(firstRun.UpdateEntryRecord("Project", "two\nlines"));
        Assert.True(firstRun.TryGetValue("Project", out var project) && project.First() == "two\nlines");
        Assert.True(firstRun.UpdateEntryRecord("Username", "bob"));
        Assert.True(Open(firstLog).TryGetValue("Username", out var replayed));
        Assert.Equal(new[] { "bob", "ann" }, replayed);
        Directory.Delete(Path.GetDirectoryName(appData), true);
    }
}

