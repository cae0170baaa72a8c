// Stand-in for the Excel interop assembly (Microsoft.Office.Interop.Excel). Excel is a host
// program that is not here, so this holds only the members that get_goral calls, shaped as the
// interop names them. The workbook is read through ExcelDataReader, and Value2 gives a cell as
// Excel does: numbers as double, date cells as their OLE date, text as string, empty as null.
using System;
using System.Collections.Generic;
using System.IO;
using ExcelDataReader;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit() { }
    }

    public class Workbooks
    {
        public Workbook Open(string Filename)
        {
            var arkusze = new List<Worksheet>();
            using (var stream = File.Open(Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    var wiersze = new List<object[]>();
                    while (reader.Read())
                    {
                        // GetValues throws NotSupportedException under Mono, so each column is
                        // read on its own.
                        var wiersz = new object[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++) { wiersz[i] = value2(reader.GetValue(i)); }
                        wiersze.Add(wiersz);
                    }
                    arkusze.Add(new Worksheet(wiersze));
                } while (reader.NextResult());
            }
            return new Workbook(arkusze);
        }

        static object value2(object v)
        {
            if (v == null || v is DBNull) { return null; }
            if (v is DateTime) { return ((DateTime)v).ToOADate(); }
            if (v is string || v is bool) { return v; }
            return Convert.ToDouble(v);
        }
    }

    public class Workbook
    {
        readonly List<Worksheet> arkusze;

        internal Workbook(List<Worksheet> arkusze) { this.arkusze = arkusze; }

        public Sheets Worksheets { get { return new Sheets(arkusze); } }

        public void Close(object SaveChanges = null) { }
    }

    public class Sheets
    {
        readonly List<Worksheet> arkusze;

        internal Sheets(List<Worksheet> arkusze) { this.arkusze = arkusze; }

        // Sheets are numbered from 1, as in Excel.
        public object this[object Index] { get { return arkusze[Convert.ToInt32(Index) - 1]; } }
    }

    public class Worksheet
    {
        readonly List<object[]> wiersze;

        internal Worksheet(List<object[]> wiersze) { this.wiersze = wiersze; }

        public Range Cells { get { return new Range(this, 1, 1); } }

        internal object komorka(int row, int col)
        {
            if (row < 1 || row > wiersze.Count) { return null; }
            object[] wiersz = wiersze[row - 1];
            return col < 1 || col > wiersz.Length ? null : wiersz[col - 1];
        }
    }

    public class Range
    {
        readonly Worksheet arkusz;
        readonly int row;
        readonly int col;

        internal Range(Worksheet arkusz, int row, int col) { this.arkusz = arkusz; this.row = row; this.col = col; }

        // Rows and columns are numbered from 1, relative to this range's first cell.
        public object this[object RowIndex, object ColumnIndex]
        {
            get { return new Range(arkusz, row + Convert.ToInt32(RowIndex) - 1, col + Convert.ToInt32(ColumnIndex) - 1); }
        }

        public object Value2 { get { return arkusz.komorka(row, col); } }
    }
}
