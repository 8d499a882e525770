using System.Collections;
using System.Drawing.Printing;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValneNo
{
    public class DataGridViewPrinter
    {
        #region Private Fields
        private DataGridView TheDataGridView; // The DataGridView Control which will be printed
        private PrintDocument ThePrintDocument; // The PrintDocument to be used for printing
        private bool IsCenterOnPage; // Determine if the report will be printed in the Top-Center of the page
        private bool IsWithTitle; // Determine if the page contain title text
        private string TheTitleText; // The title text to be printed in each page (null for no title)
        private string TheRecordsTitleText; // The records section title text to be printed in each page
        private string TheFooterText; // The footer text to be printed in each page
        private Font TheTitleFont; // The font to be used with the title text (if page contain title text)
        private Color TheTitleColor; // The color to be used with the title text (if page contain title text)
        private bool IsWithPaging; // Determine if paging is used
        private static int TotalPages; // Total number of pages to be printed
        private static int CurrentPage; // Holds the current page number being printed


        #region Calculated Fields
        private static int[] ColumnWidth; // Hold the width of each column to be printed
        private static int ColumnsWidthSum; // Holds the total width of all columns
        private float CurrentY; // A variable to track the Y value on the page (height) while printing
        private ArrayList PagesArray = new ArrayList(); // Holds the Starting/Ending column of each page
        private int FirstRow; // The first row of the next page
        #endregion Calculated Fields


        #endregion Private Fields


        #region Public Methods


        #region Constructors
        public DataGridViewPrinter(DataGridView aDataGridView, PrintDocument aPrintDocument
            , bool CenterOnPage, bool WithTitle, string aTitleText, Font titleFont, Color titleColor, bool WithPaging, string FooterText="")
        {
            TheDataGridView = aDataGridView; //The DataGridView Control which will be printed
            ThePrintDocument = aPrintDocument; //The PrintDocument to be used for printing
            IsCenterOnPage = CenterOnPage; //Determine if the page would be printed in the Top-Center of the page
            IsWithTitle = WithTitle; //Determines if the page contain title text
            TheTitleText = aTitleText; //The title text to be printed in each page
            TheRecordsTitleText = "";
            TheFooterText = FooterText;
            TheTitleFont = titleFont; //The font to be used with the title text (if page contain title text)
            TheTitleColor = titleColor; //The color to be used with the title text (if page contain title text)
            IsWithPaging = WithPaging; //Determine if paging is used

            CurrentPage = 0; //Clear

            // The arrays are sized by the whole column count, as they are indexed by each column's
            // grid Index (Mono's GetColumnCount(Visible) also gives 0).
            ColumnWidth = new int[TheDataGridView.Columns.Count];
            ColumnsWidthSum = 0;
            int ColumnWidthSum2 = 0;
            CurrentY = 0;

            DataGridViewColumn[] _Columns = new DataGridViewColumn[TheDataGridView.Columns.Count];


            // To Get The Full Size Of The Page That Will Be Printed
            int WidthOfPage = ThePrintDocument.DefaultPageSettings.PaperSize.Width - ThePrintDocument.DefaultPageSettings.Margins.Left - ThePrintDocument.DefaultPageSettings.Margins.Right - 2;

            int HeightOfPage = ThePrintDocument.DefaultPageSettings.PaperSize.Height - ThePrintDocument.DefaultPageSettings.Margins.Top - ThePrintDocument.DefaultPageSettings.Margins.Bottom - 20;

            //To Get The Format Of The Alignment
            int _ColumnIndex = 0;
            foreach (DataGridViewColumn GridCol in TheDataGridView.Columns)
            {
                if (GridCol.Visible)
                {
                    _Columns[_ColumnIndex] = GridCol;
                    _ColumnIndex++;
                }
            }

            // To Get The SUM Width Of Each Column
            int VisibleColumnsCount = TheDataGridView.Columns.GetColumnCount(DataGridViewElementStates.Visible);
            // The first page starts at column 0
            PagesArray.Add(0);
            foreach (DataGridViewColumn GridCol in TheDataGridView.Columns)
            {
                if (GridCol.Visible)
                {
                    // Each column gets the share of the printable width that it holds of the
                    // grid's on-screen width, e.g. a 150 px column in a 600 px grid on a 1000 px
                    // printable width prints 250 wide; the int cast drops the fraction.
                    ColumnWidth[GridCol.Index] = (int)(GridCol.Width / (double)TheDataGridView.Width * (double)WidthOfPage);
                    ColumnsWidthSum += ColumnWidth[GridCol.Index];

                    // Columns are packed left to right until the next one would overflow the
                    // printable width; that column then opens a new page.
                    if (ColumnWidthSum2 + ColumnWidth[GridCol.Index] <= WidthOfPage)
                    {
                        ColumnWidthSum2 += ColumnWidth[GridCol.Index];
                    }
                    else
                    {
                        // The Current width of the page exceeded
                        // Add the current number of columns to the page breakage list
                        PagesArray.Add(GridCol.Index);
                        // Adding the next number of column (to Serve as the start of the next page)
                        PagesArray.Add(GridCol.Index);
                        // Clear
                        ColumnWidthSum2 = ColumnWidth[GridCol.Index];
                    }
                }
            }

            // Add the last number of column to the page breakage list
            PagesArray.Add(TheDataGridView.Columns.Count);

            // To Know The Number Of Page Prints
            TotalPages = PagesArray.Count / 2;
            if (TotalPages == 0)
                TotalPages = 1;

            // Occupy All Pages To Print
            ThePrintDocument.PrinterSettings.FromPage = 1;
            // ToPage follows the column-page count only; pages added for extra rows are not
            // counted here.
            ThePrintDocument.PrinterSettings.ToPage = TotalPages;
        }

        /// <summary>
        /// Same layout pass as the other constructor, but with a records title and no footer.
        /// </summary>
        public DataGridViewPrinter(DataGridView aDataGridView, PrintDocument aPrintDocument
            , bool CenterOnPage, bool WithTitle, string aTitleText, string recordTitle, Font titleFont, Color titleColor, bool WithPaging)
        {
            TheDataGridView = aDataGridView; //The DataGridView Control which will be printed
            ThePrintDocument = aPrintDocument; //The PrintDocument to be used for printing
            IsCenterOnPage = CenterOnPage; //Determine if the page would be printed in the Top-Center of the page
            IsWithTitle = WithTitle; //Determines if the page contain title text
            TheTitleText = aTitleText; //The title text to be printed in each page
            TheRecordsTitleText = recordTitle;
            TheTitleFont = titleFont; //The font to be used with the title text (if page contain title text)
            TheTitleColor = titleColor; //The color to be used with the title text (if page contain title text)
            IsWithPaging = WithPaging; //Determine if paging is used

            CurrentPage = 0; //Clear

            ColumnWidth = new int[TheDataGridView.Columns.Count];
            ColumnsWidthSum = 0;
            int ColumnWidthSum2 = 0;
            CurrentY = 0;

            DataGridViewColumn[] _Columns = new DataGridViewColumn[TheDataGridView.Columns.Count];


            // To Get The Full Size Of The Page That Will Be Printed
            int WidthOfPage = ThePrintDocument.DefaultPageSettings.PaperSize.Width - ThePrintDocument.DefaultPageSettings.Margins.Left - ThePrintDocument.DefaultPageSettings.Margins.Right - 2;

            int HeightOfPage = ThePrintDocument.DefaultPageSettings.PaperSize.Height - ThePrintDocument.DefaultPageSettings.Margins.Top - ThePrintDocument.DefaultPageSettings.Margins.Bottom - 20;

            //To Get The Format Of The Alignment
            int _ColumnIndex = 0;
            foreach (DataGridViewColumn GridCol in TheDataGridView.Columns)
            {
                if (GridCol.Visible)
                {
                    _Columns[_ColumnIndex] = GridCol;
                    _ColumnIndex++;
                }
            }

            // To Get The SUM Width Of Each Column
            int VisibleColumnsCount = TheDataGridView.Columns.GetColumnCount(DataGridViewElementStates.Visible);
            // The first page starts at column 0
            PagesArray.Add(0);
            foreach (DataGridViewColumn GridCol in TheDataGridView.Columns)
            {
                if (GridCol.Visible)
                {
                    ColumnWidth[GridCol.Index] = (int)(GridCol.Width / (double)TheDataGridView.Width * (double)WidthOfPage);
                    ColumnsWidthSum += ColumnWidth[GridCol.Index];

                    if (ColumnWidthSum2 + ColumnWidth[GridCol.Index] <= WidthOfPage)
                    {
                        ColumnWidthSum2 += ColumnWidth[GridCol.Index];
                    }
                    else
                    {
                        // The Current width of the page exceeded
                        // Add the current number of columns to the page breakage list
                        PagesArray.Add(GridCol.Index);
                        // Adding the next number of column (to Serve as the start of the next page)
                        PagesArray.Add(GridCol.Index);
                        // Clear
                        ColumnWidthSum2 = ColumnWidth[GridCol.Index];
                    }
                }
            }

            // Add the last number of column to the page breakage list
            PagesArray.Add(TheDataGridView.Columns.Count);

            // To Know The Number Of Page Prints
            TotalPages = PagesArray.Count / 2;

            // Occupy All Pages To Print
            ThePrintDocument.PrinterSettings.FromPage = 1;
            ThePrintDocument.PrinterSettings.ToPage = TotalPages;
        }
        #endregion Constructors


        #region Public Functions

        /// <summary>
        /// Called once per printed page; the return value is meant to feed HasMorePages. CurrentY
        /// at 0 marks the start of a page, and the header block is redrawn whenever it is 0 or the
        /// header would not fit.
        /// </summary>
        public bool DrawDataGridView(Graphics g)
        {
            try
            {
                string oString;
                Font _HeaderFont = TheDataGridView.ColumnHeadersDefaultCellStyle.Font;
                Font _RowFont = TheDataGridView.RowsDefaultCellStyle.Font;

                // The available height is the page height (as the page is turned) minus top and
                // bottom margins; the header needs 20 units of it.
                if ((CurrentY == 0) | (CurrentY + HeaderHeight(g) >= (ThePrintDocument.DefaultPageSettings.Bounds.Height - ThePrintDocument.DefaultPageSettings.Margins.Top - ThePrintDocument.DefaultPageSettings.Margins.Bottom)))
                {
                    #region For the First Page Or New Page

                    if ((CurrentY + HeaderHeight(g) >= (ThePrintDocument.DefaultPageSettings.Bounds.Height - ThePrintDocument.DefaultPageSettings.Margins.Top - ThePrintDocument.DefaultPageSettings.Margins.Bottom)))
                    {
                        // Only moves to a new page when the header would overflow; a fresh page
                        // that starts at CurrentY 0 skips this.
                        ThePrintDocument.NewPage();
                        CurrentPage++;
                        CurrentY = 0;
                    }

                    #region Title Printing
                    if (IsWithTitle)
                    {
                        g.DrawString(TheTitleText, TheTitleFont, new SolidBrush(TheTitleColor), ThePrintDocument.DefaultPageSettings.Margins.Left, CurrentY, new StringFormat());
                        oString = DateTime.Now.ToString("yyyy/MM/dd");
                        System.Globalization.PersianCalendar pc = new System.Globalization.PersianCalendar();
                        // The print date uses the Persian calendar as day/month/year, replacing
                        // the Gregorian string built just above it.
                        oString = pc.GetDayOfMonth(DateTime.Now) + "/" + pc.GetMonth(DateTime.Now) + "/" + pc.GetYear(DateTime.Now);


                        g.DrawString("تاریخ چاپ: " + oString,
                            new Font(_HeaderFont.Name, 9, FontStyle.Regular), new SolidBrush(TheTitleColor),
                            (int)(ColumnsWidthSum + ThePrintDocument.DefaultPageSettings.Margins.Left - g.MeasureString("تاریخ چاپ: " + oString, new Font(_HeaderFont.Name, 9, FontStyle.Regular)).Width), CurrentY + 15, new StringFormat());

                        CurrentY += 35;
                    }
                    #endregion Title Printing

                    #region Row Separator

                    g.DrawLine(Pens.Black
                        , ThePrintDocument.DefaultPageSettings.Margins.Left
                        , CurrentY
                        , ColumnsWidthSum + ThePrintDocument.DefaultPageSettings.Margins.Left
                        , CurrentY);
                    g.DrawLine(Pens.Black
                        , ThePrintDocument.DefaultPageSettings.Margins.Left
                        , CurrentY + HeaderHeight(g) - 5
                        , ColumnsWidthSum + ThePrintDocument.DefaultPageSettings.Margins.Left
                        , CurrentY + HeaderHeight(g) - 5);

                    #endregion Row Separator

                    #region Header Printing
                    int _OtherRight = 0;
                    // The first constructor sets this to an empty string, never null, so that path
                    // always takes this branch and reserves 35 units even with no text.
                    if (TheRecordsTitleText != null)
                    {
                        g.DrawString(TheRecordsTitleText, new Font(_HeaderFont.Name, 13, FontStyle.Bold), Brushes.Black,
                            (int)((ColumnsWidthSum / 2 - g.MeasureString(TheRecordsTitleText, new Font(_HeaderFont.Name,13,FontStyle.Bold)).Width / 2)), CurrentY, new StringFormat());

                        CurrentY += 35;
                    }
                    else
                    {
                        CurrentY += 5;
                    }

                    // With only two entries there are no breaks, so columns sit flush; otherwise a
                    // 5-unit gap is added after each one.
                    _OtherRight = (PagesArray.Count == 2) ? 0 : 5;


                    int _NextX = ThePrintDocument.DefaultPageSettings.Margins.Left;
                    foreach (DataGridViewColumn GridCol in TheDataGridView.Columns)
                    {
                        // Only the columns of the current column page
                        if (!GridCol.Visible || GridCol.Index < (int)PagesArray[CurrentPage * 2] || GridCol.Index >= (int)PagesArray[CurrentPage * 2 + 1])
                            continue;

                        g.FillRectangle(Brushes.LightGray, _NextX, CurrentY, ColumnWidth[GridCol.Index],
                            HeaderHeight(g));

                        g.DrawRectangle(Pens.Black, _NextX, CurrentY -2, ColumnWidth[GridCol.Index],
                            HeaderHeight(g));


                        using (SolidBrush _HeaderBrush = new SolidBrush(TheDataGridView.ColumnHeadersDefaultCellStyle.ForeColor))
                            g.DrawString("" + TheDataGridView.Columns[GridCol.Index].HeaderText, _HeaderFont, _HeaderBrush, _NextX, CurrentY + 5);

                            _NextX += ColumnWidth[GridCol.Index];
                        // Give Left Pading For The Next Coloum Header
                        _NextX += _OtherRight;
                    }
                    CurrentY += HeaderHeight(g);
                    #endregion Header Printing


                }
                #endregion For the First Page Or New Page

                #region Columns and Rows Printing (Cells Printing)
                // Take The Current Row Hight
                int tmpHeight;

                // One call to DrawRows fills the rest of the page; true means rows remain, so
                // CurrentY is reset to 0 to force a header on the next page.
                while (DrawRows(g, out tmpHeight))
                {
                    CurrentY = 0;
                    return true;
                }
                return false;
                #endregion Columns and Rows Printing (Cells Printing)

            }
            catch (Exception exc)
            {
                // Any error ends the printing, as a repeated failure would keep asking for pages.
                string str = exc.Message.ToString();                
            }
            return false;
        }

        #endregion Public Functions


        #endregion Public Methods

        public static int TotalPagesCount
        {
            get { return TotalPages; }
        }


        #region Public Properties

        public int PageNumber
        {
            get { return CurrentPage; }
        }

        #endregion Public Properties


        #region Private Methods

        #region Calculations Functions
        /// <summary>
        /// A fixed 20-unit header height is used throughout; the Graphics argument is not read.
        /// </summary>
        private int HeaderHeight(Graphics g)
        {
            return 20;
        }

        /// <summary>
        /// Calculates the no of rows per page, the height of all the rows per page and 
        /// determine weather a page would have enough room for all the rows or not.
        /// </summary>
        /// <returns>No of Rows per page</returns>
        private int RowsPerPage(Graphics g)
        {
            int _RowsPerPage = 0;
            int _SumHeight = 0;
            int _RowIndex;

            _RowIndex = FirstRow;

            _SumHeight = HeaderHeight(g);

            // The loop stops when the height overflows or the rows run out.
            while (_RowIndex < TheDataGridView.RowCount)
            {
                _SumHeight += PrintedRowHeight(g, _RowIndex);

                if (CurrentY + _SumHeight > (ThePrintDocument.DefaultPageSettings.Bounds.Height - ThePrintDocument.DefaultPageSettings.Margins.Top - ThePrintDocument.DefaultPageSettings.Margins.Bottom))
                {

                    break;
                }
                else
                {
                    _RowsPerPage += 1;
                    _RowIndex += 1;
                }
            }

            return _RowsPerPage;
        }

        /// <summary>
        /// Calculates the X position of a column on a page being printed
        /// </summary>
        /// <param name="ColumnHeaderHeight"></param>
        /// <param name="ColumnIndex"></param>
        /// <returns></returns>
        private int ColumnPosition(Graphics g, int ColumnHeaderHeight, int ColumnIndex)
        {
            int _Position = 0;

            foreach (DataGridViewColumn GridCol in TheDataGridView.Columns)
            {
                if (!GridCol.Visible)
                    continue;
                if (GridCol.Index >= ColumnIndex)
                    break;

                _Position += ColumnWidth[GridCol.Index];
            }
            return _Position;
        }
        #endregion Calculations Functions

        /// <summary>
        /// Draw a list of rows to be printed and go to a next page if needed
        /// </summary>
        /// <param name="RowHeight"></param>
        /// <returns></returns>
        private bool DrawRows(Graphics g, out int RowHeight)
        {
            int _RowsPerPage = 0;
            int _RowsDrawn = 0;
            int _RowIndex;
            int _SumHeight = 0;
            RowHeight = 0;

            string oString;
            Font _HeaderFont = TheDataGridView.ColumnHeadersDefaultCellStyle.Font;
            Font _RowFont = TheDataGridView.RowsDefaultCellStyle.Font ?? TheDataGridView.DefaultCellStyle.Font;

            // StartRow: the row after the last page's
            _RowIndex = FirstRow;

            _RowsPerPage = RowsPerPage(g); // Take the number of Page


            // Walks the rows from _RowIndex, drawing one per outer pass, until the page's row
            // quota is met or the grid is exhausted.
            while (true)
            {
                foreach (DataGridViewRow GridRow in TheDataGridView.Rows)
                {
                    if (_RowIndex != GridRow.Index)
                        continue;

                    RowHeight = PrintedRowHeight(g, GridRow.Index);
                    #region Printing
                    // Print each value in the current row
                    int _OtherRight = 0;
                    _OtherRight = (PagesArray.Count == 2) ? 0 : 5;
                    int aStartIndex, aEndIndex;
                    // Start and end columns of the current column page
                    aStartIndex = (int)PagesArray[CurrentPage * 2];
                    aEndIndex = (int)PagesArray[CurrentPage * 2 + 1];

                    int _CurrentX = ThePrintDocument.DefaultPageSettings.Margins.Left;
                    float yBorder = CurrentY - 2;
                    string strValue = "";
                    int positionX = 0;

                    foreach (DataGridViewColumn GridCol in TheDataGridView.Columns)
                    {
                        if (!GridCol.Visible || GridCol.Index < aStartIndex || GridCol.Index >= aEndIndex)
                            continue;

                        #region Find value by column and row

                        // A column named "sNo" prints the one-based row number in place of its
                        // cell value.
                        switch (TheDataGridView.Columns[GridCol.Index].Name)
                        {
                            case "sNo":
                                strValue = (_RowIndex + 1).ToString();
                                break;
                            default:
                                strValue = 
                                    GridRow.Cells[GridCol.Index].FormattedValue.ToString();
                                break;
                        }
                        #endregion Find value by column and row

                        // Start Drawing
                        g.DrawRectangle(Pens.Black, _CurrentX, yBorder, ColumnWidth[GridCol.Index], RowHeight);
                        g.DrawString(strValue, _RowFont, Brushes.Black, _CurrentX, CurrentY);

                        // Move to the next column
                        _CurrentX += ColumnWidth[GridCol.Index];
                        // Give Left Pading For The Next Cell content
                        _CurrentX += _OtherRight;
                    }
                    CurrentY += RowHeight;
                    #endregion Printing

                    _RowsDrawn++;
                    _RowIndex++;
                    break;
                }
                // Also stops at RowCount, so a grid that ends inside the page's quota does not run
                // past its last row.
                if ((_RowsPerPage == _RowsDrawn) | (_RowIndex == TheDataGridView.RowCount))
                    break;
            }

            // Checking for ending: after the last row, the next column page starts again at the first
            if (_RowIndex == TheDataGridView.RowCount)
            {
                if (++CurrentPage >= TotalPages)
                    return false;
                _RowIndex = 0;
            }


            // Go To The Next column(s)
            if (CurrentPage < TotalPages - 1)
                ThePrintDocument.NewPage();
            FirstRow = _RowIndex;

            return true;
        }

        /// <summary>
        /// Height needed to show a cell's text wrapped to 80 percent of the column width, plus 10,
        /// but never less than the row's own height, e.g. width 100 measures at 80.
        /// </summary>
        public int PrintedCellHeight(Graphics g, int columnIndex, int rowIndex)
        {
            string strValue = TheDataGridView.Rows[rowIndex].Cells[columnIndex].FormattedValue.ToString();
            int rawHeight =  (int)g.MeasureString(strValue, TheDataGridView.RowsDefaultCellStyle.Font ?? TheDataGridView.DefaultCellStyle.Font,
                ColumnWidth[columnIndex] - (2*ColumnWidth[columnIndex] / 10) ).Height + 10;

            return Math.Max(rawHeight, TheDataGridView.Rows[rowIndex].Height);
        }

        /// <summary>
        /// A printed row is as tall as its tallest visible cell, for its borders and the step down the page.
        /// </summary>
        private int PrintedRowHeight(Graphics g, int rowIndex)
        {
            return TheDataGridView.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Max(c => PrintedCellHeight(g, c.Index, rowIndex));
        }

        #endregion Private Methods

    }
}
