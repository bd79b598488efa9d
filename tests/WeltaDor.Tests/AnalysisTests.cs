/*
 * Drives the analysis chain end to end on synthetic data. A two-row by three-column archive with
 * one injection is opened as an experiment, and each spot's curves become a readout. The negative
 * controls set the cut, the filter gives verdicts, and the per-name summary is checked. Other
 * tests write a sectioned Word report, a two-picture report and a three-sheet workbook, then
 * reopen them with the OpenXml SDK to check order, content, ids and schema validity. The last test
 * turns a GAL file, a plate map and a name grid into spot names. Each test writes into its own
 * temp folder, which Dispose deletes.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using OpenCvSharp;
using S = DocumentFormat.OpenXml.Spreadsheet;
using WeltaDor;
using WeltaDor.ReportGeneration;
using Xunit;

namespace WeltaDor.Tests;

/// <summary>
/// Extract, screen, report and import (jobs 31–51) through the core code the experiment
/// document's commands run; the kinetic fits are in ToolsTests.
/// </summary>
public class AnalysisTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets a fresh folder and nothing one test
    /// writes is seen by another.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("weltador-analysis-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    // One injection: baseline frames 0–39 after T0, association to 199, dissociation to 399,
    // regeneration to 559, re-baseline to 639 (TFin − TEnd = 160).
    private static SampleFlowPhase Injection() => new(100, 140, 300, 500, 660, 740, 1e-7f, float.NaN, "Analyte");

    // Spot response A on association, A·d on dissociation and A·g after regeneration; both the
    // spot and its satellite see a 0.5 bulk jump during association, and the spot carries ±0.01
    // frame noise.
    private static (float[] p, float[] s) Curves(double a, double d, double g)
    {
        // 800 frames cover the injection, whose re-baseline ends at frame 739.
        var p = new float[800];
        var s = new float[800];
        for (int f = 0; f < p.Length; f++)
        {
            // t counts from T0 = 100, so the thresholds 40, 200, 400 and 560 are the phase
            // boundaries of Injection().
            int t = f - 100;
            // For the hit (a = 2, d = 0.6, g = 0.05) this gives 0 at baseline, 2 in association,
            // 1.2 in dissociation, 0.6 during regeneration and 0.1 afterwards.
            double response = t < 40 ? 0 : t < 200 ? a : t < 400 ? a * d : t < 560 ? a * d / 2 : a * g;
            double bulk = t >= 40 && t < 200 ? 0.5 : 0;
            double satellite = 3 + bulk;
            // Example: frame 150 (t = 50, even) gives 5 + 2 + 0.5 + 0.01 = 7.51.
            p[f] = (float)(5 + response + bulk + (f % 2 == 0 ? 0.01 : -0.01));
            // Subtracting the satellite cancels the bulk jump, so this curve is 2 + response ±
            // 0.01.
            s[f] = (float)(p[f] - satellite);
        }
        return (p, s);
    }

    [Fact]
    public void ExtractionAndScreeningAgainstNegativeControls()
    {
        // Row 0 holds negative controls, row 1 a hit, a weak binder and a hit that does not
        // regenerate.
        var cells = new[,] { { (0.1, 0.5, 0.0), (0.2, 0.5, 0.0), (0.3, 0.5, 0.0) }, { (2.0, 0.6, 0.05), (0.4, 0.5, 0.1), (2.0, 0.8, 0.9) } };
        var phase = Injection();
        // Each cell's tuple feeds Curves, so row 0 holds the three controls and row 1 the hit, the
        // weak binder and the non-regenerating hit.
        var path = TestArchive.Write(Path.Combine(dir, "screen.zip"), 2, 3, (r, c) => Curves(cells[r, c].Item1, cells[r, c].Item2, cells[r, c].Item3), 8,
            phases: new List<SampleFlowPhase> { phase });
        var experiment = new SpriExperiment(path);
        var accessor = experiment.DataAccessor;
        // The phase is taken back from the opened experiment so the readouts and cuts below land
        // on the object the experiment holds.
        phase = experiment.SampleFlowPhases[0];

        // Extract: one readout per spot from the spot indexer's curves (denoising left off so the
        // window means are exact).
        phase.AssosiatedFilterResults = Enumerable.Range(0, 2).Select(r => Enumerable.Range(0, 3).Select(c =>
            new SampleSpotFilterReadOut(accessor[new SampleSpot(r, c), false, false, UnitMode.AU], phase)).ToArray()).ToArray();

        var hit = phase.AssosiatedFilterResults[1][0];
        // The association readout drops the satellite: 2.5 original (2 + 0.5 bulk) minus 0.5
        // satellite gives 2.0.
        Assert.Equal(2.0, hit.AssosiationReadOut, 4);
        Assert.Equal(2.5, hit.AssosiationOriginalReadOut, 4);
        Assert.Equal(0.5, hit.AssosiationSatelliteReadOut, 4);
        Assert.Equal(1.2, hit.DissosiationReadOut, 4);
        Assert.Equal(0.6, hit.DissosiationRatio, 4);
        Assert.Equal(0.05, hit.RegenerationRatio, 4);
        // The subtracted curve sits at 2 (5 − 3) before association, and the alternating ±0.01
        // gives an SD of 0.01.
        Assert.Equal(2.0, hit.Subtracted.BaselineValue, 4);
        Assert.Equal(0.01, hit.Subtracted.BaselineStandarDeviation, 3);
        // SNR stays NaN until ApplyFilter has run.
        Assert.True(double.IsNaN(hit.SNR));

        // Negative controls as SetupNegCtrl takes them: LowCut = mean + SNR·sd (population sd).
        var controls = phase.AssosiatedFilterResults[0].Select(x => x.AssosiationReadOut).ToArray();
        double mean = controls.Average();
        double sd = Math.Sqrt(controls.Sum(x => (x - mean) * (x - mean)) / controls.Length);
        // Controls 0.1, 0.2 and 0.3 give mean 0.2 and population SD √(0.02/3) ≈ 0.0816, so LowCut
        // = 0.2 + 3 · 0.0816 ≈ 0.445.
        phase.LowCut = (float)(mean + 3 * sd);
        phase.NegativeMean = (float)mean;
        phase.NegativeStdev = (float)sd;
        Assert.Equal(0.445, phase.LowCut, 3);

        // Screen: ScreenDataOnly's regeneration limit for TFin − TEnd ≥ 160 is the user's residual.
        var verdicts = phase.AssosiatedFilterResults.SelectMany(row => row).Select(x => (x.ApplyFilter(phase, 0.5f), x.Comment)).ToArray();
        // Row-major order: the three controls and the 0.4 binder fall below 0.445. The last spot's
        // regeneration ratio of 0.9 exceeds the 0.5 residual, so it is marked BadRegen. Only the
        // hit passes, with an empty comment.
        Assert.Equal(new[] { (false, "LowSignal"), (false, "LowSignal"), (false, "LowSignal"), (true, ""), (false, "LowSignal"), (false, "BadRegen") }, verdicts);
        // After filtering, SNR is the readout above the control mean over the control SD: 1.8 /
        // 0.0816 ≈ 22.
        Assert.Equal((2.0 - 0.2) / sd, hit.SNR, 2);
        Assert.True(hit.FilteredPerformedOnce);

        // Group statistics as the grid shows them.
        var (groupMean, groupSd) = SampleSpotFilterReadOut.MeanStandardDeviation(phase.AssosiatedFilterResults[0]);
        Assert.Equal(0.2, groupMean.AssosiationReadOut, 4);
        // Here the SD is the sample one: √(0.02 / 2) = 0.1, not the population 0.0816 used for
        // LowCut.
        Assert.Equal(0.1, groupSd.AssosiationReadOut, 4);

        // The per-name summary: a standard error is the SD over the square root of the spots it
        // covers, which for pKD are the spots with a fit.
        var named = Enumerable.Range(0, 6).Select(i => new SampleSpot(i / 3, i % 3) { Name = i < 3 ? "Neg" : "Drug" }).ToList();
        var fits = new SampleSpotKineticsBase[2, 3];
        // Only two of the three Drug spots get a fit; the third stays null.
        fits[1, 0] = new SampleSpotKinetics(1, 0, 5, 3);
        fits[1, 1] = new SampleSpotKinetics(1, 0, 6, 3);
        // Fits are keyed by phase name.
        var drug = SummerizedResponseResult.GenerateSummary(named, new[] { phase }, new Dictionary<string, SampleSpotKineticsBase[,]> { [phase.Name] = fits })
            .Single(s => s.SpotGroupName == "Drug");
        Assert.Equal(drug.AssosiationSD / MathF.Sqrt(3), drug.AssosiationSE, 5);
        Assert.Equal(drug.RegenerationSD / MathF.Sqrt(3), drug.RegenerationSE, 5);
        // The pKD SD of √0.5 is the sample SD of two values one apart. It is divided by √2 because
        // only the two fitted spots count, while association and regeneration divide by √3.
        Assert.Equal(MathF.Sqrt(0.5f) / MathF.Sqrt(2), drug.PKDSE, 5);
        accessor.Dispose();
    }

    [Fact]
    public void WordReportHasTheFrameSectionsInOrderWithTheirContent()
    {
        var path = Path.Combine(dir, "report.docx");
        var report = new ExperimentReport(path, "");
        report.Body.PrependChild(new ParagraphStyled("Analysis Report (Autogenerated)", "Title"));
        // Each pair is a key and a heading. A null heading adds no styled paragraph, and
        // underscored keys come out as Heading2 under their prefix's Heading1, as the expected
        // list below checks.
        report.CreateDocFrame(("Summaries", "Experiment Summaries"), ("Summaries_Setups", null), ("Summaries_Signals", "Summary of Response Signals"),
            ("Setups", "Experiment Setups"), ("Setups_Basics", null), ("Setups_Slide", "Sensor Slide Info"), ("Setups_Array", "Microarray Info"),
            ("Setups_Analytes", "Analytes Info"), ("Details", "Result Details"), ("Appendix", "Appendix"), ("Figures", "Figures"));
        // Indexing by key gives the section's end mark, so InsertBeforeSelf appends content at the
        // end of that section.
        report["Summaries_Setups"].InsertBeforeSelf(new Paragraph(new Run(new Text("This autogenerated report describes run 7."))));
        report["Setups_Basics"].InsertBeforeSelf(TableStyled.Create(("Experiment Name", "Run 7"), ("User Name", "Ann")));
        report["Setups_Slide"].InsertBeforeSelf(TableStyled.Create(("Sensor Slide ID", "S-12")));
        // The Mat is disposed right after its image part is added.
        using (var spotMap = new Mat(40, 40, MatType.CV_8UC3, Scalar.White))
            report["Setups_Array"].InsertBeforeSelf(report.MDP.AddImagePart(spotMap).ToParagraph(4000000, 4000000));
        var table = TableStyled.CreateWithHeader("Name", "Replication");
        table.WriteRow("DrugA", "2");
        // Inserted before the same mark after the picture, the table follows it.
        report["Setups_Array"].InsertBeforeSelf(table);
        // This paragraph must end up as the body's last child, checked below.
        report.插入段落("The end.");
        // Disposing writes the package, so the file can be reopened read-only.
        report.Dispose();

        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart.Document.Body;
        // Only paragraphs styled Title or Heading* are kept, so sections with a null heading
        // contribute nothing here.
        var styled = body.Elements<Paragraph>().Select(p => (p.ParagraphProperties?.ParagraphStyleId?.Val?.Value, p.InnerText)).Where(p => p.Value == "Title" || p.Value?.StartsWith("Heading") == true).ToArray();
        Assert.Equal(new (string, string)[] { ("Title", "Analysis Report (Autogenerated)"), ("Heading1", "Experiment Summaries"), ("Heading2", "Summary of Response Signals"),
            ("Heading1", "Experiment Setups"), ("Heading2", "Sensor Slide Info"), ("Heading2", "Microarray Info"), ("Heading2", "Analytes Info"),
            ("Heading1", "Result Details"), ("Heading1", "Appendix"), ("Heading1", "Figures") }, styled);

        // Content put before a section's end mark lies between its heading and the next one.
        var children = body.ChildElements.ToList();
        int At(Func<DocumentFormat.OpenXml.OpenXmlElement, bool> match) => children.FindIndex(e => match(e));
        int Heading(string text) => At(e => e is Paragraph && e.InnerText == text);
        // InRange includes its ends; content is expected between a heading's index and the next
        // heading's.
        Assert.InRange(At(e => e.InnerText.StartsWith("This autogenerated")), Heading("Experiment Summaries"), Heading("Summary of Response Signals"));
        Assert.InRange(At(e => e is Table && e.InnerText.Contains("Run 7")), Heading("Experiment Setups"), Heading("Sensor Slide Info"));
        Assert.InRange(At(e => e is Table && e.InnerText.Contains("S-12")), Heading("Sensor Slide Info"), Heading("Microarray Info"));
        var picture = At(e => e.Descendants<Drawing>().Any());
        Assert.InRange(picture, Heading("Microarray Info"), At(e => e is Table && e.InnerText.Contains("DrugA")));
        Assert.InRange(At(e => e is Table && e.InnerText.Contains("DrugA")), picture, Heading("Analytes Info"));
        Assert.Equal(children.Count - 1, Heading("The end."));

        // The blip's embed id resolves to the image part, which must hold PNG data.
        var blip = children[picture].Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Single();
        Assert.Equal("image/png", doc.MainDocumentPart.GetPartById(blip.Embed).ContentType);
        var styles = doc.MainDocumentPart.StyleDefinitionsPart.Styles.Elements<Style>().Select(st => st.StyleId.Value).ToHashSet();
        // Every style a paragraph refers to must be defined in the styles part.
        Assert.All(body.Descendants<ParagraphStyleId>(), id => Assert.Contains(id.Val.Value, styles));
        // The document carries exactly one custom property, _MarkAsFinal.
        Assert.Equal("_MarkAsFinal", doc.CustomFilePropertiesPart.Properties.Elements<DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty>().Single().Name);
        // TableStyled writes tables without tblPr/tblGrid, which the schema asks for (reported,
        // left as it is); everything else must validate.
        var errors = new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(doc).Where(e => e.Path?.XPath?.Contains("/w:tbl[") != true);
        Assert.Empty(errors.Select(e => e.Description));
    }

    [Fact]
    public void EachPictureOfAWordReportHasItsOwnDrawingId()
    {
        var path = Path.Combine(dir, "pictures.docx");
        var report = new ExperimentReport(path, "");
        using (var spotMap = new Mat(40, 40, MatType.CV_8UC3, Scalar.White))
        {
            // The same Mat is added twice as two separate image parts and paragraphs.
            report.Body.AppendChild(report.MDP.AddImagePart(spotMap).ToParagraph());
            report.Body.AppendChild(report.MDP.AddImagePart(spotMap).ToParagraph());
        }
        report.Dispose();

        using var doc = WordprocessingDocument.Open(path, false);
        var ids = doc.MainDocumentPart.Document.Body.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>().Select(p => p.Id.Value).ToArray();
        // The two pictures' DocProperties ids must differ.
        Assert.Equal(2, ids.Distinct().Count());
    }

    [Fact]
    public void DataSheetsWorkbookHasItsSheetsHeadersAndValues()
    {
        var path = Path.Combine(dir, "data.xlsx");
        var setups = new Dictionary<ExperimentSetupEntry, string>();
        // Initialize fills the dictionary with every setup entry, so the autofilter below spans
        // setups.Count data rows under the row-2 header.
        ExperimentSetupEntryExtensions.Initialize(setups);
        setups[(ExperimentSetupEntry)"ExperimentName"] = "Run 7";
        // Disposing the sheets writes the workbook before it is reopened.
        using (var sheets = new ExperimentDataSheets(path))
        {
            var info = sheets.CreatSheet("Info");
            var analytes = sheets.CreatSheet("Analytes");
            var responses = sheets.CreatSheet("Responses");
            info.AppendMergedRow("Experiment Setup Infomation");
            info.FillData(setups, ("Group", s => s.Key.Group), ("Name", s => s.Key.Name), ("Value", s => s.Value), ("Description", s => s.Key.Description));
            analytes.AppendMergedRow("Flowphase Analytes");
            analytes.FillData(new List<SampleFlowPhase> { Injection() });
            responses.AppendMergedRow("Sample Spot Info");
            // Spans are counted in columns: 4 gives A2:D2, and the next 2 give E2:F2.
            responses.AppendMultiMergedCells(("Spot Basic Info", 4), ("Analyte 100.0nM", 2));
            responses.AppendColumnHeaderRow("Spot Name", "Row", "Column", "Valid", "Filter Passed", "Assosiation Value");
            // The filter is enabled with the header on row 3, so with two data rows it covers
            // A3:F5.
            responses.FilterEnabled = true;
            // The NaN value is written as an empty cell.
            responses.AppendRow("DrugA", 2, 1, true, false, double.NaN);
            responses.AppendRow("DrugB", 2, 3, true, true, 1.25);
        }

        using var doc = SpreadsheetDocument.Open(path, false);
        var workbook = doc.WorkbookPart;
        var sheetsInOrder = workbook.Workbook.Sheets.Elements<S.Sheet>().ToList();
        Assert.Equal(new[] { "Info", "Analytes", "Responses" }, sheetsInOrder.Select(s => s.Name.Value));
        S.Worksheet Sheet(string name) => ((WorksheetPart)workbook.GetPartById(sheetsInOrder.Single(s => s.Name == name).Id)).Worksheet;
        // A cell without a CellValue reads as null.
        string[] Row(S.Worksheet sheet, uint index) => sheet.Descendants<S.Row>().Single(r => r.RowIndex == index).Elements<S.Cell>().Select(c => c.CellValue?.Text).ToArray();
        string[] Merges(S.Worksheet sheet) => sheet.Descendants<S.MergeCell>().Select(m => m.Reference.Value).ToArray();

        var infoSheet = Sheet("Info");
        Assert.Equal("Experiment Setup Infomation", Row(infoSheet, 1)[0]);
        Assert.Equal(new[] { "Group", "Name", "Value", "Description" }, Row(infoSheet, 2));
        Assert.Contains(infoSheet.Descendants<S.Row>(), r => r.Elements<S.Cell>().ElementAtOrDefault(2)?.CellValue?.Text == "Run 7");
        Assert.Equal(new[] { "A1:D1" }, Merges(infoSheet));
        // Row 1 is the title, row 2 the header and rows 3 to Count + 2 the entries.
        Assert.Equal($"A2:D{setups.Count + 2}", infoSheet.Descendants<S.AutoFilter>().Single().Reference.Value);

        // Phases are reported by their ReportColumn order: name, concentration, then the times.
        var analytesSheet = Sheet("Analytes");
        Assert.Equal(new[] { "Name", "ConcentrationWithUnit", "TBase", "TStart", "T1", "T2", "TPeak", "T3", "T4", "TEnd", "TFin", "TReBase" }, Row(analytesSheet, 2).Take(12));
        // TStart, TEnd, TFin and TReBase read 40, 400, 560 and 640: the constructor's 140, 500,
        // 660 and 740 less T0 = 100.
        Assert.Equal(new[] { "Analyte", "100.0nM", "100", "40", "72", "184", "200", "220", "360", "400", "560", "640" }, Row(analytesSheet, 3).Take(12));

        var responsesSheet = Sheet("Responses");
        Assert.Equal(new[] { "A1:F1", "A2:D2", "E2:F2" }, Merges(responsesSheet));
        Assert.Equal("A3:F5", responsesSheet.Descendants<S.AutoFilter>().Single().Reference.Value);
        Assert.Equal(new[] { "DrugA", "2", "1" }, Row(responsesSheet, 4).Take(3));
        // Flags are boolean cells (the OpenXml 2.20 CellValue writes them as "true"/"false"); NaN stays empty.
        var flags = responsesSheet.Descendants<S.Row>().Single(r => r.RowIndex == 4).Elements<S.Cell>().Skip(3).Take(2).ToArray();
        Assert.All(flags, c => Assert.Equal(S.CellValues.Boolean, c.DataType.Value));
        // Either boolean encoding is accepted: "1" or "true".
        Assert.Equal(new[] { true, false }, flags.Select(c => c.CellValue.Text is "1" or "true"));
        // The NaN cell has no value, so its text is null.
        Assert.Null(Row(responsesSheet, 4)[5]);
        Assert.Equal("1.25", Row(responsesSheet, 5)[5]);
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(doc).Select(e => e.Description));
    }

    [Fact]
    public void GalPlatesAndNamesImportsMapNamesToTheirSpots()
    {
        // Two blocks side by side, each 2 rows x 3 columns; each spot's ID is the plate well it
        // was printed from, e.g. block 2, column 1, row 2 is well 1B4 at array cell [1, 3].
        var gal = new StringBuilder("ATF\t1.0\n9\t5\n\"Type=GenePix ArrayList V1.0\"\n\"Supplier=Arrayjet Ltd\"\n\"BlockType=x\"\n\"Comment=\"\n");
        // Block lines give x and y origin, spot diameter, column count and spacing, then row count
        // and spacing. Block 2 starts at 1000 + 3 · 150 = 1450, so the blocks abut and give six
        // evenly spaced columns.
        gal.Append("\"BlockCount=2\"\n\"BlockType=0\"\n\"Block1= 1000, 2000, 90, 3, 150, 2, 150\"\n\"Block2= 1450, 2000, 90, 3, 150, 2, 150\"\n");
        gal.Append("Block\tColumn\tRow\tID\tName\n");
        // Blocks are written in reverse, so the parser must place spots by block, column and row,
        // not by line order.
        for (int block = 2; block >= 1; block--)
            for (int row = 1; row <= 2; row++)
                for (int col = 1; col <= 3; col++)
                    gal.Append($"{block}\t{col}\t{row}\t1{(char)('A' + row - 1)}{(block - 1) * 3 + col}\tx\n");
        var galPath = Path.Combine(dir, "array.gal");
        File.WriteAllText(galPath, gal.ToString());

        var layout = new GalFileDiscription(new StreamReader(galPath));

        Assert.Equal((2, 6), (layout.NRowOverall, layout.NColOverall));
        Assert.Equal(new[] { 1000.0, 1150, 1300, 1450, 1600, 1750 }, layout.Cols);
        Assert.Equal(new[] { 2000.0, 2150 }, layout.Rows);
        Assert.Equal("1A1", layout.ArrayToPlatePosition[0, 0]);
        // Cell [1, 3] is row 2 of the array and its fourth column, the first column of block 2.
        Assert.Equal("1B4", layout.ArrayToPlatePosition[1, 3]);
        Assert.Equal("1A6", layout.ArrayToPlatePosition[0, 5]);

        // A plate map names wells by plate, row letter and column; a line with an empty first
        // field starts the next plate.
        var plates = Path.Combine(dir, "library.plates.csv");
        string PlateRow(string prefix, string sep) => string.Join(sep, Enumerable.Range(1, 24).Select(c => prefix + c));
        // Plate 1 has rows A (comma-separated) and B (tab-separated). The line of 23 commas, 24
        // empty fields, starts plate 2, giving 48 + 24 = 72 names.
        File.WriteAllLines(plates, new[] { PlateRow("CmpA", ","), PlateRow("CmpB", "\t"), new string(',', 23), PlateRow("P2A", ",") });
        var names = ArrayMapper.ReadArrayCSV(new StreamReader(plates, Encoding.UTF8));
        Assert.Equal(72, names.Count);
        Assert.Equal("CmpB4", names[layout.ArrayToPlatePosition[1, 3]]);
        // Keys are plate number, row letter and column, so plate 2 row A column 24 is "2A24".
        Assert.Equal("P2A24", names["2A24"]);
        // A row with too few fields makes the whole file fail with InvalidDataException.
        File.AppendAllText(plates, "too,few\n");
        Assert.Throws<InvalidDataException>(() => ArrayMapper.ReadArrayCSV(new StreamReader(plates, Encoding.UTF8)));

        // A name grid is read as [row][column].
        var grid = Path.Combine(dir, "grid.names.csv");
        // Fields may be separated by commas or tabs.
        File.WriteAllText(grid, "N11,N12,N13\nN21\tN22\tN23\n");
        var nameGrid = ArrayMapper.ReadNameCSV(grid);
        Assert.Equal("N23", nameGrid[1][2]);
        Assert.Equal(2, nameGrid.Count);
        // The .txt path, never written, gives null rather than throwing.
        Assert.Null(ArrayMapper.ReadNameCSV(Path.Combine(dir, "grid.names.txt")));
    }
}
