using ScottPlot;
using WeltaDor;
using WeltaDor.Chemistry;
using WeltaDor.Plotter;
using Xunit;

namespace WeltaDor.Tests;

/// <summary>
/// Core code behind the tool windows of the main menu: the compound library statistics, the CSV
/// export of the plot viewer and the binding-kinetics fits.
/// </summary>
public class ToolsTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("weltador-tools-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void LibraryStatisticsCountsTheLoadedDrugTable()
    {
        var file = Path.Combine(dir, "set.drugs.csv");
        File.WriteAllLines(file, new[]
        {
            "Name,CAS,SMILES,M.w.,ALogP,HBA_Count,HBD_Count,RotatableBond,Target,Pathway,Indication",
            "Ethanol,64-17-5,CCO,46.07,-0.1,1,1,0,Enzyme,Metabolism,Pain",
            "Phenol,108-95-2,c1ccccc1O,94.11,1.5,1,1,0,Enzyme,Metabolism,Infection",
            "Aspirin,50-78-2,CC(=O)Oc1ccccc1C(=O)O,180.16,1.2,3,1,3,COX,Inflammation,Pain",
            // No weight and an unreadable ALogP: both are left out, the rest still counts.
            "Caffeine,58-08-2,Cn1cnc2c1c(=O)n(C)c(=O)n2C,,n/a,3,0,0,Receptor,Signalling,Pain",
        });
        var library = new Library();
        library.LoadFile(file);

        var stats = new LibraryStatistics();
        stats.Compute(library);

        Assert.Equal(4, stats.Count);
        // The histograms fill their bars when drawn, as for the report slides.
        stats.MolecularWeightsPlot.GetImageBytes(230, 197, ImageFormat.Png);
        stats.ALogPPlot.GetImageBytes(230, 197, ImageFormat.Png);
        var weights = Assert.Single(stats.MolecularWeightsPlot.GetPlottables().OfType<ScottPlot.Plottables.HistogramBars>());
        Assert.Equal(3, weights.Bars.Sum(b => b.Value));
        var alogp = Assert.Single(stats.ALogPPlot.GetPlottables().OfType<ScottPlot.Plottables.HistogramBars>());
        Assert.Equal(3, alogp.Bars.Sum(b => b.Value));

        // Acceptor counts 1, 1, 3, 3 in unit bins from the smallest: every molecule is drawn.
        var hba = Assert.Single(stats.Hba.GetPlottables().OfType<ScottPlot.Plottables.BarPlot>());
        Assert.Equal(1.0, hba.Bars[0].Position);
        Assert.Equal(2.0, hba.Bars[0].Value);
        Assert.Equal(4.0, hba.Bars.Sum(b => b.Value));

        // Pie slices: one per distinct target, smallest first, each label turned to its slice
        // midpoint (45°, 135°, 270° of 360° give -45, 45 and 360).
        var pie = Assert.Single(stats.PieTargets.GetPlottables().OfType<ScottPlot.Plottables.Pie>());
        Assert.Equal(new[] { ("COX", 1.0), ("Receptor", 1.0), ("Enzyme", 2.0) }, pie.Slices.Select(s => (s.Label, s.Value)).ToArray());
        Assert.Equal(new[] { -45f, 45f, 360f }, pie.Slices.Select(s => s.LabelStyle.Rotation).ToArray());
        var indications = Assert.Single(stats.PieIndications.GetPlottables().OfType<ScottPlot.Plottables.Pie>());
        Assert.Equal(new[] { ("Infection", 1.0), ("Pain", 3.0) }, indications.Slices.Select(s => (s.Label, s.Value)).ToArray());
    }

    [Fact]
    public void DrugTableRowsWithATrailingCommaOrQuotedQuotesEachGiveTheirMolecule()
    {
        var file = Path.Combine(dir, "quoted.drugs.csv");
        File.WriteAllLines(file, new[]
        {
            "Name,CAS,SMILES,M.w.,Target",
            // A trailing comma gives one cell more than the header.
            "Ethanol,64-17-5,CCO,46.07,Enzyme,",
            // Doubled quotes stand for one quote inside a quoted cell; "" alone is an empty cell.
            "\"Aspirin \"\"ASA, acetylsalicylic acid\"\"\",\"\",CC(=O)Oc1ccccc1C(=O)O,180.16,COX",
            "Phenol,108-95-2,c1ccccc1O,94.11,Enzyme",
        });
        var library = new Library();
        library.LoadFile(file);

        var mols = library.OrderBy(m => m.DisplayName).ToList();
        Assert.Equal(new[] { "Aspirin \"ASA, acetylsalicylic acid\"", "Ethanol", "Phenol" }, mols.Select(m => m.DisplayName).ToArray());
        Assert.Equal(new[] { "", "64-17-5", "108-95-2" }, mols.Select(m => m.CAS).ToArray());
        Assert.Equal(new[] { "COX", "Enzyme", "Enzyme" }, mols.Select(m => m.DrugTargets).ToArray());
        Assert.Equal(new[] { 180.16, 46.07, 94.11 }, mols.Select(m => m.MolWeight).ToArray());
    }

    [Fact]
    public void PlotExportRowsAreBaselineShiftedMeansPerSpotName()
    {
        // A 2 × 2 archive at 1 fps; (1, 1) repeats (1, 0) and is not plotted.
        float[] Curve(Func<int, float> f) => Enumerable.Range(0, 60).Select(f).ToArray();
        var path = TestArchive.Write(Path.Combine(dir, "run.zip"), 2, 2, (r, c) => (r, c) switch
        {
            (0, 0) => (Curve(i => 10 + i), Curve(i => 2)),
            (0, 1) => (Curve(i => 20 + i), Curve(i => 4)),
            _ => (Curve(i => 5), Curve(i => i < 30 ? 1 : 2)),
        });
        using var processor = new CPUBasedProcessor(path, readOnly: true);
        var spots = new List<SampleSpotDisplayModel>
        {
            new(0, 0) { PlatePosition = "A" }, new(0, 1) { PlatePosition = "A" }, new(1, 0) { PlatePosition = "B" },
        };
        var phases = new List<SampleFlowPhase> { new(10, 1e-8f, "X") };
        // Both spots of A carry the same fitted segment at frames 40 to 42.
        var kinetics = new FittingResultGroup(2, 2);
        foreach (var col in new[] { 0, 1 })
            kinetics.FittingResults[0][col] = new SampleSpotKinetics { PlottingData = { (40, 43, 0f, new float[] { 1, 2, 3 }) } };
        var options = new PlottingOptions
        {
            DenoiseCurves = false, CorrectBaseline = false, TearCurves = false, OverlayPhases = false, PlottingUnit = UnitMode.AU,
        };

        new Plot().NRefreshPlot(processor, spots, phases, kinetics, options);

        Assert.Equal(new[] { "A", "B" }, PlotTools.PlotDataExport.Select(r => r.Item1).ToArray());
        var (_, sat, raw, sub, fit) = PlotTools.PlotDataExport[0];
        // Each spot is shifted by the mean of its satellite over 24 frames from T0 (2 and 4).
        Assert.All(sat, v => Assert.Equal(0, v, 9));
        Assert.Equal(Enumerable.Range(0, 60).Select(i => 12.0 + i), raw);
        Assert.Equal(Enumerable.Range(0, 60).Select(i => 9.0 + i), sub);
        Assert.Equal(new double[] { 0, 1, 2, 3, 0 }, fit.Skip(39).Take(5));
        // B: satellite 1 over frames 10–29 and 2 over 30–33 gives a baseline of 28/24.
        var b = PlotTools.PlotDataExport[1];
        Assert.Equal(5 - 28 / 24.0, b.Item3[0], 9);
        Assert.Equal(2 - 28 / 24.0, b.Item2[59], 9);
        Assert.All(b.Item5, v => Assert.Equal(0, v));
    }

    /// <summary>
    /// Three injections of 2.5, 10 and 40 nM, each 2500 frames long at 8 frames per second:
    /// association from frame 40 to 1000, dissociation to 2000.
    /// </summary>
    private static List<SampleFlowPhase> Titration() => new[] { 2.5e-9f, 10e-9f, 40e-9f }
        .Select((c, k) => new SampleFlowPhase(k * 2500, k * 2500 + 40, k * 2500 + 1000, k * 2500 + 2000, k * 2500 + 2100, k * 2500 + 2200, c))
        .ToList();

    [Fact]
    public void OneSiteFitRecoversTheRatesOfASimulatedTitration()
    {
        // kon 1e6 /M/s, koff 1e-2 /s (KD 10 nM), RMax 100, on a baseline of 50.
        var truth = new SampleSpotKinetics(100, 0, -6, 2);
        var phases = Titration();
        var curve = new double[7500];
        Array.Fill(curve, 50);
        foreach (var phase in phases)
        {
            var model = truth.ComputeFittingCurve(phase, fps: 8);
            for (int i = 0; i < model.Length; i++) curve[phase.T0 + i] += model[i];
        }
        // Ripple of RMS 0.354 standing in for noise.
        for (int i = 0; i < curve.Length; i++) curve[i] += 0.5 * Math.Sin(i * 1.7);

        var fit = Kinetics.一元拟合(curve, phases, 1 / 8f);

        Assert.True(fit.IsFittingSuccessful);
        Assert.Equal(2, fit.PKOff1, 2);
        Assert.Equal(-6, fit.PKOn1, 2);
        Assert.Equal(8, fit.PKD, 2);
        Assert.Equal(100, fit.RMax, 0);

        // The fitted model laid over the curve leaves only the ripple.
        foreach (var phase in phases)
            fit.PlottingData.Add((phase.T0, phase.T0 + phase.TEnd, 50f, fit.ComputeFittingCurve(phase, 8).Select(v => (float)v).ToArray()));
        fit.ComputeFitQuality(curve);
        Assert.True(fit.QualityRSq > 0.999, $"R² {fit.QualityRSq}");
        Assert.Equal(0.354, fit.QualityChi, 0.02);
    }

    [Fact]
    public void EquilibriumLevelsGiveAffinityAndRMax()
    {
        // Plateaus RMax·C/(C+KD) with RMax 80 and KD 20 nM, on a baseline of 7.
        var phases = Titration();
        var curve = new double[7500];
        Array.Fill(curve, 7);
        foreach (var phase in phases)
            for (int i = phase.T1; i < phase.T2; i++)
                curve[phase.T0 + i] += 80 * phase.Concentration / (phase.Concentration + 20e-9);

        var kinetics = EquilibriumBasedKinetics.BuildFromRaw(curve, phases);

        Assert.Equal(new[] { 2.5e-9f, 10e-9f, 40e-9f }, kinetics.Concs);
        Assert.Equal(80 * 2.5 / 22.5, kinetics.Responses[0], 3);
        Assert.Equal(80, kinetics.RMax, 2);
        Assert.Equal(20e-9, kinetics.KD, 11);
        Assert.Equal(-1 / 20e-9, kinetics.XIntersection, 1e3);
    }
}
