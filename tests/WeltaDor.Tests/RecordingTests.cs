using System.Diagnostics;
using System.Xml.Serialization;
using MySql.Data.MySqlClient;
using OpenCvSharp;
using WeltaDor;
using Xunit;
using Size = System.Drawing.Size;

namespace WeltaDor.Tests;

/// <summary>
/// The recording side: camera frames through CPUBasedProcessor into the live-curve store
/// (MariaDB table ralmera.cruvedata, RALMERA_TEST_DB) and out as an experiment archive, and the
/// flow phases a recorded video carries. The tests of this class run one after another, and
/// each clears the cruvedata rows of its grid before and after it runs.
/// </summary>
public class RecordingTests : IDisposable
{
    private const int Side = 200;
    private readonly string dir = Directory.CreateTempSubdirectory("weltador-rec-").FullName;
    private bool usedDatabase;

    public void Dispose()
    {
        if (usedDatabase) ClearRows();
        Directory.Delete(dir, true);
    }

    /// <summary>The MariaDB test database that .ci/run creates, unless RALMERA_TEST_DB names another.</summary>
    private static string Db => Environment.GetEnvironmentVariable("RALMERA_TEST_DB")
        ?? "server=localhost;uid=ralmera_test;pwd=ralmera_test;database=ralmera";

    /// <summary>The table keys rows only by spot and batch, so rows of an earlier run would join this one.</summary>
    private static void ClearRows() => 曲线动态处理器.ExecuteNonQuery(
        "DELETE FROM ralmera.cruvedata WHERE nrow < @rows AND ncol < @cols",
        new MySqlParameter("rows", 2), new MySqlParameter("cols", 2));

    private void UseTestDatabase()
    {
        曲线动态处理器.connectionString = Db;
        ClearRows();
        usedDatabase = true;
    }

    /// <summary>A 2×2 grid of spots (radius 10 px on the 200 px frame), as the acquisition lays them out.</summary>
    private static List<SampleSpot> Spots() => (from r in Enumerable.Range(0, 2)
                                                 from c in Enumerable.Range(0, 2)
                                                 select new SampleSpot(r, c)
                                                 {
                                                     RatioPositionX = 0.25 + 0.5 * c,
                                                     RatioPositionY = 0.25 + 0.5 * r,
                                                     RatioRadius = 0.05,
                                                 }).ToList();

    private static float Spot(int r, int c, int frame) => 100 + 50 * r + 20 * c + frame;
    private static float Background(int frame) => 10 + frame % 5;

    /// <summary>
    /// One camera frame as Process takes it: single-channel 32-bit float, row-major, each spot a
    /// disc of its brightness on a uniform background.
    /// </summary>
    private static Mat Frame(int frame)
    {
        var mat = new Mat(Side, Side, MatType.CV_32FC1, new Scalar(Background(frame)));
        foreach (var s in Spots())
            Cv2.Circle(mat, new OpenCvSharp.Point(Side * s.RatioPositionX, Side * s.RatioPositionY), 15, new Scalar(Spot(s.Row, s.Col, frame)), -1);
        return mat;
    }

    private static void Record(CPUBasedProcessor processor, int from, int to)
    {
        for (int f = from; f < to; f++)
        {
            using var mat = Frame(f);
            Assert.True(processor.Process(mat));
        }
    }

    private static double[] Expected(int r, int c, int frames, bool subtracted) =>
        Enumerable.Range(0, frames).Select(f => (double)(Spot(r, c, f) - (subtracted ? Background(f) : 0))).ToArray();

