/*
 * Sends raw bytes to a printer through the Windows spooler and lists the printers installed on the
 * machine. PrintTools supplies the names and an exact-name availability check. RawPrinterHelper
 * declares the winspool.drv functions and wraps them so that a file, a string or an unmanaged
 * buffer is written as one RAW document with one page. The file and string helpers copy their data
 * into CoTaskMem, hand the pointer to SendBytesToPrinter and free it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PELSANIA.RALSAVEL.Paczki.Core
{
    public static class PrintTools
    {
        /// <summary>
        /// If enumeration throws, the error is shown and the names gathered so far are returned,
        /// which may be none.
        /// </summary>
        public static List<string> ListaDostepnychDrukarek()
        {
            List<string> drukarki = new List<string>();
            try
            {
                foreach (var item in PrinterSettings.InstalledPrinters)
                {
                    drukarki.Add(item.ToString());
                }
                return drukarki;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas pobierania listy drukarek:\r\n" + ex.Message, "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return drukarki;
        }

        public static bool SprawdzDostepnoscDrukarki(string _printerName)
        {
            // List.IndexOf uses ordinal string equality, so the name must match exactly, including
            // letter case.
            return ListaDostepnychDrukarek().IndexOf(_printerName) > -1;
        }
    }

    public class RawPrinterHelper
    {
        // Structure and API declarions:
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
        CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public class DOCINFOA
        {
            /// <summary>
            /// With sequential layout, these three fields form the level-1 document info that
            /// StartDocPrinter receives (name, output file, data type), so their order must stay as
            /// it is.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            public string pDocName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            public string pOutputFile;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            public string pDataType;
        }

        #region External_winspool_DLLimport


        /// <summary>
        /// The A entry points take ANSI strings, matching the Ansi charset of DOCINFOA.
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code afterwards.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "OpenPrinterA",
        SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi,
        ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool OpenPrinter(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "ClosePrinter",
        SetLastError = true, ExactSpelling = true,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA",
SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi,
ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level,
        [System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] DOCINFOA di);

        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "EndDocPrinter",
SetLastError = true, ExactSpelling = true,
CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);

        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "StartPagePrinter",
SetLastError = true, ExactSpelling = true,
CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);

        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "EndPagePrinter",
SetLastError = true, ExactSpelling = true,
CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);

        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "WritePrinter",
SetLastError = true, ExactSpelling = true,
CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        #endregion

        /// <summary>
        /// Each spooler stage is closed only if it was opened: EndPagePrinter after a started page,
        /// EndDocPrinter after a started document, ClosePrinter after an opened handle. The result
        /// is true only when WritePrinter itself returned true. pBytes must point to at least
        /// dwCount bytes and remains owned by the caller.
        /// </summary>
        public static bool SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount)
        {
            Int32 dwError = 0, dwWritten = 0;
            IntPtr hPrinter = new IntPtr(0);
            DOCINFOA di = new DOCINFOA();
            bool bSuccess = false;

            di.pDocName = "RALSAVEL Mag etykiety";
            // The RAW data type makes the spooler pass the bytes to the printer unchanged, so they
            // must already be in the printer's own command language.
            di.pDataType = "RAW";

            // Normalize puts the name into Unicode form C before it is marshalled as ANSI.
            if (OpenPrinter(szPrinterName.Normalize(), out hPrinter, IntPtr.Zero))
            {
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        bSuccess = WritePrinter(hPrinter, pBytes, dwCount, out dwWritten);
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }

            if (bSuccess == false)
            {
                dwError = Marshal.GetLastWin32Error();
            }
            return bSuccess;
        }

        /// <summary>
        /// Reads the whole file into memory, copies it into a CoTaskMem block and sends it as one
        /// document. Exceptions from opening or reading the file are not caught here, and a file
        /// longer than int.MaxValue bytes makes Convert.ToInt32 throw.
        /// </summary>
        public static bool SendFileToPrinter(string szPrinterName, string szFileName)
        {
            FileStream fs = new FileStream(szFileName, System.IO.FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            Byte[] bytes = new byte[fs.Length];
            bool success = false;
            IntPtr pUnmanagedBytes = new IntPtr(0);
            int nLength = Convert.ToInt32(fs.Length);
            bytes = br.ReadBytes(nLength);
            // Closing the BinaryReader also closes the FileStream, so the file is released before
            // printing starts.
            br.Close();
            pUnmanagedBytes = Marshal.AllocCoTaskMem(nLength);
            Marshal.Copy(bytes, 0, pUnmanagedBytes, nLength);
            success = SendBytesToPrinter(szPrinterName, pUnmanagedBytes, nLength);
            // The block is freed only after SendBytesToPrinter returns, because the spooler reads
            // it during that call.
            Marshal.FreeCoTaskMem(pUnmanagedBytes);

            return success;
        }

        /// <summary>
        /// The count is the number of chars, which matches the ANSI byte count only for single-byte
        /// code pages. The result is that of the send, false when the printer was not reached.
        /// </summary>
        public static bool SendStringToPrinter(string szPrinterName, string szString)
        {
            IntPtr pBytes;
            Int32 dwCount;

            dwCount = szString.Length;
            pBytes = Marshal.StringToCoTaskMemAnsi(szString);
            bool bSuccess = SendBytesToPrinter(szPrinterName, pBytes, dwCount);
            Marshal.FreeCoTaskMem(pBytes);
            return bSuccess;
        }
    }
}
