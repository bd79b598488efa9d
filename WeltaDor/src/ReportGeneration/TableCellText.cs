/*
 * Builds a table cell from a string, turning each newline into a line break inside a single run
 * while keeping a handle on the first line's Text element so it can be edited later.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Linq;

namespace WeltaDor.ReportGeneration;

public class TableCellText : TableCell
{
    /// <summary>
    /// Refers only to the first line's Text element, so Content reads and replaces only the text
    /// before the first newline.
    /// </summary>
    private Text text; // stores text so content can be changed.

    // proxy to allow text to be set.
    public string Content
    {
        get { return text.Text; }
        set { text.Text = value; }
    }

    public TableCellText(string text)
    {

        string[] lines = text.Split('\n');
        if (lines != null && lines.Any())
        {
            this.text = new Text(lines[0]);
            Run run = this.AppendChild(new Paragraph()).AppendChild(new Run(this.text));
            for (int i = 1; i < lines.Length; i++)
            {
                // Each further line follows a Break in the same run, so "a\nb" shows as two lines
                // in one paragraph.
                run.AppendChild(new Break());
                run.AppendChild(new Text(lines[i]));
            }

            return;
        }

        Run run2 = this.AppendChild(new Paragraph()).AppendChild(new Run());
        this.text = run2.AppendChild(new Text(""));
    }
}