    private static T WaitFor<T>(Func<T> read, Func<T, bool> done, string what)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            var value = read();
            if (done(value)) return value;
            if (watch.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException(what);
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void RecordedFramesFreezeIntoAnArchiveThatOpensWithTheirBrightness()
    {
        UseTestDatabase();
        var url = Path.Combine(dir, "run");
        var names = new List<SampleSpotDisplayModel> { new(0, 0) { Name = "IgG" }, new(0, 1) { Name = "BSA" }, new(1, 0) { Name = "Ref" }, new(1, 1) { Name = "Blank" } };
        var phases = new List<SampleFlowPhase> { new(12, 5f, "IgG") };
        const int frames = 30;

        var processor = new CPUBasedProcessor(url, Spots(), 2, new Size(Side, Side));
        Record(processor, 0, frames);
        Assert.Equal(frames, processor.FrameCount);
        // The acquisition stores the layout and the phases while recording: no archive exists yet.
        processor.WriteMeta("SpotDefinitions.xml", st => new XmlSerializer(typeof(List<SampleSpotDisplayModel>)).Serialize(st, names));
        processor.WriteMeta("FlowDefinitions.xml", st => new XmlSerializer(typeof(List<SampleFlowPhase>)).Serialize(st, phases));
        processor.FreezeStream();
        using (var late = Frame(frames)) Assert.False(processor.Process(late));
        // Once the working folder has gone into the archive, the recording reads from the archive.
        WaitFor(() => Directory.Exists(url), exists => !exists, "the recording was never compressed");
        Assert.Equal(Expected(0, 1, frames, false), processor[0, 1, false, false]);
        processor.Dispose();

        Assert.True(File.Exists(url + ".zip"));
        Assert.False(Directory.Exists(url));
        using (var archive = new CPUBasedProcessor(url + ".zip", true))
        {
            Assert.Equal((2, 2, 2, frames), (archive.NRow, archive.NCol, archive.FPS, (int)archive.FrameCount));
            foreach (var s in Spots())
            {
                Assert.Equal(Expected(s.Row, s.Col, frames, false), archive[s.Row, s.Col, false, false]);
                Assert.Equal(Expected(s.Row, s.Col, frames, true), archive[s.Row, s.Col, true, false]);
            }
        }

        var experiment = new SpriExperiment(url + ".zip");
        Assert.Equal(names.Select(n => (n.Row, n.Col, n.Name)), experiment.SampleSpotList.Select(n => (n.Row, n.Col, n.Name)));
        var phase = Assert.Single(experiment.SampleFlowPhases);
        Assert.Equal((12, 5f, "IgG"), (phase.TBase, phase.Concentration, phase.Name));
        var bsa = experiment.SampleSpotList[1];
        Assert.Equal(Expected(0, 1, frames, false), experiment.DataAccessor[bsa.Row, bsa.Col, false, false]);
        Assert.Equal(Expected(0, 1, frames, true), experiment.DataAccessor[bsa.Row, bsa.Col, true, false]);
        experiment.DataAccessor.Dispose();
    }

    [Fact]
    public void CrossingABatchUploadsItAndTheLiveAndFrozenCurvesKeepItsFrames()
    {
        UseTestDatabase();
        var url = Path.Combine(dir, "long");
        var processor = new CPUBasedProcessor(url, Spots(), 1, new Size(Side, Side));
        // Frame 480 starts the upload of frames 0–479 (saveIndex 1) and goes to the other buffer.
        Record(processor, 0, 520);

        var rows = WaitFor(() => 曲线动态处理器.ExecuteDataTable(
                "SELECT nrow, ncol, saveIndex, sat, plain FROM ralmera.cruvedata WHERE nrow < 2 AND ncol < 2 ORDER BY nrow, ncol"),
            t => t.Rows.Count >= 4, "no batch reached cruvedata");
        Assert.Equal(4, rows.Rows.Count);
        for (int i = 0; i < 4; i++)
        {
            var row = rows.Rows[i];
            int r = Convert.ToInt32(row["nrow"]), c = Convert.ToInt32(row["ncol"]);
            Assert.Equal((i / 2, i % 2, 1), (r, c, Convert.ToInt32(row["saveIndex"])));
            var blob = new CruveDataModel { Sat = (byte[])row["sat"], Plain = (byte[])row["plain"] };
            Assert.Equal(Enumerable.Range(0, 480).Select(Background), blob.SatArray);
            Assert.Equal(Enumerable.Range(0, 480).Select(f => Spot(r, c, f)), blob.PlainArray);
        }

        // A display spot: the first read registers it and loads its stored batch; after the next
        // frame it holds every frame so far, the stored ones first.
        Assert.All(processor[1, 0, false, false], v => Assert.Equal(0, v));
        Record(processor, 520, 521);
        var live = WaitFor(() => processor[1, 0, false, false], v => v.Any(x => x != 0), "display spot never filled");
        Assert.Equal(Expected(1, 0, 521, false), live);
        Assert.Equal(Expected(1, 0, 521, true), processor[1, 0, true, false]);

        processor.FreezeStream();
        processor.Dispose();
        using var archive = new CPUBasedProcessor(url + ".zip", true);
        Assert.Equal(521, archive.FrameCount);
        Assert.Equal(Expected(1, 1, 521, false), archive[1, 1, false, false]);
        Assert.Equal(Expected(1, 1, 521, true), archive[1, 1, true, false]);
    }

    [Fact]
    public void FreezingJustAfterABatchUploadKeepsThatBatch()
    {
        UseTestDatabase();
        var url = Path.Combine(dir, "edge");
        var processor = new CPUBasedProcessor(url, Spots(), 1, new Size(Side, Side));
        Record(processor, 0, 960);
        // Frame 960 starts the upload of frames 480–959 (saveIndex 2); another session's table
        // lock holds it back until a second into the freeze that follows at once.
        using var other = new MySqlConnection(Db + ";Pooling=false");
        other.Open();
        new MySqlCommand("LOCK TABLES ralmera.cruvedata READ", other).ExecuteNonQuery();
        Record(processor, 960, 961);
        _ = Task.Delay(1000).ContinueWith(_ => other.Close());
        processor.FreezeStream();
        processor.Dispose();
        using var archive = new CPUBasedProcessor(url + ".zip", true);
        foreach (var s in Spots())
            Assert.Equal(Expected(s.Row, s.Col, 961, true), archive[s.Row, s.Col, true, false]);
    }

    private static void Ffmpeg(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("ffmpeg", "-y -loglevel error " + args) { RedirectStandardError = true });
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
    }

