using System.IO.Compression;
using System.Xml.Serialization;
using WeltaDor;

namespace WeltaDor.Tests;

/// <summary>
/// Writes experiment archives as a recording leaves them: per spot an "r-c-p.curve" entry (the
/// spot reading) and an "r-c-s.curve" entry (spot minus satellite), raw little-endian floats one per
/// frame, and generalMeta (FPS, rows, columns, frames). The meta entries the analyzer reads
/// (SpotDefinitions.xml, FlowDefinitions.xml, ArrayMeta.spriarray) go in through the core's own
/// writers on a writable CPUBasedProcessor.
/// </summary>
internal static class TestArchive
{
    public static string Write(string path, int nRow, int nCol, Func<int, int, (float[] p, float[] s)> curves, int fps = 1,
        List<SampleSpotDisplayModel> spots = null, List<SampleFlowPhase> phases = null, SpriArray array = null)
    {
        int frames = 0;
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            for (int r = 0; r < nRow; r++)
                for (int c = 0; c < nCol; c++)
                {
                    var (p, s) = curves(r, c);
                    frames = p.Length;
                    foreach (var (name, curve) in new[] { ($"{r}-{c}-p.curve", p), ($"{r}-{c}-s.curve", s) })
                    {
                        using var writer = new BinaryWriter(zip.CreateEntry(name).Open());
                        foreach (var v in curve) writer.Write(v);
                    }
                }
            using var meta = new StreamWriter(zip.CreateEntry("generalMeta").Open());
            meta.Write($"{fps}\n{nRow}\n{nCol}\n{frames}");
        }
        if (spots == null && phases == null && array == null) return path;

        var processor = new CPUBasedProcessor(path);
        if (spots != null)
            processor.WriteMeta("SpotDefinitions.xml", st => new XmlSerializer(typeof(List<SampleSpotDisplayModel>)).Serialize(st, spots));
        if (phases != null)
            processor.WriteFlowphaseMeta(phases);
        if (array != null)
            processor.WriteMeta("ArrayMeta.spriarray", array.Save);
        processor.Dispose();
        return path;
    }

    /// <summary>A single spot (0,0) with the given spot and spot-minus-satellite curves.</summary>
    public static string Write(string path, float[] p, float[] s) => Write(path, 1, 1, (_, _) => (p, s));
}
