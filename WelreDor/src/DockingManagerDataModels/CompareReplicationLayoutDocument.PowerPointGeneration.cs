/*
 * Generates the comparison report by writing an embedded template presentation to disk, opening it
 * read-only, cloning it to the chosen output path and editing only that clone. Placeholder words
 * in the template's text runs are swapped for values from the export models. Template slides
 * addressed by relationship id are copied from the read-only original into the clone, once per
 * sample, group or hit. Because every copy reads the untouched original, the pattern slides keep
 * their placeholders until the end, when they are deleted from the clone so only filled copies
 * remain. Switches on the class (minimum replication, sort key, include flags) decide which
 * sections appear.
 */
using AvalonDock.Layout;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using WeltaDor;
using WeltaDor.Chemistry;
using WeltaDor.ReportGeneration;
using OpenCvSharp;
using ScottPlot;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Path = System.IO.Path;
using Paragraph = DocumentFormat.OpenXml.Drawing.Paragraph;
using Text = DocumentFormat.OpenXml.Drawing.Text;
using TableRow = DocumentFormat.OpenXml.Drawing.TableRow;
using TableCell = DocumentFormat.OpenXml.Drawing.TableCell;
using Shape = DocumentFormat.OpenXml.Presentation.Shape;
using TextBody = DocumentFormat.OpenXml.Presentation.TextBody;

namespace WelreDor.DockingManagerDataModels
{
    public partial class CompareReplicationLayoutDocument : LayoutDocument
    {

        /// <summary>
        /// Matches a sign followed by one or more zeros, capturing the sign. In "1.2E-004" it
        /// matches "-00".
        /// </summary>
        private static Regex SciNumReplaceRegex = new Regex("([+-])0+", RegexOptions.Compiled | RegexOptions.Singleline);

        #region Export PPTX

