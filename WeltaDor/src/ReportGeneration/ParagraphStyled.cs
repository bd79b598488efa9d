/*
 * Creates a paragraph tagged with a named style and an optional single run of text, and reads that
 * style name back.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using System.Diagnostics.CodeAnalysis;

namespace WeltaDor.ReportGeneration;

public class ParagraphStyled : Paragraph
{
    public ParagraphStyled(string? texts, string style = "Normal")
    {
        this.ParagraphProperties = new();
        this.ParagraphProperties.ParagraphStyleId = new();
        // Defaults to "Normal"; a null text still yields a styled but empty paragraph.
        this.ParagraphProperties.ParagraphStyleId.Val = style;

        if (texts != null)
            this.AppendChild(
                            new Run(new DocumentFormat.OpenXml.OpenXmlElement[]
                            {
                            new Text(){ Text = texts }
                            }
            )
        );

    }

    public string? Style => ParagraphProperties?.ParagraphStyleId?.Val?.Value!;
}
