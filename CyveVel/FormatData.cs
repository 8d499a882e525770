namespace CyveVel
{
    /// <summary>Label layouts (LAB records) and their layout numbers (specs 0 and 5).</summary>
    internal static class PrintFormatData
    {
        static readonly int[,] Sizes = { { 40, 30 }, { 60, 40 }, { 58, 60 } };

        // LSG prints at 8 dots/mm, TSG at 12; the record is number, width and height in dots.
        static string Layout(PrintFormat format, int number, int dotsPerMm)
        {
            return "LAB\t" + number + "\t" + Sizes[(int)format, 0] * dotsPerMm + "\t" + Sizes[(int)format, 1] * dotsPerMm;
        }

        internal static int GetPrintFormatNumberLSG(PrintFormat format)
        {
            return (int)format + 1;
        }

        internal static int GetPrintFormatNumberTSG(PrintFormat format)
        {
            return (int)format + 11;
        }

        internal static string GetPrintFormatLSG(PrintFormat format)
        {
            return Layout(format, GetPrintFormatNumberLSG(format), 8);
        }

        internal static string GetPrintFormatTSG(PrintFormat format)
        {
            return Layout(format, GetPrintFormatNumberTSG(format), 12);
        }
    }

    /// <summary>Barcode layouts (BAR records): F flag, C item code, W weight, P price, X check digit.</summary>
    internal static class BarcodeFormatData
    {
        static readonly string[] Patterns = { "FFCCCCCWWWWWX", "FFCCCCCPPPPPX", "FFCCCCPPPPPPX", "FCCCCCPPPPPPX", "FFCCCCCWWWWWX" };

        internal static int GetBarcadeFormatNumber(BarcodeFormat format)
        {
            return (int)format;
        }

        internal static string GetBarcadeFormat(BarcodeFormat format)
        {
            return "BAR\t" + GetBarcadeFormatNumber(format) + "\t" + Patterns[(int)format] + "\t";
        }
    }
}
