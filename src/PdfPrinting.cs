using System.Collections.Generic;
using System.Drawing.Printing;

namespace PELSANIA.RALSAVEL.Paczki.Core
{
    /// <summary>
    /// Sends PDF files as they are to a printer that prints PDF directly.
    /// </summary>
    public static class PdfPrinting
    {
        /// <summary>
        /// One print job a file; an empty printer name means the default printer.
        /// </summary>
        public static void PrintPDFs(List<string> pliki, string drukarka)
        {
            if (string.IsNullOrEmpty(drukarka))
                drukarka = new PrinterSettings().PrinterName;

            foreach (string plik in pliki)
                RawPrinterHelper.SendFileToPrinter(drukarka, plik);
        }
    }
}
