// A stand-in for the paid Aspose.Cells for this project, not Aspose.Cells: only what
// MatrixHandle.ReadExcel calls. Open reads an .xlsx through DocumentFormat.OpenXml and keeps
// the text of every cell of every sheet.
using System.Collections.Generic;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace Aspose.Cells
{
    /// <summary>
    /// An .xlsx workbook, read whole by Open.
    /// </summary>
    public class Workbook
    {
        private readonly WorksheetCollection _worksheets = new WorksheetCollection();

        public WorksheetCollection Worksheets
        {
            get { return _worksheets; }
        }

        /// <summary>
        /// Reads the sheets in workbook order. The stream is copied first, so it need not be
        /// seekable.
        /// </summary>
        public void Open(Stream stream)
        {
            MemoryStream ms = new MemoryStream();
            stream.CopyTo(ms);
            ms.Position = 0;

            _worksheets.Clear();
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(ms, false))
            {
                WorkbookPart wbPart = doc.WorkbookPart;
                X.SharedStringTable sst = wbPart.SharedStringTablePart == null ? null : wbPart.SharedStringTablePart.SharedStringTable;
                List<X.SharedStringItem> sharedStrings = sst == null ? new List<X.SharedStringItem>() : new List<X.SharedStringItem>(sst.Elements<X.SharedStringItem>());

                foreach (X.Sheet sheet in wbPart.Workbook.Sheets.Elements<X.Sheet>())
                {
                    // A chart sheet has no cells and is kept as an empty sheet.
                    WorksheetPart wsPart = wbPart.GetPartById(sheet.Id) as WorksheetPart;
                    Cells cells = new Cells();
                    int rowIndex = -1;
                    IEnumerable<X.Row> rows = wsPart == null ? new List<X.Row>() : wsPart.Worksheet.Descendants<X.Row>();
                    foreach (X.Row row in rows)
                    {
                        rowIndex = row.RowIndex != null ? (int)row.RowIndex.Value - 1 : rowIndex + 1;
                        int columnIndex = -1;
                        foreach (X.Cell cell in row.Elements<X.Cell>())
                        {
                            columnIndex = cell.CellReference != null ? ColumnIndex(cell.CellReference.Value) : columnIndex + 1;
                            cells.SetValue(rowIndex, columnIndex, CellText(cell, sharedStrings));
                        }
                    }
                    _worksheets.Add(new Worksheet(cells));
                }
            }
        }

        /// <summary>
        /// Zero-based column of a reference such as "B3" (1).
        /// </summary>
        private static int ColumnIndex(string reference)
        {
            int column = 0;
            foreach (char c in reference)
            {
                if (c < 'A' || c > 'Z')
                {
                    break;
                }
                column = column * 26 + (c - 'A' + 1);
            }
            return column - 1;
        }

        private static string CellText(X.Cell cell, List<X.SharedStringItem> sharedStrings)
        {
            X.CellValues type = cell.DataType != null ? cell.DataType.Value : X.CellValues.Number;
            if (type == X.CellValues.InlineString)
            {
                return cell.InlineString == null ? "" : RichText(cell.InlineString);
            }

            string value = cell.CellValue == null ? "" : cell.CellValue.Text;
            if (type == X.CellValues.SharedString)
            {
                int index;
                if (int.TryParse(value, out index) && index >= 0 && index < sharedStrings.Count)
                {
                    return RichText(sharedStrings[index]);
                }
                return "";
            }
            if (type == X.CellValues.Boolean)
            {
                return value == "1" ? "True" : "False";
            }
            return value;
        }

        /// <summary>
        /// The text of a string item: its plain text, or its runs joined (phonetic runs left out).
        /// </summary>
        private static string RichText(DocumentFormat.OpenXml.OpenXmlElement item)
        {
            X.Text text = item.GetFirstChild<X.Text>();
            if (text != null)
            {
                return text.Text;
            }
            string s = "";
            foreach (X.Run run in item.Elements<X.Run>())
            {
                if (run.Text != null)
                {
                    s += run.Text.Text;
                }
            }
            return s;
        }
    }

    /// <summary>
    /// The sheets of a workbook, by zero-based position.
    /// </summary>
    public class WorksheetCollection
    {
        private readonly List<Worksheet> _sheets = new List<Worksheet>();

        public Worksheet this[int index]
        {
            get { return _sheets[index]; }
        }

        internal void Add(Worksheet sheet)
        {
            _sheets.Add(sheet);
        }

        internal void Clear()
        {
            _sheets.Clear();
        }
    }

    /// <summary>
    /// One sheet.
    /// </summary>
    public class Worksheet
    {
        private readonly Cells _cells;

        internal Worksheet(Cells cells)
        {
            _cells = cells;
        }

        public Cells Cells
        {
            get { return _cells; }
        }
    }
}
