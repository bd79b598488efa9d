/*
 * Wraps Open XML word-processing tables so report code can add rows of plain strings or of runs,
 * hyperlinks and paragraphs without building cells by hand. Each row becomes a new TableRow
 * appended to the table, and every text cell is a TableCellText. The static factories start a
 * table either as two-column key/value rows or with a marked header row that later WriteRow calls
 * follow.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using System;

namespace WeltaDor.ReportGeneration;

public class TableStyled : Table
{
    /// <summary>
    /// Returns the table itself so calls can be chained; a call with only string arguments binds
    /// here rather than to the object overload.
    /// </summary>
    public TableStyled WriteRow(params string[] values)
    {
        TableRow row = this.AppendChild(new TableRow());
        foreach (string value in values)
        {
            row.Append(new TableCellText(value));
        }
        return this;
    }

    public void WriteRow(params object[] values)
    {
        TableRow row = this.AppendChild(new TableRow());
        foreach (object value in values)
        {
            // A null entry throws here because GetType is called on it.
            var type = value.GetType();
            // Matches exact runtime types; anything else still gets a cell, holding placeholder
            // text, so the row keeps its column count.
            if (type == typeof(string))
            {
                row.Append(new TableCellText((string)value));
            }
            else if (type.IsEquivalentTo(typeof(Run)))
            {
                //table cell with run
                row.Append(new TableCell(new Paragraph((Run)value)));
            }
            else if (type.IsEquivalentTo(typeof(Hyperlink)))
            {
                //table cell with hyperlink
                row.Append(new TableCell(new Paragraph((Hyperlink)value)));
            }
            else if (type.IsEquivalentTo(typeof(Paragraph)))
            {
                //table cell with paragraph
                row.Append(new TableCell((Paragraph)value));
            }
            else
            {
                row.Append(new TableCellText("Object Type Error"));
            }
        }
    }
    /// <summary>
    /// Each tuple becomes one two-cell row, for example ("Sample", "A3") gives a row of "Sample"
    /// and "A3".
    /// </summary>
    public static TableStyled Create(params (string, string)[] valuePairs)
    {
        var table = new TableStyled();
        foreach (var valuePair in valuePairs)
        {
            table.AppendChild(new TableRow(new TableCellText(valuePair.Item1), new TableCellText(valuePair.Item2)));
        }
        return table;
    }

    public static TableStyled CreateWithHeader(params string[] vals)
    {
        var table = new TableStyled();
        // The TableHeader property marks this first row as the table's header row.
        var headerRow = table.AppendChild(new TableRow(new TableRowProperties(new TableHeader())));

        foreach(string val in vals)
        {
            headerRow.AppendChild(new TableCellText(val));
        }
        return table;
    }

}