        /// <summary>
        /// Builds the report in a fixed order: target intro slides, the hit table, the Venn slide,
        /// library slides, then for each sample an intro, a hit-count summary, optional chip
        /// images, an optional structure-group table and one detail slide per hit, and finally a
        /// keys slide. Cloned slides are appended as they are made, so this order is also the slide
        /// order of the output. The url is the destination file; the clone writes it at the start
        /// and Save updates it at the end.
        /// </summary>
        private void GeneratePowerpoint(string url)
        {

            // The handle is disposed when the method returns, by any path. When it is not valid
            // nothing else runs, and the exception reaches the caller rather than a message box.
            using var progress = ProgressManager.InitProgress("Generating Powerpoint");
            if (!progress.IsValid)
            {
                throw new InvalidOperationException("Task Busy");
            }
            // Checked before any file work, so nothing is written to disk when there is no compare
            // result.
            if (SelectedCompareResult == null)
            {
                MessageBox.Show("No Compare Sample Avaliable");
                return;
            }
            // The template ships as an embedded resource. If the resource is missing, the export
            // ends with a message and nothing is written.
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WelreDor.Resources.CompareExportDemo.pptx");
            if (stream == null)
            {
                MessageBox.Show("Export Error");
                return;
            }
            // The template is written under a fixed file name in the current working directory,
            // replacing any copy left by an earlier export, and is opened from there.
            if (File.Exists("CompareExportDemo.pptx"))
            {
                File.Delete("CompareExportDemo.pptx");
            }

            using (var fileStream = File.Create("CompareExportDemo.pptx"))
            {
                stream.CopyTo(fileStream);
                fileStream.Close();
            }
            stream.Close();

            // Opened read-only, this is the source that every CloneSlidePart call copies from, so
            // its slides keep their placeholder words for the whole export.
            using var document = PresentationDocument.Open("CompareExportDemo.pptx", false);
            var models = PrepareExportData();
            // TotalValue counts every entry of every model. ProcessedValue advances once per hit
            // detail slide further down.
            progress.TotalValue = models.Select(s => s.Count).Sum();



            // Clone with isEditable set writes a full copy of the template to url and returns it
            // open for editing. All edits below go to this copy (document2 and presentationPart2),
            // never to the source.
            using var document2 = (PresentationDocument)document.Clone(url, true);
            var presentationPart = document.PresentationPart;
            Presentation presentation = presentationPart.Presentation;

            var presentationPart2 = document2.PresentationPart;
            Presentation presentation2 = presentationPart2.Presentation;

            // The first target intro slide of the copy is filled in place and is kept in the
            // output, unlike the continuation slide rId3.
            SlidePart PoteinIntroPart = (SlidePart)presentationPart2.GetPartById("rId2");
            // These three lists run parallel to models, so index i refers to the same sample in
            // each. PrtHit counts only entries replicated in at least ExportMinReplication
            // experiments: with a minimum of 2, entries whose HitCount is 1, 2 and 3 give a count
            // of 2.
            var PrtName = models.Select(it => it.SampleName).ToList();
            var PrtCount = models.Select(it => it.ComparedFrom.Count.ToString()).ToList();
            var PrtHit = models.Select(it => it.Where(x => x.HitCount >= ExportMinReplication).Count().ToString()).ToList();
            // The row count at which a hit table slide is full and a fresh copy has to be cloned.
            var HitTotal = 24;
            // Placeholders are matched against whole Text runs. A template word split across
            // several runs is therefore not recognised.
            foreach (var paragraph in PoteinIntroPart.Slide.Descendants<Paragraph>())
            {
                if (paragraph.InnerText.Contains("GenerateTime"))
                {
                    foreach (var text in paragraph.Descendants<Text>())
                    {
                        if (text.Text == "GenerateTime")
                        {
                            // Only a run whose text is exactly GenerateTime changes. The date is
                            // written as year, month and day digits with no separators.
                            text.Text = DateTime.Now.ToString("yyyyMMdd");
                        }
                    }
                }
                // The template's ProteinName paragraph is a row pattern. At most seven models are
                // listed on this slide. The first model fills the pattern paragraph itself, and
                // each further model gets a fresh copy appended at the end of the same parent text
                // body. In each row the ProteinName and AnalysisCount runs are replaced, and the
                // literal 24 in any other run becomes that model's hit count; each run is changed
                // once, so a name or count holding 24 stays as written.
                if (paragraph.InnerText.Contains("ProteinName"))
                {
                    // Copied before any edit, so later rows start from placeholder text rather
                    // than from the first model's values.
                    var VaribleParagraph = (Paragraph)paragraph.Clone();
                    for (int i = 0; i < (PrtName.Count > 7 ? 7 : PrtName.Count); i++)
                    {
                        if (i == 0)
                        {
                            foreach (var text in paragraph.Descendants<Text>())
                            {
                                if (text.Text == "ProteinName")
                                {
                                    text.Text = PrtName[i];
                                }
                                else if (text.Text == "AnalysisCount")
                                {
                                    text.Text = PrtCount[i];
                                }
                                else if (text.Text.Contains("24"))
                                {
                                    text.Text = text.Text.Replace("24", PrtHit[i].ToString());
                                }
                            }
                            // The template paragraph now holds the first model, so no copy is
                            // appended for it.
                            continue;
                        }

                        var NewVaribleParagraph = (Paragraph)VaribleParagraph.Clone();
                        foreach (var text in NewVaribleParagraph.Descendants<Text>())
                        {
                            if (text.Text == "ProteinName")
                            {
                                text.Text = PrtName[i];
                            }
                            else if (text.Text == "AnalysisCount")
                            {
                                text.Text = PrtCount[i];
                            }
                            else if (text.Text.Contains("24"))
                            {
                                text.Text = text.Text.Replace("24", PrtHit[i].ToString());
                            }
                        }
                        paragraph.Parent?.Append(NewVaribleParagraph);
                    }
                }
            }

            // Models beyond the first seven go onto copies of the continuation slide rId3, ten per
            // copy. The number of copies is (Count - 7) / 10 + 1. For 20 models that is 13 / 10 +
            // 1 = 2: the first copy (i = 0) takes models 7 to 16 and the last copy (i = 1) takes
            // models 17 to 19.
            if (PrtName.Count > 7)
            {
                for (int i = 0; i < (PrtName.Count - 7) / 10 + 1; i++)
                {
                    // Each copy is cloned from the read-only source, so it always starts with
                    // placeholder text.
                    PoteinIntroPart = PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId3"), 10, "rId3");
                    // The last copy runs only to the end of the lists. Earlier copies are filled
                    // with exactly ten rows by the loop after this block.
                    if (i == (PrtName.Count - 7) / 10)
                    {
                        foreach (var paragraph in PoteinIntroPart.Slide.Descendants<Paragraph>())
                        {
                            if (paragraph.InnerText.Contains("ProteinName"))
                            {
                                var VaribleParagraph = (Paragraph)paragraph.Clone();
                                for (int j = 7 + 10 * i; j < PrtName.Count; j++)
                                {
                                    if (j == 7 + 10 * i)
                                    {
                                        foreach (var text in paragraph.Descendants<Text>())
                                        {
                                            if (text.Text == "ProteinName")
                                            {
                                                text.Text = PrtName[j];
                                            }
                                            else if (text.Text == "AnalysisCount")
                                            {
                                                text.Text = PrtCount[j];
                                            }
                                            else if (text.Text.Contains("24"))
                                            {
                                                text.Text = text.Text.Replace("24", PrtHit[j].ToString());
                                            }
                                        }
                                        continue;
                                    }

                                    var NewVaribleParagraph = (Paragraph)VaribleParagraph.Clone();
                                    foreach (var text in NewVaribleParagraph.Descendants<Text>())
                                    {
                                        if (text.Text == "ProteinName")
                                        {
                                            text.Text = PrtName[j];
                                        }
                                        else if (text.Text == "AnalysisCount")
                                        {
                                            text.Text = PrtCount[j];
                                        }
                                        else if (text.Text.Contains("24"))
                                        {
                                            text.Text = text.Text.Replace("24", PrtHit[j].ToString());
                                        }
                                    }
                                    paragraph.Parent?.Append(NewVaribleParagraph);
                                }
                            }
                        }
                        // Skips the ten-row filling below, which on the last copy would index past
                        // the end of the lists.
                        continue;
                    }
                    foreach (var paragraph in PoteinIntroPart.Slide.Descendants<Paragraph>())
                    {
                        if (paragraph.InnerText.Contains("ProteinName"))
                        {
                            var VaribleParagraph = (Paragraph)paragraph.Clone();
                            for (int j = 7 + 10 * i; j < 7 + 10 * (i + 1); j++)
                            {
                                if (j == 7 + 10 * i)
                                {
                                    foreach (var text in paragraph.Descendants<Text>())
                                    {
                                        if (text.Text == "ProteinName")
                                        {
                                            text.Text = PrtName[j];
                                        }
                                        else if (text.Text == "AnalysisCount")
                                        {
                                            text.Text = PrtCount[j];
                                        }
                                        else if (text.Text.Contains("24"))
                                        {
                                            text.Text = text.Text.Replace("24", PrtHit[j].ToString());
                                        }
                                    }
                                    continue;
                                }

                                var NewVaribleParagraph = (Paragraph)VaribleParagraph.Clone();
                                foreach (var text in NewVaribleParagraph.Descendants<Text>())
                                {
                                    if (text.Text == "ProteinName")
                                    {
                                        text.Text = PrtName[j];
                                    }
                                    else if (text.Text == "AnalysisCount")
                                    {
                                        text.Text = PrtCount[j];
                                    }
                                    else if (text.Text.Contains("24"))
                                    {
                                        text.Text = text.Text.Replace("24", PrtHit[j].ToString());
                                    }
                                }
                                paragraph.Parent?.Append(NewVaribleParagraph);
                            }
                        }
                    }
                }
            }

            // The original continuation slide is removed from the copy only after all of its
            // copies were cloned from the source. Both the part and its slide id entry are
            // removed, so the slide list matches the remaining parts.
            presentationPart2.DeletePart("rId3");
            presentation2.SlideIdList.RemoveChild(
                presentation2.SlideIdList.ChildElements.Where(it => ((SlideId)it).RelationshipId == "rId3").FirstOrDefault());

            // The hit table slide rId5 is filled in place. Entries go to rows whose index is not a
            // multiple of 12, so each slide uses rows 1 to 11 and 13 to 23, which is 22 entries.
            // When the counter reaches HitTotal, a fresh copy of the source table slide is cloned
            // and the counter restarts at 0.
            var HitTable = ((SlidePart)presentationPart2.GetPartById("rId5")).Slide.Descendants<TableRow>().ToList();
            var HitTableCount = 0;
            foreach (var model in models)
            {
                // Marks the entry at which the next first-column merge block begins. A block ends
                // at the end of this model's hits or at the end of the current 12-row section,
                // whichever comes first.
                var CurrPartIndex = 0;
                // A model's hits are its entries with HitCount at least ExportMinReplication,
                // strongest first by median pKd or median signal as SortByKd selects. The detail
                // slides further down use the same filter and sort key.
                var modellfit = model.Where(it => it.HitCount >= ExportMinReplication).OrderByDescending(s => SortByKd ? s.PKdMedian : s.SignalMedian).ToList();
                for (int i = 0; i < modellfit.Count(); i++)
                {
                    if (HitTableCount == HitTotal)
                    {
                        HitTable = PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId5"), 7, "rId5")
                            .Slide.Descendants<TableRow>().ToList();
                        HitTableCount = 0;
                    }
                    // Skips rows 0 and 12. Because the counter restarts at 0 after a new slide is
                    // cloned, this also moves the first entry of a fresh slide to row 1.
                    if (HitTableCount % 12 == 0)
                    {
                        HitTableCount++;
                    }
                    var CurrTable = HitTable[HitTableCount].Descendants<TableCell>().ToArray();
                    // At the start of a block, the sample name goes into the first cell, whose row
                    // span covers the rest of the block. Every other row of the block marks that
                    // cell as vertically merged. For example, 15 hits starting at row 1 get a span
                    // of 11 with CurrPartIndex 11. At i = 11 the counter skips from 12 to 13, and
                    // the remaining 4 hits get a span of 4.
                    if (i == CurrPartIndex)
                    {
                        if (modellfit.Count() - i > 12 - HitTableCount % 12)
                        {
                            CurrPartIndex += 12 - HitTableCount % 12;
                            CurrTable[0].RowSpan = 12 - HitTableCount % 12;

                        }
                        else
                        {
                            CurrPartIndex += modellfit.Count() - i;
                            CurrTable[0].RowSpan = modellfit.Count() - i;
                        }
                        var VertProtNameParagraph = CurrTable[0].Descendants<Paragraph>().FirstOrDefault();
                        // Text is added only when the cell's first paragraph already holds some
                        // element from the template. Otherwise the cell stays empty.
                        if (VertProtNameParagraph != null && VertProtNameParagraph.ChildElements.Count > 0)
                        {
                            VertProtNameParagraph.AddChild(MakeTextRun(model.SampleName, -1));
                        }
                    }
                    else
                    {
                        CurrTable[0].VerticalMerge = true;
                    }

                    var ParagraphCell = CurrTable[1].Descendants<Paragraph>().FirstOrDefault();
                    if (ParagraphCell != null && ParagraphCell.ChildElements.Count > 0)
                    {
                        ParagraphCell.AddChild(MakeTextRun(modellfit[i].Name, 1000));
                    }
                    var ParagraphCell2 = CurrTable[2].Descendants<Paragraph>().FirstOrDefault();
                    var Sigvalue = modellfit[i].SignalMedian;
                    // Signal is shown with two decimals: 0.4567 becomes 0.46.
                    var Sigvalues = Sigvalue.ToString("F2");
                    if (ParagraphCell2 != null && ParagraphCell2.ChildElements.Count > 0)
                    {
                        ParagraphCell2.AddChild(MakeTextRun(Sigvalues, 1200));
                    }
                    var ParagraphCell3 = CurrTable[3].Descendants<Paragraph>().FirstOrDefault();
                    // KD is first written in one-decimal scientific notation, which .NET gives
                    // with a three-digit exponent such as 1.2e-007. SciNumReplaceRegex then
                    // rewrites that string.
                    var Kdvalues = SciNumReplaceRegex.Replace(modellfit[i].KD.ToString("e1"), "$1");
                    if (ParagraphCell3 != null && ParagraphCell3.ChildElements.Count > 0)
                    {
                        ParagraphCell3.AddChild(MakeTextRun(Kdvalues, 1200));
                    }
                    HitTableCount++;
                }
            }
            // A Venn slide is made only when VennCount is non-zero. For any count other than 3,
            // every shape whose text contains the letter b is removed from the copy before the
            // placeholders are filled.
            if (VennCount != 0)
            {
                var VennSlidePart = PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId6"), 2, "rId6");
                if (VennCount != 3)
                {
                    foreach (var oval in VennSlidePart.Slide.Descendants<Shape>().Where(it => it.InnerText.Contains('b')).ToList())
                    {
                        oval.Remove();
                    }
                }


                // Each whole-run placeholder maps to one field of VennDataOri. red, blue and green
                // take the set names. The one-letter runs take the Only counts, the two-letter
                // runs take the Except counts, and rgb takes the three-way count. Runs with any
                // other text are left as they are.
                foreach (var text in VennSlidePart.Slide.Descendants<Text>())
                {
                    switch (text.Text)
                    {
                        case "red":
                            text.Text = VennDataOri.Str1;
                            break;
                        case "rg":
                            text.Text = VennDataOri.Except0.ToString();
                            break;
                        case "rb":
                            text.Text = VennDataOri.Except2.ToString();
                            break;
                        case "gb":
                            text.Text = VennDataOri.Except1.ToString();
                            break;
                        case "blue":
                            text.Text = VennDataOri.Str0;
                            break;
                        case "b":
                            text.Text = VennDataOri.Only0.ToString();
                            break;
                        case "g":
                            text.Text = VennDataOri.Only2.ToString();
                            break;
                        case "r":
                            text.Text = VennDataOri.Only1.ToString();
                            break;
                        case "green":
                            text.Text = VennDataOri.Str2;
                            break;
                        case "rgb":
                            text.Text = VennDataOri.VennAllThree.ToString();
                            break;
                    }
                }
            }
            // Library slides are cloned from rId15 and rId16 only when IncludeLibraryInfo is set.
            // Both originals are deleted at the end either way.
            if (IncludeLibraryInfo)
            {
                var LibIn = PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId15"), 2, "rId15");
                // The five property plots are rendered at 230 by 197 pixels and passed to
                // AddLibraryInfo in this order.
                var LibInImageList = new List<Byte[]>(5)
                {
                    LibraryInfo.MolecularWeightsPlot.GetImageBytes(230, 197, ImageFormat.Png),
                    LibraryInfo.ALogPPlot.GetImageBytes(230, 197, ImageFormat.Png),
                    LibraryInfo.Hba.GetImageBytes(230, 197, ImageFormat.Png),
                    LibraryInfo.Hbd.GetImageBytes(230, 197, ImageFormat.Png),
                    LibraryInfo.RotatableBound.GetImageBytes(230, 197, ImageFormat.Png)
                };
                
                foreach (var text in LibIn.Slide.Descendants<Text>())
                {
                    switch (text.Text)
                    {
                        case "name":
                            text.Text = "[Please enter a name for the library]";
                            break;
                        // Counts distinct sample names across every spot group of every
                        // experiment, so a sample that appears in several groups or experiments is
                        // counted once.
                        case "total":
                            var TotalLibMoleculeList = new List<SampleSpotDisplayModel>();
                            foreach (var mod in Experiments)
                            {
                                foreach (var group in mod.SampleSpotGroups)
                                {
                                    TotalLibMoleculeList.AddRange(group);
                                }
                            }
                            text.Text = $"{TotalLibMoleculeList.Select(it => it.Name).Distinct().Count()} Samples In Total";
                            break;
                        case "actual":
                            text.Text = $"{LibraryInfo.Count} Structure Info";
                            break;
                    }
                }

                PowerPointTools.AddLibraryInfo(LibIn,LibInImageList);
                var LibInComp = PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId16"), 2, "rId16");
                // The axis limits of the three pie plots are reset with AutoScale before they are
                // rendered as 660 by 660 images for the composition slide.
                LibraryInfo.PieTargets.Axes.AutoScale(false, false);
                LibraryInfo.PiePathways.Axes.AutoScale(false, false);
                LibraryInfo.PieIndications.Axes.AutoScale(false, false);

                var LibInCompImageList = new List<Byte[]>(3)
                {
                    LibraryInfo.PieTargets.GetImageBytes(660,660,ImageFormat.Png),
                    LibraryInfo.PiePathways.GetImageBytes(660,660,ImageFormat.Png),
                    LibraryInfo.PieIndications.GetImageBytes(660,660,ImageFormat.Png)
                };
                PowerPointTools.AddComposition(LibInComp, LibInCompImageList);
            }

            // Holds the latest continuation slide of a hit-count summary. It stays null until a
            // summary overflows, and it is declared outside the loop, so it carries over between
            // samples.
            SlidePart? HitInfoPart = null;
            foreach (var model in models)
            {
                // A sample with no entry reaching ExportMinReplication gets none of the per-sample
                // slides below.
                if (model.Where(it => it.HitCount >= ExportMinReplication).Count() == 0 )
                {
                    continue;
                }
                // Each sample starts with a copy of the intro slide rId10, whose Name run becomes
                // the sample name.
                var SampleIntroPart = PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId10"), 2, "rId10");
                //create the slide sample name intro part
                foreach (var paragraph in SampleIntroPart.Slide.Descendants<Paragraph>())
                {
                    if (paragraph.InnerText.Contains("Name"))
                    {
                        foreach (var text in paragraph.Descendants<Text>())
                        {
                            if (text.Text == "Name")
                            {
                                text.Text = model.SampleName;
                            }
                        }
                    }
                }

                //start create the hit count summary
                var HitCountSummaryPart = PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId7"), 2, "rId7");
                // Index counts the summary lines used on the current slide, starting at 1. When it
                // exceeds 13 before an experiment is written, a continuation slide rId8 is cloned
                // and Index resets to 1.
                var Index = 1;
                foreach (var paragraph in HitCountSummaryPart.Slide.Descendants<Paragraph>())
                {
                    if (paragraph.InnerText.Contains("Name"))
                    {
                        foreach (var text in paragraph.Descendants<Text>())
                        {
                            if (text.Text == "Name")
                            {
                                text.Text = model.SampleName;
                            }
                        }
                    }
                    // A SubName paragraph also passes the Name check above, but that check changes
                    // only runs equal to Name. TotalHitCount counts entries with HitCount at least
                    // ExportMinReplication.
                    if (paragraph.InnerText.Contains("SubName"))
                    {
                        Index++;
                        foreach (var text in paragraph.Descendants<Text>())
                        {
                            if (text.Text == "SubName")
                            {
                                text.Text = model.SampleName;
                            }
                            if (text.Text == "TotalHitCount")
                            {
                                text.Text = model.Where(s => s.HitCount >= ExportMinReplication).Count().ToString();
                            }
                        }
                    }
                    // Writes one line per exact replication level, from ExportMinReplication up to
                    // the number of compared experiments. With 4 experiments and a minimum of 2,
                    // the loop runs 3 times and writes the counts of entries with HitCount 2, 3
                    // and 4, labelled 2/4, 3/4 and 4/4. Each new line is inserted after the
                    // previous one, so the levels run in ascending order.
                    if (paragraph.InnerText.Contains("PartHitCount"))
                    {
                        var ClonedSubParagraph = (Paragraph)paragraph.Clone();

                        var CurrentInsertParagraph = paragraph;
                        for (int i = 0; i < model.ComparedFrom.Count - ExportMinReplication + 1; i++)
                        {
                            Index++;
                            if (i == 0)
                            {
                                foreach (var text in paragraph.Descendants<Text>())
                                {
                                    if (text.Text == "PartHitCount")
                                    {
                                        text.Text = model.Where(s => s.HitCount == i + ExportMinReplication).Count().ToString();
                                    }
                                    if (text.Text == "ExperimentCount")
                                    {
                                        text.Text = $"{i + ExportMinReplication}/{model.ComparedFrom.Count}";
                                    }
                                }
                            }
                            else
                            {
                                var NewSubParagraph = (Paragraph)ClonedSubParagraph.Clone();
                                foreach (var text in NewSubParagraph.Descendants<Text>())
                                {
                                    if (text.Text == "PartHitCount")
                                    {
                                        text.Text = model.Where(s => s.HitCount == i + ExportMinReplication).Count().ToString();
                                    }
                                    if (text.Text == "ExperimentCount")
                                    {
                                        text.Text = $"{i + ExportMinReplication}/{model.ComparedFrom.Count}";
                                    }
                                }
                                paragraph.Parent?.InsertAfter(NewSubParagraph, CurrentInsertParagraph);
                                CurrentInsertParagraph = NewSubParagraph;
                            }
                        }
                    }
                    // Writes one flow-phase line and one file-path line per compared experiment.
                    // The first experiment fills the StartC paragraph and the existing filePath
                    // paragraph in place. Each later experiment inserts a copy of both patterns
                    // after the last inserted paragraph, and both patterns are copied before any
                    // edit.
                    if (paragraph.InnerText.Contains("StartC"))
                    {
                        Index++;
                        var ClonedSubParagraph = (Paragraph)paragraph.Clone();

                        var CurrentInsertParagraph = paragraph;

                        // First() needs a paragraph containing filePath in the same text body as
                        // the StartC paragraph, so the template must keep the two together.
                        var ClonedFilePathParagraph = (Paragraph)paragraph.Parent.ChildElements.Where(it => it.InnerText.Contains("filePath")).First().Clone();
                        for (int i = 0; i < model.ComparedFrom.Count; i++)
                        {

                            // Once the slide is full, a continuation slide is cloned. Clearing
                            // CurrentInsertParagraph makes the next line go into that slide's
                            // first empty text body instead of the old slide.
                            if (Index > 13)
                            {
                                HitInfoPart = PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId8"), 5, "rId8");
                                Index = 1;
                                CurrentInsertParagraph = null;
                            }
                            if (i == 0)
                            {
                                var firstTimeInBlock = true;
                                foreach (var text in paragraph.Descendants<Text>())
                                {
                                    // Each experiment's phases are summarised as a range. StartC
                                    // is the lowest concentration and EndC the highest, and EndC
                                    // is blanked when there is only one phase. The list is
                                    // re-sorted before each lookup, so the order of runs in the
                                    // template does not affect these values. If the phases are
                                    // null or empty, all these runs are left untouched.
                                    var FlowPhaseList = model.ComparedFrom[i].Item2;
                                    if (FlowPhaseList != null && FlowPhaseList.Any())
                                    {
                                        if (text.Text == "StartC")
                                        {
                                            FlowPhaseList = FlowPhaseList.OrderBy(it => it.Concentration).ToList();
                                            text.Text = FlowPhaseList.First().ConcentrationWithUnit;
                                        }
                                        // With a single phase, only the first run containing an en
                                        // dash loses its dash, so a single value shows instead of
                                        // a range.
                                        if (text.Text.Contains("–"))
                                        {
                                            if (FlowPhaseList.Count == 1 & firstTimeInBlock)
                                            {
                                                text.Text = text.Text.Replace("–", "");
                                            }
                                            firstTimeInBlock = false;
                                        }
                                        if (text.Text == "EndC")
                                        {
                                            FlowPhaseList = FlowPhaseList.OrderByDescending(it => it.Concentration).ToList();
                                            text.Text = FlowPhaseList.First().ConcentrationWithUnit;
                                            if (FlowPhaseList.Count == 1)
                                            {
                                                text.Text = "";
                                            }
                                        }
                                        if (text.Text == "PhaseCount")
                                        {
                                            text.Text = FlowPhaseList.Count.ToString();
                                        }
                                        // StartTime is TBase of the phase with the earliest
                                        // TStart. For phases with TStart 10 and 40 and TBase 30
                                        // and 60, it reads 30sec.
                                        if (text.Text == "StartTime")
                                        {
                                            FlowPhaseList = FlowPhaseList.OrderBy(it => it.TStart).ToList();
                                            text.Text = $"{FlowPhaseList.First().TBase}sec";
                                        }
                                        // EndTime is TBase plus TReBase of the phase with the
                                        // largest T0. For TBase 60 and TReBase 120, it reads
                                        // 180sec.
                                        if (text.Text == "EndTime")
                                        {
                                            FlowPhaseList = FlowPhaseList.OrderByDescending(it => it.T0).ToList();
                                            text.Text = $"{FlowPhaseList.First().TBase + FlowPhaseList.First().TReBase}sec";
                                        }
                                    }
                                }
                                var NewFilePathParagraph = (Paragraph)paragraph.Parent.ChildElements.Where(it => it.InnerText.Contains("filePath")).First();
                                foreach (var text in NewFilePathParagraph.Descendants<Text>())
                                {
                                    if (text.Text == "filePath")
                                    {
                                        // The file name is written here only when IncludeFileName
                                        // is set; otherwise the run is emptied.
                                        text.Text = IncludeFileName ? model.ComparedFrom[i].Item1.FileName : "";
                                    }
                                }
                                CurrentInsertParagraph = NewFilePathParagraph;
                            }
                            else
                            {
                                var NewSubParagraph = (Paragraph)ClonedSubParagraph.Clone();
                                var firstTimeInBlock = true;
                                foreach (var text in NewSubParagraph.Descendants<Text>())
                                {
                                    var FlowPhaseList = model.ComparedFrom[i].Item2;
                                    if (FlowPhaseList != null && FlowPhaseList.Any())
                                    {

                                        if (text.Text == "StartC")
                                        {
                                            FlowPhaseList = FlowPhaseList.OrderBy(it => it.Concentration).ToList();
                                            text.Text = FlowPhaseList.First().ConcentrationWithUnit;
                                        }
                                        if (text.Text.Contains("–"))
                                        {
                                            if (FlowPhaseList.Count == 1 & firstTimeInBlock)
                                            {
                                                text.Text = text.Text.Replace("–", "");
                                            }
                                            firstTimeInBlock = false;
                                        }
                                        if (text.Text == "EndC")
                                        {
                                            FlowPhaseList = FlowPhaseList.OrderByDescending(it => it.Concentration).ToList();
                                            text.Text = FlowPhaseList.First().ConcentrationWithUnit;
                                            if (FlowPhaseList.Count == 1)
                                            {
                                                text.Text = "";
                                            }
                                        }
                                        if (text.Text == "PhaseCount")
                                        {
                                            text.Text = FlowPhaseList.Count.ToString();
                                        }
                                        if (text.Text == "StartTime")
                                        {
                                            FlowPhaseList = FlowPhaseList.OrderBy(it => it.TStart).ToList();
                                            text.Text = $"{FlowPhaseList.First().TBase}sec";
                                        }
                                        if (text.Text == "EndTime")
                                        {
                                            FlowPhaseList = FlowPhaseList.OrderByDescending(it => it.T0).ToList();
                                            text.Text = $"{FlowPhaseList.First().TBase + FlowPhaseList.First().TReBase}sec";
                                        }
                                    }
                                }
                                // After a continuation slide is cloned, the first new line is
                                // placed in that slide's first text body with empty inner text,
                                // and it becomes the insertion point for the following paragraphs.
                                if (CurrentInsertParagraph == null && HitInfoPart != null)
                                {
                                    HitInfoPart.Slide.Descendants<TextBody>().Where(it => it.InnerText == "").First().AddChild(NewSubParagraph, true);
                                    CurrentInsertParagraph = NewSubParagraph;
                                }
                                else
                                {
                                    CurrentInsertParagraph.Parent?.InsertAfter(NewSubParagraph, CurrentInsertParagraph);
                                    CurrentInsertParagraph = NewSubParagraph;
                                }
                                var NewFilePathParagraph = (Paragraph)ClonedFilePathParagraph.Clone();

                                foreach (var text in NewFilePathParagraph.Descendants<Text>())
                                {
                                    if (text.Text == "filePath")
                                    {
                                        text.Text = IncludeFileName ? model.ComparedFrom[i].Item1.FileName : "";
                                    }
                                }
                                // The file-path copy goes directly after the flow-phase line just
                                // inserted and becomes the insertion point for the next
                                // experiment.
                                CurrentInsertParagraph?.Parent?.InsertAfter(NewFilePathParagraph, CurrentInsertParagraph);
                                Index++;
                                CurrentInsertParagraph = NewFilePathParagraph;
                            }
                        }
                    }
                }

                //create the chip image
                if (IncludeChipImages)
                {
                    // Numbers this sample's chip image slides 1, 2, 3 and so on through the Index
                    // placeholder.
                    var ImageIndex = 0;

                    for (int i = 0; i < model.ComparedFrom.Count; i++)
                    {
                        var SampleImageIntroPart = PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId9"), 2, "rId9");
                        var currentmodel = model.ComparedFrom[i].Item1;
                        var currspots = currentmodel.GetSampleSpots();
                        // Every chip image is drawn on a 2840 by 2840 pixel canvas. The reference
                        // image is resized to it, or a blank 3-channel canvas of that size is used
                        // when no reference image exists. Spot positions are stored as ratios and
                        // are scaled by the same size.
                        var wholeImageSize = 2840;
                        var Accessor = currentmodel?.GetDataAccessor();
                        var ImageBaseData = Accessor?.LowQualityReferenceImage?.Clone() ?? new Mat(wholeImageSize, wholeImageSize, MatType.CV_8UC3);
                        var Dest = new Mat();
                        Cv2.Resize(ImageBaseData, Dest, new OpenCvSharp.Size(wholeImageSize, wholeImageSize),0,0,OpenCvSharp.InterpolationFlags.Linear);
                        var BaseImageBytes = new byte[Dest.Total() * 3];
                        // Encoded before the spot circles are drawn, so the slide receives one
                        // plain and one annotated version of the same picture.
                        Cv2.ImEncode(".png", Dest, out BaseImageBytes);

                        double YMin = 0;
                        double YMax = 0;

                        foreach (var item in currspots)
                        {
                            // RatioPositionX 0.25, RatioPositionY 0.5 and RatioRadius 0.01 give a
                            // circle centred at (710, 1420) with radius 28, after truncation of
                            // 28.4 to int.
                            var CenterX = (item.RatioPositionX) * wholeImageSize;
                            var CenterY = (item.RatioPositionY) * wholeImageSize;
                            var CircleRadius = (item.RatioRadius) * wholeImageSize;
                            if (CenterY > YMin)
                            {
                                YMin = CenterY;
                            }

                            if (CenterY > YMax)
                            {
                                YMax = CenterY;
                            }

                            Dest.Circle((int)CenterX, (int)CenterY, (int)CircleRadius, Scalar.WhiteSmoke,1);
                        }


                        var WholeimageBytes = new byte[Dest.Total() * 3];
                        Cv2.ImEncode(".png", Dest, out WholeimageBytes);

                        var ImageBytso = new List<byte[]>();
                        // Produces one image per flow phase, in ascending concentration order, and
                        // none when the phases are null. Without a video, an empty byte array is
                        // added, so the list still has one entry per phase.
                        foreach (var info in model.ComparedFrom[i].Item2?.OrderBy(it => it.Concentration) ?? Enumerable.Empty<SampleFlowPhase>())
                        {
                            byte[] ImageBytes;
                            if (Accessor?.LowQualityVideo == null)
                            {
                                ImageBytes = Array.Empty<byte>();
                            }
                            else
                            {
                                // The frame index is the phase time divided by FPS times 15. For
                                // example, T0 plus TStart of 300 with FPS 2 gives frame 300 / 30 =
                                // 10.
                                var FloPhaseStart = (info.T0 + info.TStart) / (Accessor.FPS * 15);
                                var FlowPhasePeak = (info.T0 + info.TPeak) / (Accessor.FPS * 15);
                                using var BaseMat = Accessor.LowQualityVideo[FloPhaseStart];
                                using var PeakMat = Accessor.LowQualityVideo[FlowPhasePeak];

                                Mat ContrastEndImage;
                                // The peak frame is contrasted against the start frame with a
                                // factor of 8, and the label drawn on the result repeats that
                                // factor after the concentration.
                                ContrastEndImage = ContrastiveView.Compute(PeakMat, BaseMat, 8);
                                Cv2.PutText(ContrastEndImage, $"{info.ConcentrationWithUnit} x{8}", new OpenCvSharp.Point(10, ContrastEndImage.Width - 10), HersheyFonts.HersheySimplex, 1, Scalar.White);

                                ImageBytes = new byte[ContrastEndImage.Total() * 3];
                                Cv2.ImEncode(".png", ContrastEndImage, out ImageBytes);
                            }
                            ImageBytso.Add(ImageBytes);
                        }


                        // AddCompareVideo receives the plain image, the annotated image and the
                        // per-phase images, in that order.
                        PowerPointTools.AddCompareVideo(SampleImageIntroPart, BaseImageBytes, WholeimageBytes, ImageBytso);

                        // The chip slide repeats this experiment's flow-phase summary and adds its
                        // file name, when IncludeFileName is set, and its running Index.
                        foreach (var paragraph in SampleImageIntroPart.Slide.Descendants<Paragraph>())
                        {
                            if (paragraph.InnerText.Contains("StartC"))
                            {
                                var firstTimeInBlock = true;
                                foreach (var text in paragraph.Descendants<Text>())
                                {
                                    var FlowPhaseList = model.ComparedFrom[i].Item2;
                                    if (FlowPhaseList != null && FlowPhaseList.Any())
                                    {
                                        if (text.Text == "StartC")
                                        {
                                            FlowPhaseList = FlowPhaseList.OrderBy(it => it.Concentration).ToList();
                                            text.Text = FlowPhaseList.First().ConcentrationWithUnit;
                                        }
                                        if (text.Text.Contains("–"))
                                        {
                                            if (FlowPhaseList.Count == 1 & firstTimeInBlock)
                                            {
                                                text.Text = text.Text.Replace("–", "");
                                            }
                                            firstTimeInBlock = false;
                                        }
                                        if (text.Text == "EndC")
                                        {
                                            FlowPhaseList = FlowPhaseList.OrderByDescending(it => it.Concentration).ToList();
                                            text.Text = FlowPhaseList.First().ConcentrationWithUnit;
                                            if (FlowPhaseList.Count == 1)
                                            {
                                                text.Text = "";
                                            }
                                        }
                                        if (text.Text == "PhaseCount")
                                        {
                                            text.Text = FlowPhaseList.Count.ToString();
                                        }
                                        if (text.Text == "StartTime")
                                        {
                                            FlowPhaseList = FlowPhaseList.OrderBy(it => it.TStart).ToList();
                                            text.Text = $"{FlowPhaseList.First().TBase}sec";
                                        }
                                        if (text.Text == "EndTime")
                                        {
                                            FlowPhaseList = FlowPhaseList.OrderByDescending(it => it.T0).ToList();
                                            text.Text = $"{FlowPhaseList.First().TBase + FlowPhaseList.First().TReBase}sec";
                                        }
                                    }
                                }

                            }
                            if (paragraph.InnerText.Contains("filePath"))
                            {
                                foreach (var text in paragraph.Descendants<Text>())
                                {
                                    if (text.Text == "filePath")
                                    {
                                        text.Text = IncludeFileName ? model.ComparedFrom[i].Item1.FileName : "";
                                    }
                                }
                            }
                            if (paragraph.InnerText.Contains("Index"))
                            {
                                foreach (var text in paragraph.Descendants<Text>())
                                {
                                    if (text.Text == "Index")
                                    {
                                        text.Text = (++ImageIndex).ToString();
                                    }
                                }
                            }
                        }
                    }
                }

                // Entries that reach ExportMinReplication with a non-negative UserMarkRating are
                // grouped. Entries rated zero are grouped by StructureGroup, or all together under
                // Default when IgnorStructureGroups is set. Positively rated entries share a null
                // key, and negatively rated entries do not appear in this section.
                var list = model.Where(it => it.HitCount >= ExportMinReplication && it.UserMarkRating >= 0).GroupBy(
                                it => it.UserMarkRating <= 0 ? (IgnorStructureGroups ? "Default" : it.StructureGroup) : null).ToList();
                // Named groups sort before the null group. Among named groups, Default comes
                // first, No Structure/Error comes last, and the rest are ordered by string
                // comparison of their keys.
                list.Sort((x, y) =>
                {

                    if (x.Key is null)
                    {
                        if (y.Key is null)
                        {
                            var maxx = x.Select(s => s.UserMarkRating).Max();
                            return maxx.CompareTo(y.Select(s => s.UserMarkRating).Max());
                        }
                        else
                        {
                            return 1;
                        }
                    }
                    if (y.Key is null) return -1;
                    if (x.Key == y.Key) return 0;
                    if (x.Key == "Default") return -1;
                    if (y.Key == "Default") return 1;
                    if (x.Key == "No Structure/Error") return 1;
                    if (y.Key == "No Structure/Error") return -1;
                    return x.Key.CompareTo(y.Key);
                });


                // The group summary table is made only when there is more than one group, and only
                // named groups get rows: the key in the first cell and the group size in the
                // second. Another copy of the table slide is cloned each time Counter % 11 returns
                // to 1 after the first row.
                if (list.Count > 1)
                {
                    var TableSlide = PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId17"), 2, "rId17");
                    var RowList = TableSlide.Slide.Descendants<TableRow>().ToArray();
                    int Counter = 1;
                    foreach (var group in list)
                    {
                        if (group.Key != null)
                        {
                            if(Counter % 11 == 1 && Counter != 1) RowList = PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId17"), 2, "rId17")!.Slide.Descendants<TableRow>().ToArray();
                            var CurrentRow = RowList[(Counter - 1) % 11];
                            var CellList = CurrentRow.Descendants<TableCell>().ToArray();

                            CellList[0].Descendants<Paragraph>().FirstOrDefault()?.AddChild(MakeTextRun(group.Key, 1600));
                            var CellTwoParagraph = CellList[1].Descendants<Paragraph>().FirstOrDefault();
                            CellTwoParagraph?.AddChild(MakeTextRun(group.Count().ToString(), 1600));
                            Counter++;
                        }
                    }
                }

                // Detail slides follow group by group in sorted order. With more than one group,
                // each group is preceded by a copy of the intro slide titled with the group key,
                // or Custom Rated Samples for the null key.
                foreach (var group in list)
                {
                    if (list.Count > 1)
                    {
                        foreach (var paragraph in PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId10"), 2, "rId10").Slide.Descendants<Paragraph>())
                        {
                            if (paragraph.InnerText.Contains("Name"))
                            {
                                // All runs are removed and rebuilt, so the paragraph shows only
                                // the group title.
                                paragraph.RemoveAllChildren();
                                if (group.Key == null)
                                {
                                    paragraph.AddChild(MakeTextRun("Custom Rated Samples", 6000));
                                }
                                else
                                {
                                    paragraph.AddChild(MakeTextRun($"\n{group.Key}", 6000));
                                }
                            }
                        }
                    }
                    // Within a group, hits run strongest first by PKdMedian or SignalMedian as
                    // SortByKd selects. Each hit advances the progress by one.
                    foreach (var hit in group.OrderByDescending(it => SortByKd ? it.PKdMedian : it.SignalMedian).ToList())
                    {
                        progress.ProcessedValue++;
                        // Entries with a Molecule use slide rId11, which has structure fields and
                        // a picture; the others use rId12.
                        SlidePart HitInfo;
                        if (hit.Molecule != null)
                        {
                            HitInfo = PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId11"), 2, "rId11");
                        }
                        else
                        {
                            HitInfo = PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId12"), 2, "rId12");
                        }
                        var capturedPlots = new List<ScottPlot.Plot>();
                        var plotelements = hit.Results?.GroupBy(it => it.refphases).ToList();
                        // When Results is null, the remaining steps for this hit are skipped and
                        // its copied slide keeps the template text.
                        if (plotelements == null) continue;

                        if (hit.Results != null)
                        {
                            // One combined plot is made in kinetic-titration style, or for more
                            // than three curves. Otherwise each curve gets its own plot, giving
                            // one to three plots, and an empty Results list gives none.
                            if (ExportKineticTitrationStyledCurves)
                            {
                                var plt = new Plot();
                                MakePlot(plt, hit.Results,false);
                                capturedPlots.Add(plt);
                            }
                            else if (hit.Results.Count() > 3)
                            {
                                var plt = new Plot();
                                MakePlot(plt, hit.Results,overlayPhases:true);
                                capturedPlots.Add(plt);
                            }
                            else
                            {
                                foreach (var curve in hit.Results)
                                {
                                    var plt = new Plot();
                                    MakePlot(plt, [curve], overlayPhases: true);
                                    capturedPlots.Add(plt);
                                }
                            }
                        }
                        // Plots sit in a column 6200000 EMU from the left and 5500000 EMU wide.
                        // Three plots are each 1790000 tall at tops 730000, 2520000 and 4310000,
                        // so each starts where the previous one ends. Two plots are each 2680000
                        // tall at 730000 and 3420000, and a single plot is 4200000 tall at
                        // 1430000.
                        switch (capturedPlots.Count)
                        {
                            case 3:
                                PowerPointTools.AddImage(HitInfo, capturedPlots[0].GetImageBytes(1600, 537, ImageFormat.Png), 6200000, 730000, 5500000, 1790000);
                                PowerPointTools.AddImage(HitInfo, capturedPlots[1].GetImageBytes(1600, 537, ImageFormat.Png), 6200000, 2520000, 5500000, 1790000);
                                PowerPointTools.AddImage(HitInfo, capturedPlots[2].GetImageBytes(1600, 537, ImageFormat.Png), 6200000, 4310000, 5500000, 1790000);
                                break;
                            case 2:
                                PowerPointTools.AddImage(HitInfo, capturedPlots[0].GetImageBytes(1600, 804, ImageFormat.Png), 6200000, 730000, 5500000, 2680000);
                                PowerPointTools.AddImage(HitInfo, capturedPlots[1].GetImageBytes(1600, 804, ImageFormat.Png), 6200000, 3420000, 5500000, 2680000);
                                break;
                            case 1:
                                PowerPointTools.AddImage(HitInfo, capturedPlots[0].GetImageBytes(1100, 840, ImageFormat.Png), 6200000, 1430000, 5500000, 4200000);
                                break;
                        }
                        if (hit.Molecule == null)
                        {
                            foreach (var paragraph in HitInfo.Slide.Descendants<Paragraph>())
                            {
                                foreach (var text in paragraph.Descendants<Text>())
                                {
                                    switch (text.Text)
                                    {
                                        case "Name":
                                            text.Text = hit.Name;
                                            break;
                                        case "KdValue":
                                            // Kinetic constants use one-decimal scientific
                                            // notation with the zeros after the exponent sign
                                            // removed, so 1.234e-7 becomes 1.2e-007 and then
                                            // 1.2e-7.
                                            text.Text = Regex.Replace(hit.KD.ToString("e1"), "([+-])0+", "$1");
                                            break;
                                        case "KonValue":
                                            text.Text = Regex.Replace(hit.Kon.ToString("e1"), "([+-])0+", "$1");
                                            break;
                                        case "KoffValue":
                                            text.Text = Regex.Replace(hit.Koff.ToString("e1"), "([+-])0+", "$1");
                                            break;
                                        case "SigValue":
                                            // SigValue and RegenValue are shown with three
                                            // decimals.
                                            text.Text = hit.SignalMedian.ToString("F3");
                                            break;
                                        case "RegenValue":
                                            text.Text = hit.RegenResidual.ToString("F3");
                                            break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The structure picture is fitted into a box 3600000 EMU wide and
                            // 2000000 tall, at left 1400000 and top 3600000, keeping its aspect
                            // ratio and centring it on the axis that has room to spare. A 400 by
                            // 200 bitmap becomes 3600000 by 1800000 and is moved down by 100000. A
                            // 200 by 300 bitmap would be 5400000 tall, so it becomes 2000000 tall
                            // and 1333333 wide and is moved right by 1133333.
                            var byteArray = hit.Molecule?.SavePNGBytes ?? [];
                            var MolSize = hit.Molecule?.Bitmap.Size ?? new System.Drawing.Size(100, 100);
                            var hight = (long)(3600000 * (MolSize.Height / (double)MolSize.Width));
                            if (hight > 2000000)
                            {
                                var wight = (long)(2000000 * (MolSize.Width / (double)MolSize.Height));
                                PowerPointTools.AddImage(HitInfo, byteArray, 1400000 + ((3600000 - wight) / 2), 3600000, wight, 2000000);
                            }
                            else
                            {
                                PowerPointTools.AddImage(HitInfo, byteArray, 1400000, 3600000 + ((2000000 - hight) / 2), 3600000, hight);
                            }
                            foreach (var paragraph in HitInfo.Slide.Descendants<Paragraph>())
                            {
                                foreach (var text in paragraph.Descendants<Text>())
                                {
                                    switch (text.Text)
                                    {
                                        case "Name":
                                            text.Text = hit.Name;
                                            break;
                                        case "KdValue":
                                            text.Text = Regex.Replace(hit.KD.ToString("e1"), "([+-])0+", "$1");
                                            break;
                                        case "KonValue":
                                            text.Text = Regex.Replace(hit.Kon.ToString("e1"), "([+-])0+", "$1");
                                            break;
                                        case "KoffValue":
                                            text.Text = Regex.Replace(hit.Koff.ToString("e1"), "([+-])0+", "$1");
                                            break;
                                        case "SigValue":
                                            text.Text = hit.SignalMedian.ToString("F3");
                                            break;
                                        case "MwValue":
                                            // Missing is shown whenever the null-conditional chain
                                            // yields null. Molecular weight is shown with one
                                            // decimal.
                                            text.Text = hit.Molecule?.MolWeight.ToString("F1") ?? "Missing";
                                            break;
                                        case "CASName":
                                            text.Text = hit.Molecule?.CAS ?? "Missing";
                                            break;
                                        case "PathValue":
                                            text.Text = hit.Molecule?.PathWays ?? "Missing";
                                            break;
                                        case "TargetValue":
                                            text.Text = hit.Molecule?.DrugTargets ?? "Missing";
                                            break;
                                        case "RegenValue":
                                            text.Text = hit.RegenResidual.ToString("F3");
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The keys slide is copied from the source before the original rId13 is deleted below,
            // so it becomes the last slide of the output.
            var KeysList = PowerPointTools.CloneSlidePart(presentationPart2, (SlidePart)presentationPart.GetPartById("rId13"), 2, "rId13");

            // Every pattern slide is removed from the copy, and rId14 is removed without ever
            // being copied. The flow-phase setup slide rId4 is also removed unless
            // IncludeFlowPhaseSetup is set. rId2 and rId5 were filled in place and stay in the
            // output.
            List<string> DeleteList =
            [
                "rId6",
                "rId7",
                "rId8",
                "rId9",
                "rId10",
                "rId11",
                "rId12",
                "rId13",
                "rId14",
                "rId15",
                "rId16",
                "rId17"
            ];
            if (!IncludeFlowPhaseSetup) DeleteList.Insert(0, "rId4");
            // Each removal deletes the part and its slide id entry, and the type test limits the
            // search to SlideId children.
            foreach (var pt in DeleteList)
            {
                presentationPart2.DeletePart(pt);
                presentation2.SlideIdList.RemoveChild(
                    presentation2.SlideIdList.ChildElements.Where(it => it is SlideId lid && lid.RelationshipId == pt).FirstOrDefault());
            }

            // Package metadata gets a fixed tool name, version and revision, and Created is set to
            // the export time.
            document2.PackageProperties.LastModifiedBy = "PlexArrayHTDataAnalyzer";
            document2.PackageProperties.Creator = "PlexArrayHTDataAnalyzer";
            document2.PackageProperties.Version = "1";
            document2.PackageProperties.Revision = "1";
            document2.PackageProperties.Created = DateTime.Now;

            // Saving writes the edited copy to url. The template copy in the working directory
            // stays on disk after the export.
            document2.Save();
            document2.Dispose();
            document.Dispose();
        }
        #endregion
    }
}
