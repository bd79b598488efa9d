/*
 * Writes a spreadsheet workbook: the constructor creates the file with its workbook, styles and
 * sheet list, CreatSheet adds worksheets, and each OperatableSheet appends rows in order while
 * tracking the next row number, column widths, merged ranges and an optional filter. Rows must go
 * in top to bottom, because every row takes the current LatestRowID and increments it. A header
 * row may be added once per sheet; title rows merged before it are widened to the header's width
 * when it arrives. Dispose saves and closes the file and may open it afterwards.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WeltaDor.ReportGeneration;

public class ExperimentDataSheets : IDisposable
{
    public FileInfo DocumentFileInfo { get; private set; }
    public SpreadsheetDocument Document { get; set; }
    /// <summary>
    /// Sheet ids begin at 1 and grow by one per CreatSheet call.
    /// </summary>
    private uint nextSheetID = 1;

    /// <summary>
    /// When true, Dispose passes the saved file's path to explorer after the document is closed.
    /// </summary>
    public bool OpenInDefaultAppAfterClose { get; set; }

    public ExperimentDataSheets(string savePath)
    {
        DocumentFileInfo = new FileInfo(savePath);

        // Creating Spreadsheet Document
        Document = SpreadsheetDocument.Create(savePath, SpreadsheetDocumentType.Workbook);

        // Add a new WorkbookPart to the document.
        Document.AddWorkbookPart();
        Document.WorkbookPart.Workbook = new Workbook();

        // Add a WorkbookStylesPart to the WorkbookPart.
        Document.WorkbookPart.AddNewPart<WorkbookStylesPart>();
        Document.WorkbookPart.WorkbookStylesPart.Stylesheet = new Stylesheet();

        Document.WorkbookPart.Workbook.Sheets = new Sheets();
        Document.AddCustomFilePropertiesPart();
        // Adds a custom document property named _MarkAsFinal with the value true.
        Document.CustomFilePropertiesPart.Properties = new DocumentFormat.OpenXml.CustomProperties.Properties(new DocumentFormat.OpenXml.CustomProperties.CustomDocumentProperty(new DocumentFormat.OpenXml.VariantTypes.VTBool("true")) { Name = "_MarkAsFinal", FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}", PropertyId = 2});
        
    }

    public void Dispose()
    {
        // Saving comes before Dispose, and the file is only opened after Dispose has released it.
        Document.Save();
        Document.Dispose();
        if (OpenInDefaultAppAfterClose)
        {
            Process.Start("explorer", DocumentFileInfo.FullName);
        }
    }

    /// <summary>
    /// The sheet entry in the workbook is tied to its new worksheet part through the relationship
    /// id from GetIdOfPart.
    /// </summary>
    public OperatableSheet CreatSheet(string sheetName)
    {
        //creates subpart
        WorksheetPart sheetPart = Document.WorkbookPart.AddNewPart<WorksheetPart>();

        //creates sheetroot node
        Document.WorkbookPart.Workbook.Sheets.Append(new Sheet() { Id = Document.WorkbookPart.GetIdOfPart(sheetPart), SheetId = nextSheetID++, Name = sheetName });

        return new OperatableSheet(sheetPart);
    }

    public class OperatableSheet
    {
        /// <summary>
        /// Converts a zero-based column index to letters: 0 gives "A", 25 gives "Z", and 27 gives
        /// "B" first, then index 27/26-1 = 0 adds "A" in front, giving "AB".
        /// </summary>
        private static string GetColumnLetterCode(int indexStartsFrom0)
        {
            string ret = "";
            do
            {
                byte letterVal = (byte)(indexStartsFrom0 % 26);
                indexStartsFrom0 /= 26;
                // The decrement makes the scheme bijective, so the letter after "Z" is "AA" rather
                // than "BA".
                indexStartsFrom0--;
                ret = ((char)('A' + letterVal)).ToString() + ret;
            } while (indexStartsFrom0 >= 0);
            return ret;
        }

        /// <summary>
        /// Spreadsheet rows are numbered from 1; this always holds the number the next appended row
        /// will get.
        /// </summary>
        public uint LatestRowID { get; private set; } = 1;
        /// <summary>
        /// Zero means no header row yet; AppendColumnHeaderRow sets it once.
        /// </summary>
        public uint HeaderRowID { get; private set; } = 0;
        public string? HeaderColumnLetterCode { get; private set; } = "";
        public List<Column> ColumnList { get; private set; } = new();


        /// <summary>
        /// One-based column number for the next Column definition AppendRow creates.
        /// </summary>
        private uint nextColumnToInsert = 1;
        private WorksheetPart part;

        internal OperatableSheet(WorksheetPart sheetPart)
        {
            part = sheetPart;

            part.Worksheet = new Worksheet();
            // The Columns element is added before SheetData because worksheet children must appear
            // in schema order.
            columns = part.Worksheet.AppendChild<Columns>(new Columns());

            SheetData = part.Worksheet.AppendChild(new SheetData());
        }

        /// <summary>
        /// Pairs each merged title row's number with its MergeCell so the range can be widened once
        /// the header width is known.
        /// </summary>
        private List<(uint, MergeCell)> MergeUpdateList { get; set; } = new();
        private Columns columns;
        private Worksheet Sheet => part.Worksheet;
        public SheetData? SheetData { get; private set; }
        public MergeCells? MergeCells { get; private set; }
        public AutoFilter? Filter { get; private set; }
        public bool FilterEnabled
        {
            get
            {
                return Filter != null;
            }
            set
            {
                if (value == true)
                {
                    // Placed directly after SheetData, ahead of any MergeCells, as the worksheet
                    // schema order requires; setting false does not remove a filter.
                    Filter = SheetData.InsertAfterSelf(new AutoFilter());
                }
            }
        }
        public Row AppendMergedRow(object cell)
        {
            // Starts as A:B because the final width is unknown until a header row arrives; only
            // merges recorded before that call get widened.
            MergeUpdateList.Add((LatestRowID, Merge($"A{LatestRowID}:B{LatestRowID}")));


            Cell cellObj = ObjToCell(cell);
            cellObj.CellReference = $"A{LatestRowID}";

            return SheetData.AppendChild(new Row(cellObj) { RowIndex = LatestRowID++ });
        }
        public Row AppendMultiMergedCells(params (object, int)[] cells)
        {

            // The row number is read before the increment so every cell in this row uses it.
            string str = LatestRowID.ToString();
            var row = SheetData.AppendChild(new Row() { RowIndex = LatestRowID++ });

            int cellIndex = 0;

            foreach (var cell in cells)
            {
                Cell cellObj = ObjToCell(cell.Item1);
                cellObj.CellReference = GetColumnLetterCode(cellIndex) + str;

                if (cell.Item2 > 1)
                {
                    // A span of 3 starting at index 0 in row 5 merges "A5:C5"; spans of 1 or less
                    // add no merge.
                    Merge(GetColumnLetterCode(cellIndex) + str + ":" + GetColumnLetterCode((cellIndex) + cell.Item2 - 1) + str);
                }

                row.AppendChild(cellObj);
                // Moving by the span puts the next value just past the merged range, for example
                // at D5 after a span of 3.
                cellIndex += cell.Item2;
            }
            return row;

        }

        public MergeCell Merge(string cellRef)
        {
            if (MergeCells == null)
            {
                // Created on first use and appended last, after SheetData and any AutoFilter.
                MergeCells = part.Worksheet.AppendChild(new MergeCells());
            }
            return MergeCells.AppendChild(new MergeCell() { Reference = cellRef });
        }



        /// <summary>
        /// Adds a header row with the given values. If a header row already exists, an exception is thrown.
        /// </summary>
        /// <exception cref="System.InvalidOperationException"></exception>
        public Row AppendColumnHeaderRow(params object[] cells)
        {
            // Guards against a second header, which would reset HeaderRowID and the filter's
            // starting row.
            if (HeaderRowID != 0)
            {
                throw new System.InvalidOperationException("Header Row Has Been Appended Once");
            }

            HeaderRowID = LatestRowID;
            // Four header cells give "D", the last column the header covers.
            HeaderColumnLetterCode = GetColumnLetterCode(cells.Length - 1);

            //update all merged cells
            foreach ((uint, MergeCell) mergeUnion in MergeUpdateList)
            {
                // For a title row 1 and header ending in D, the merge becomes "A1:D1".
                mergeUnion.Item2.Reference = $"A{mergeUnion.Item1}:{HeaderColumnLetterCode}{mergeUnion.Item1}";
            }

            return AppendRow(cells);
        }

        private Cell ObjToCell(object obj)
        {
            Cell? cell = null;
            // Null becomes an empty string cell, so missing data still takes its column slot.
            if (obj is null)
            {
                obj = "";
            }
            var valType = obj.GetType();

            if (valType == typeof(Cell))
            {
                // A ready-made Cell is used as it is; callers then overwrite its CellReference.
                cell = (obj as Cell)!;
            }
            else
            {
                cell = new();
                if (Type.GetTypeCode(valType) == TypeCode.Object)
                {
                    // Types the switch does not list by TypeCode Object are written as their
                    // ToString text.
                    obj = obj.ToString()!;
                }
                switch (Type.GetTypeCode(obj.GetType()))
                {
                    case TypeCode.String:
                        cell.CellValue = new CellValue((string)obj);
                        cell.DataType = new EnumValue<CellValues>(CellValues.String);
                        break;
                    case TypeCode.Boolean:
                        cell.CellValue = new CellValue((bool)obj);
                        cell.DataType = new EnumValue<CellValues>(CellValues.Boolean);
                        break;
                    case TypeCode.Byte:
                        cell.CellValue = new CellValue((byte)obj);
                        cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                        break;
                    case TypeCode.Int16:
                        cell.CellValue = new CellValue((Int16)obj);
                        cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                        break;
                    case TypeCode.Int32:
                        cell.CellValue = new CellValue((Int32)obj);
                        cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                        break;
                    case TypeCode.Int64:
                        // Int64 values are stored through decimal so no digits are lost.
                        cell.CellValue = new CellValue((decimal)(Int64)obj);
                        cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                        break;
                    case TypeCode.Single:
                        // NaN yields a numeric cell with no value, which shows as empty.
                        if (!float.IsNaN((float)obj))
                            cell.CellValue = new CellValue((float)obj);
                        cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                        break;
                    case TypeCode.Double:
                        if (!double.IsNaN((double)obj))
                            cell.CellValue = new CellValue((double)obj);
                        cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                        break;
                    case TypeCode.DateTime:
                        // Dates are stored as text in the general "G" format of the current
                        // culture, not as numeric dates.
                        cell.CellValue = new CellValue(((DateTime)obj).ToString("G"));
                        cell.DataType = new EnumValue<CellValues>(CellValues.String);
                        break;
                    default:
                        // Other primitive types such as decimal or char give a text cell naming
                        // the unsupported type.
                        cell.CellValue = new CellValue($"Type Not Supported" + valType.ToString());
                        cell.DataType = new EnumValue<CellValues>(CellValues.String);
                        break;
                }
            }

            return cell;
        }
        public Row AppendRow(params object[] cells)
        {
            // Adds Column definitions of width 10 until there is one for each value in the widest
            // row seen so far.
            while (cells.Length > ColumnList.Count)
            {
                ColumnList.Add(columns.AppendChild<Column>(new Column() { Width = 10d, Min = nextColumnToInsert, Max = nextColumnToInsert }));
                nextColumnToInsert++;
            }

            var rowData = SheetData.AppendChild(new Row() { RowIndex = LatestRowID });
            for (int i = 0; i < cells.Length; i++)
            {
                Cell cell = ObjToCell(cells[i]);
                cell!.CellReference = GetColumnLetterCode(i) + LatestRowID;
                var content = cell?.CellValue?.Text;
                // Width grows to the longest text length seen, so a 15-character value widens its
                // column from 10 to 15.
                if (content != null)
                    if (content.Length > ColumnList[i].Width)
                    {
                        ColumnList[i].Width = content.Length;
                    }
                rowData.AppendChild(cell);
            }

            if (Filter != null)
            {
                // With a header in row 2 ending at D, appending row 9 sets the filter range to
                // "A2:D9".
                Filter.Reference = "A" + HeaderRowID.ToString() + ":" + HeaderColumnLetterCode + LatestRowID;
            }
            // Incremented only after the filter update, which needs this row's number.
            LatestRowID++;
            return rowData;
        }
        public void FillData<T>(IEnumerable<T> dataSource, params (string, Func<T, object>)[] selectors)
        {
            // The filter is enabled before the header so each appended row extends its range; this
            // call adds the sheet's single header, so a second FillData on the same sheet throws.
            FilterEnabled = true;
            var headerStrings = selectors.Select(s => s.Item1).ToArray();

            AppendColumnHeaderRow(headerStrings);

            foreach (var data in dataSource)
            {
                AppendRow(selectors.Select(s => s.Item2(data)).ToArray());
            }
        }
        public void FillData<T>(IEnumerable<T> dataSource)
        {
            // Header texts and per-item cell values both come from the same property data that
            // ReportTypeReflections returns for T.
            var columnAttributeDataToReport = ReportTypeReflections.RetieveReportProperties<T>();

            FilterEnabled = true;
            //append header
            var headerStrings = ReportTypeReflections.GetColumnHeaders(columnAttributeDataToReport);

            AppendColumnHeaderRow(headerStrings);

            //append data

            foreach (var data in dataSource)
            {
                AppendRow(ReportTypeReflections.GetEntryObjectArray<T>(columnAttributeDataToReport, data));
            }
        }
    }
}
