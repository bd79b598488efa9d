/*
 * Creates a paragraph whose only run holds a page break.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WeltaDor.ReportGeneration;

public class ParagraphPageBreak : Paragraph
{
    public ParagraphPageBreak()
    {
        var run = this.AppendChild(new Run());
        run.AppendChild(new Break() {Type=new EnumValue<BreakValues>(BreakValues.Page) });
    }
}