    [Fact]
    public async Task FlowDefinitionsComeFromTheVideoSubtitlesAndAreCachedBesideIt()
    {
        string Block(string type, string name = null, string conc = null) =>
            $"<fluid definition><fluid def type>{type}</fluid def type>" +
            (name == null ? "" : $"<fluid def name>{name}</fluid def name><fluid def concentration>{conc}</fluid def concentration>") +
            "</fluid definition>";
        // One subtitle per second; the extractor skips the first block and counts the rest from 0.
        var blocks = new[]
        {
            Block("initial baseline"), Block("initial baseline"),
            Block("injection", "IgG", "5"), Block("injection", "IgG", "5"),
            Block("initial baseline"), Block("injection", "IgG", "5"), Block("injection", "BSA", "2.5"),
        };
        var srt = Path.Combine(dir, "flow.srt");
        File.WriteAllText(srt, string.Concat(blocks.Select((b, i) => $"{i + 1}\n00:00:{i:00},000 --> 00:00:{i:00},900\n{b}\n\n")));
        var video = Path.Combine(dir, "run.avi");
        // Debian's AVI muxer takes no text subtitle stream, so ffmpeg writes the .avi in Matroska;
        // the extractor's ffmpeg call reads it by content all the same.
        Ffmpeg($"-f lavfi -i color=c=gray:s=64x48:r=1:d={blocks.Length} -i \"{srt}\" -map 0 -map 1 -c:v mjpeg -c:s copy -f matroska \"{video}\"");

        var expected = new[] { (1, 5f, "IgG", 2), (4, 5f, "IgG", 0), (5, 2.5f, "BSA", 0) };
        var phases = await FlowDefinitionExtractor.GetVideoDefinition(video);
        Assert.Equal(expected, phases.Select(p => (p.TBase, p.Concentration, p.Name, p.TFin)));
        Assert.True(File.Exists(video + ".flowdefi.xml"));

        // With the video and its subtitle text gone, the cache alone gives the same phases.
        File.Delete(video);
        File.Delete(video + ".flowdefi.txt");
        var cached = await FlowDefinitionExtractor.GetVideoDefinition(video);
        Assert.Equal(expected, cached.Select(p => (p.TBase, p.Concentration, p.Name, p.TFin)));
    }
}
