// Stand-in for Microsoft Excel and its interop assembly (Microsoft.Office.Interop.Excel), which
// are not served here and need COM, which Mono lacks. It keeps the cells set on each sheet and
// SaveAs writes them, with the sheets' names, to a real .xlsx file through the MiniExcel package.
using System;
using System.Collections.Generic;
using System.Linq;
using MiniExcelLibs;
using MiniExcelLibs.OpenXml;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSaveAsAccessMode
    {
        xlExclusive = 3
    }

    public interface _Application
    {
        Workbooks Workbooks { get; }
        bool Visible { get; set; }
        void Quit();
    }

    public class Application : _Application
    {
        public Application()
        {
            Workbooks = new Workbooks();
        }

        public Workbooks Workbooks { get; private set; }
        public bool Visible { get; set; }

        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        /// <summary>A new workbook with one empty sheet "Sheet1", which is active.</summary>
        public Workbook Add(object template)
        {
            return new Workbook();
        }
    }

    public interface _Workbook
    {
        Sheets Sheets { get; }
        object ActiveSheet { get; }
        void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword,
            object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution,
            object AddToMru, object TextCodepage, object TextVisualLayout, object Local);
    }

    public class Workbook : _Workbook
    {
        public Workbook()
        {
            Sheets = new Sheets();
            Sheets.List.Add(new Worksheet { Name = "Sheet1" });
        }

        public Sheets Sheets { get; private set; }

        public object ActiveSheet
        {
            get { return Sheets.List[0]; }
        }

        /// <summary>Writes every sheet's cells to an .xlsx file at Filename, replacing it. Other arguments are ignored.</summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword,
            object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution,
            object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            var sheets = new Dictionary<string, object>();
            foreach (Worksheet ws in Sheets.List)
                sheets[ws.Name] = ws.Cells.Rows();
            var plain = new OpenXmlConfiguration { AutoFilter = false, FreezeRowCount = 0 };
            MiniExcel.SaveAs((string)Filename, sheets, false, "Sheet1", ExcelType.XLSX, plain, true);
        }
    }

    public class Sheets
    {
        internal readonly List<Worksheet> List = new List<Worksheet>();

        /// <summary>A sheet by name or by 1-based number.</summary>
        public object this[object index]
        {
            get
            {
                Worksheet ws = index is int ? List.ElementAtOrDefault((int)index - 1) : List.FirstOrDefault(x => x.Name == (string)index);
                if (ws == null)
                    throw new ArgumentException("no sheet " + index);
                return ws;
            }
        }
    }

    public interface _Worksheet
    {
        string Name { get; set; }
        Range Cells { get; }
    }

    public class Worksheet : _Worksheet
    {
        public Worksheet()
        {
            Cells = new Range();
        }

        public string Name { get; set; }
        public Range Cells { get; private set; }
    }

    public class Range
    {
        readonly Dictionary<Tuple<int, int>, object> cells = new Dictionary<Tuple<int, int>, object>();

        /// <summary>Sets the cell at 1-based row and column.</summary>
        public object this[int row, int column]
        {
            set
            {
                if (row < 1 || column < 1)
                    throw new ArgumentOutOfRangeException("row", "cells are numbered from 1");
                cells[Tuple.Create(row, column)] = value;
            }
        }

        /// <summary>Rows 1..last set row, each keyed by column letter A..last set column.</summary>
        internal List<Dictionary<string, object>> Rows()
        {
            int rows = cells.Count == 0 ? 0 : cells.Keys.Max(x => x.Item1);
            int columns = cells.Count == 0 ? 0 : cells.Keys.Max(x => x.Item2);
            var result = new List<Dictionary<string, object>>();
            for (int r = 1; r <= rows; r++)
            {
                var line = new Dictionary<string, object>();
                for (int c = 1; c <= columns; c++)
                {
                    object value;
                    cells.TryGetValue(Tuple.Create(r, c), out value);
                    line[ColumnName(c)] = value;
                }
                result.Add(line);
            }
            return result;
        }

        static string ColumnName(int column)
        {
            string name = "";
            for (; column > 0; column = (column - 1) / 26)
                name = (char)('A' + (column - 1) % 26) + name;
            return name;
        }
    }
}
