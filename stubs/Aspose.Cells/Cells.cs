// A stand-in for the paid Aspose.Cells for this project, not Aspose.Cells: the cells of one
// sheet as read from an .xlsx through DocumentFormat.OpenXml (see Workbook.Open), as text.
using System;
using System.Collections.Generic;
using System.Data;

namespace Aspose.Cells
{
    /// <summary>
    /// The cells of a sheet that hold data, by zero-based row and column.
    /// </summary>
    public class Cells
    {
        private readonly Dictionary<int, Dictionary<int, string>> _rows = new Dictionary<int, Dictionary<int, string>>();
        private int _maxRow = -1;
        private int _maxColumn = -1;

        /// <summary>
        /// Zero-based index of the last row holding data; -1 for an empty sheet.
        /// </summary>
        public int MaxRow
        {
            get { return _maxRow; }
        }

        /// <summary>
        /// Zero-based index of the last column holding data; -1 for an empty sheet.
        /// </summary>
        public int MaxColumn
        {
            get { return _maxColumn; }
        }

        internal void SetValue(int row, int column, string value)
        {
            if (string.IsNullOrEmpty(value) || row < 0 || column < 0)
            {
                return;
            }
            Dictionary<int, string> cells;
            if (!_rows.TryGetValue(row, out cells))
            {
                cells = new Dictionary<int, string>();
                _rows[row] = cells;
            }
            cells[column] = value;
            _maxRow = Math.Max(_maxRow, row);
            _maxColumn = Math.Max(_maxColumn, column);
        }

        private string GetValue(int row, int column)
        {
            Dictionary<int, string> cells;
            string value;
            if (_rows.TryGetValue(row, out cells) && cells.TryGetValue(column, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// The block of totalRows rows and totalColumns columns from (firstRow, firstColumn) as a
        /// table of string columns. With exportColumnName the block's first row gives the column
        /// names (an empty or repeated name gets "Column" and its position, then "_" until unique) and the other rows are
        /// the data; without it every row is data and the columns are Column1, Column2... Empty
        /// cells are DBNull.
        /// </summary>
        public DataTable ExportDataTable(int firstRow, int firstColumn, int totalRows, int totalColumns, bool exportColumnName)
        {
            DataTable dt = new DataTable();
            for (int j = 0; j < totalColumns; j++)
            {
                string name = exportColumnName ? GetValue(firstRow, firstColumn + j) : null;
                if (string.IsNullOrEmpty(name) || dt.Columns.Contains(name))
                {
                    name = "Column" + (j + 1);
                }
                while (dt.Columns.Contains(name))
                {
                    name += "_";
                }
                dt.Columns.Add(name, typeof(string));
            }

            for (int i = exportColumnName ? 1 : 0; i < totalRows; i++)
            {
                DataRow dr = dt.NewRow();
                for (int j = 0; j < totalColumns; j++)
                {
                    string value = GetValue(firstRow + i, firstColumn + j);
                    dr[j] = value == null ? (object)DBNull.Value : value;
                }
                dt.Rows.Add(dr);
            }
            return dt;
        }
    }
}
