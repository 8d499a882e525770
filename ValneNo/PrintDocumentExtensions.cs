using System.Drawing.Printing;

namespace ValneNo
{
    static class PrintDocumentExtensions
    {
        /// <summary>
        /// PrintDocument has no NewPage: a page ends when the PrintPage handler returns, and the
        /// next one follows when it sets HasMorePages (MainForm feeds it DrawDataGridView's result).
        /// So DataGridViewPrinter's calls have nothing left to do.
        /// </summary>
        public static void NewPage(this PrintDocument document)
        {
        }
    }
}
