using WeltaDor;
using Xunit;

namespace WeltaDor.Tests;

/// <summary>
/// Opening an experiment (job 14) and saving its analysis (job 21), through the core calls the
/// experiment document makes: new SpriExperiment(zip) then SaveData(.sprianalysis) on first open,
/// SpriExperiment.ReadData(.sprianalysis) on later opens.
/// </summary>
public class ExperimentArchiveTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("weltador-archive-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    // Spot (r,c) reads 10r + c + frame; its satellite reads 1 + r, so the stored
    // spot-minus-satellite curve is 10r + c + frame - 1 - r.
    private static float[] Spot(int r, int c) => Enumerable.Range(0, 16).Select(f => 10f * r + c + f).ToArray();
    private static float[] Satellite(int r) => Enumerable.Repeat(1f + r, 16).ToArray();
    private static (float[] p, float[] s) Curves(int r, int c) => (Spot(r, c), Spot(r, c).Zip(Satellite(r), (p, s) => p - s).ToArray());

    private static readonly string[] Names = { "PBS", "DrugA", "DrugA", "DrugB", "PBS", "DrugC" };

    private string WriteExperiment()
    {
        var spots = Enumerable.Range(0, 6).Select(i => new SampleSpotDisplayModel(i / 3, i % 3)
        { Name = Names[i], PlatePosition = $"1A{i + 1}", RatioPositionX = 0.1 * i, RatioRadius = 0.01 }).ToList();
        spots[5].UserMarkValid = false;
        var phases = new List<SampleFlowPhase>
        {
            new(0, 2, 6, 10, 12, 14, 1e-7f, float.NaN, "Analyte"),
            new(1, 3, 7, 11, 13, 15, float.NaN, 0.5f, "Glycerol") { ExcludeFromAnalysis = true },
        };
        var array = new SpriArray { RecordedImageWidth = 1000, DefaultSpotSize = 23, Spots = spots, Grids = new() };
        return TestArchive.Write(Path.Combine(dir, "20240612-run01.zip"), 2, 3, Curves, fps: 8, spots, phases, array);
    }

    [Fact]
    public void ArchiveOpensWithItsSpotsPhasesArrayAndCurves()
    {
        var experiment = new SpriExperiment(WriteExperiment());

        var accessor = experiment.DataAccessor;
        Assert.Equal((2, 3, 8, 16L), (accessor.NRow, accessor.NCol, accessor.FPS, accessor.FrameCount));
        Assert.Equal(Names, experiment.SampleSpots.Select(s => s.Name));
        Assert.Equal(new[] { (0, 0), (0, 1), (0, 2), (1, 0), (1, 1), (1, 2) }, experiment.SampleSpots.Select(s => (s.Row, s.Col)));
        Assert.Equal("1A4", experiment.SampleSpotList[3].PlatePosition);
        Assert.False(experiment.SampleSpotList[5].UserMarkValid);
        Assert.Equal(0.01, experiment.SampleSpotList[5].RatioRadius);

        Assert.Equal(new[] { "Analyte", "Glycerol" }, experiment.SampleFlowPhases.Select(p => p.Name));
        var analyte = experiment.SampleFlowPhases[0];
        Assert.Equal((0, 2, 6, 10, 12, 14), (analyte.T0, analyte.TStart, analyte.TPeak, analyte.TEnd, analyte.TFin, analyte.TReBase));
        Assert.Equal(1e-7f, analyte.Concentration);
        Assert.Equal("100.0nM", analyte.ConcentrationAnyType);
        var glycerol = experiment.SampleFlowPhases[1];
        Assert.True(glycerol.ExcludeFromAnalysis);
        Assert.Equal(1, glycerol.T0);
        Assert.Equal(0.5f, glycerol.ConcentrationMgMl);

        Assert.Equal(1000, experiment.ArrayInfo.RecordedImageWidth);
        Assert.Equal(0.023, experiment.ArrayInfo.RatioDefaultSpotSize, 6);
        Assert.Equal(Names, experiment.ArrayInfo.Spots.Select(s => s.Name));

        // The spot indexer hands back the spot reading, the spot-minus-satellite reading (the
        // stored "s" curve) and the satellite reading, under those names.
        var curves = accessor[experiment.SampleSpotList[5], false, false, UnitMode.AU];
        Assert.Equal(Spot(1, 2).Select(v => (double)v), curves.OriginalReadOuts);
        Assert.Equal(Curves(1, 2).s.Select(v => (double)v), curves.SubtractedReads);
        Assert.Equal(Satellite(1).Select(v => (double)v), curves.BackgroundReadOuts);
        accessor.Dispose();
    }

    [Fact]
    public void ArchiveWithoutSpotDefinitionsGetsOneSpotPerCell()
    {
        var path = TestArchive.Write(Path.Combine(dir, "rescued.zip"), 2, 2, Curves, phases: new List<SampleFlowPhase> { new(0) { Name = "Dummy" } });

        var experiment = new SpriExperiment(path);

        Assert.Equal(new[] { "1,1", "1,2", "2,1", "2,2" }, experiment.SampleSpots.Select(s => s.Name));
        Assert.Null(experiment.ArrayInfo);
        Assert.Equal("Dummy", Assert.Single(experiment.SampleFlowPhases).Name);
        experiment.DataAccessor.Dispose();
    }

    [Fact]
    public void MergedRecordingsFollowEachOtherAndReleaseTheirSources()
    {
        var first = WriteExperiment();
        var second = Path.Combine(dir, "20240612-run02.zip");
        File.Copy(first, second);
        var merged = Path.Combine(dir, "merged.zip");

        Assert.False(CPUBasedProcessor.MergeZipFiles(new[] { new FileInfo(first) }, merged));
        Assert.True(CPUBasedProcessor.MergeZipFiles(new[] { new FileInfo(first), new FileInfo(second) }, merged));
        // Neither the early return nor the merge leaves a source file open.
        var open = Directory.GetFiles("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget).ToList();
        Assert.DoesNotContain(first, open);
        Assert.DoesNotContain(second, open);

        var experiment = new SpriExperiment(merged);
        Assert.Equal(new[] { 0, 1, 16, 17 }, experiment.SampleFlowPhases.Select(p => p.T0));
        Assert.Equal("20240612-run02.zip", experiment.SampleFlowPhases[3].OriginalFile);
        var curves = experiment.DataAccessor[experiment.SampleSpotList[4], false, false, UnitMode.AU];
        Assert.Equal(Spot(1, 1).Concat(Spot(1, 1)).Select(v => (double)v), curves.OriginalReadOuts);
        experiment.DataAccessor.Dispose();
    }

    [Fact]
    public void SavedAnalysisReopensWithEditsResultsAndItsArchive()
    {
        var zip = WriteExperiment();
        var experiment = new SpriExperiment(zip);
        var analysis = Path.ChangeExtension(zip, ".sprianalysis");
        experiment.SpriFileName = analysis;
        experiment.SaveData(analysis);

        // Edits made in the document, then Save.
        experiment.SampleSpotList[1].Name = "DrugA renamed";
        experiment.SampleSpotList[2].UserMarkRating = -1;
        experiment.UnitCalibrationMode = UnitMode.RU;
        experiment.DriftProfileReference = new double[] { 0, 0.5, 1 };
        experiment.CurveFittingModelName = "1:1 Binding";
        var phase = experiment.SampleFlowPhases[0];
        phase.LowCut = 0.25f;
        phase.AssosiatedFilterResults = experiment.SampleSpots.GroupBy(s => s.Row).Select(row => row.Select(s =>
            new SampleSpotFilterReadOut(experiment.DataAccessor[s, false, false, UnitMode.AU], phase)).ToArray()).ToArray();
        var fits = new FittingResultGroup(2, 3) { Key = "Analyte", FittingModelName = "1:1 Binding" };
        fits.FittingPhases.Add(phase);
        fits.FittingResults[1][2] = new SampleSpotKinetics(2.5f, 0.01f, -5f, 2f);
        experiment.FittingResults.Add(fits);
        experiment.SaveData(analysis);
        // The size kept for ValidateFile is that of the finished file.
        Assert.Equal(new FileInfo(analysis).Length, experiment.SpriFileSize);
        experiment.DataAccessor.Dispose();

        // The pair is moved to another folder: the analysis finds its archive beside itself.
        var moved = Directory.CreateDirectory(Path.Combine(dir, "moved")).FullName;
        File.Move(zip, Path.Combine(moved, Path.GetFileName(zip)));
        File.Move(analysis, Path.Combine(moved, Path.GetFileName(analysis)));

        var reopened = SpriExperiment.ReadData(Path.Combine(moved, Path.GetFileName(analysis)));

        Assert.Equal(Path.Combine(moved, Path.GetFileName(zip)), reopened.AssosiatedFileName);
        Assert.Equal((2, 3), (reopened.DataAccessor.NRow, reopened.DataAccessor.NCol));
        Assert.Equal(new[] { "PBS", "DrugA renamed", "DrugA", "DrugB", "PBS", "DrugC" }, reopened.SampleSpots.Select(s => s.Name));
        Assert.Equal(-1, reopened.SampleSpotList[2].UserMarkRating);
        Assert.Equal("1:1 Binding", reopened.CurveFittingModelName);
        // The stored unit and drift reference reach the re-attached archive reader, which the
        // plots and fits read them from.
        Assert.Equal(UnitMode.RU, reopened.UnitCalibrationMode);
        Assert.Equal(UnitMode.RU, reopened.DataAccessor.DefaultUnitCalibrationMode);
        Assert.Equal(new double[] { 0, 0.5, 1 }, reopened.DataAccessor.DriftProfileReference);

        var reopenedPhase = reopened.SampleFlowPhases[0];
        Assert.Equal(0.25f, reopenedPhase.LowCut);
        Assert.True(reopenedPhase.HasAssosiatedFilter);
        Assert.Equal(phase.AssosiatedFilterResults[1][2].AssosiationReadOut, reopenedPhase.AssosiatedFilterResults[1][2].AssosiationReadOut);
        Assert.Equal(phase.AssosiatedFilterResults[0][1].IsFilterPassed, reopenedPhase.AssosiatedFilterResults[0][1].IsFilterPassed);

        var reopenedFits = Assert.Single(reopened.FittingResults);
        Assert.Equal("Analyte", reopenedFits.Key);
        var kinetics = Assert.IsType<SampleSpotKinetics>(reopenedFits.FittingResults[1][2]);
        Assert.Equal((2.5f, 1e5f, 1e-2f), (kinetics.RMax, kinetics.KOn1, kinetics.KOff1));
        Assert.Null(reopenedFits.FittingResults[0][0]);
        reopened.DataAccessor.Dispose();
    }
}
