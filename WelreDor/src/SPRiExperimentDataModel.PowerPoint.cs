/*
 * Writes the experiment's slide deck: every flow phase in order, two per slide in the two-part
 * model, each with its difference image and the sensorgram of all spot groups from
 * GetPowerPointData, under the experiment's name.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using WeltaDor.ReportGeneration;

namespace WelreDor;

public partial class SPRiExperimentDataModel
{
    public void GeneratePowerPoint(string path)
    {
        using var document = PresentationDocument.Create(path, DocumentFormat.OpenXml.PresentationDocumentType.Presentation);
        var presentationPart = document.AddPresentationPart();
        var slideIdList = new SlideIdList();
        presentationPart.Presentation = new Presentation(new SlideMasterIdList(new SlideMasterId() { Id = 2147483648U, RelationshipId = "rId1" }), slideIdList,
            new SlideSize() { Cx = 12192000, Cy = 6858000, Type = SlideSizeValues.Screen16x9 }, new NotesSize() { Cx = 6858000, Cy = 9144000 }, new DefaultTextStyle());
        var phases = SampleFlowPhases.ToList();
        for (int page = 0; page * 2 < phases.Count; page++)
        {
            slideIdList.Append(new SlideId() { Id = 256U + (uint)page, RelationshipId = "pId" + (page + 1) });
            var slide = PowerPointTools.CreateSlidePart(presentationPart, "pId" + (page + 1));
            PowerPointTools.AddTextUpLeft(slide, string.IsNullOrEmpty(DisplayName) ? FileName : DisplayName);
            foreach (var (phase, ti) in phases.Skip(page * 2).Take(2).Select((p, i) => (p, i)))
            {
                var (video, plot, legend) = GetPowerPointData(phase, SampleSpotGroups, 2);
                PowerPointTools.AddGroup(slide, PowerPointModel.Left + ti, legend, video, plot);
            }
            // As in PowerPointExportVM: layout, master and theme are made with the first slide.
            if (page == 0)
            {
                var slideLayoutPart = PowerPointTools.CreateSlideLayoutPart(slide);
                var slideMasterPart = PowerPointTools.CreateSlideMasterPart(slideLayoutPart);
                slideMasterPart.AddPart(slideLayoutPart, "rId1");
                presentationPart.AddPart(slideMasterPart, "rId1");
                presentationPart.AddPart(PowerPointTools.CreateTheme(slideMasterPart), "rId5");
            }
        }
    }
}
