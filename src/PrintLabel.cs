/*
 * Sends raw byte documents to a Windows printer through the winspool API, and reads bytes back
 * from one. PrintRawFile, Reset4100 and RequestTorlafenStatus each turn their content into bytes
 * and pass them to SendRaw, which writes them to the printer named in sPrinter. SendRaw opens that
 * printer, starts a document and a page, writes, then ends and closes them in reverse order.
 * ReadBytesFromPrinter is separate: it opens its own handle on whatever name it is given, so it
 * does not use sPrinter or sFile.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FirmwareUpdater
{
    /// <summary>
    /// Talks to one printer through the Windows print spooler: raw documents go out with
    /// WritePrinter and the unit's status block comes back with ReadPrinter.
    /// </summary>
    public class PrintLabel
    {
        /// <summary>
        /// Printer name that every send opens; it must be set before PrintRawFile, Reset4100 or
        /// RequestTorlafenStatus is called.
        /// </summary>
        public string sPrinter;
        /// <summary>
        /// Path that PrintRawFile reads whole; only PrintRawFile uses it.
        /// </summary>
        public string sFile;

        // These commands must match the unit's command set.
        private const string ResetCommand = "RESET\r\n";
        /// <summary>
        /// Both commands are sent as ASCII bytes, each ending in CR LF.
        /// </summary>
        private const string StatusRequestCommand = "STATUS\r\n";

        /// <summary>
        /// Sequential ANSI layout, so it marshals as the Win32 DOC_INFO_1 structure that
        /// StartDocPrinter takes at level 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            /// <summary>
            /// Left null by SendRaw, so the spooler sends the job to the printer's port rather than
            /// to a file.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// The A entry points with ExactSpelling bind the ANSI versions, which match the LPStr
        /// string marshalling used in these declarations.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFOA di);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        [DllImport("winspool.drv", EntryPoint = "ReadPrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool ReadPrinter(IntPtr hPrinter, byte[] pBuf, int cbBuf, out int pNoBytesRead);

        /// <summary>
        /// Reads at most count bytes of the printer's status into buffer; false when the printer
        /// can't be opened or the read fails.
        /// </summary>
        public bool ReadBytesFromPrinter(string printerName, byte[] buffer, int count, ref uint bytesRead)
        {
            IntPtr hPrinter;
            // A fresh handle is opened for each read and closed before the method returns, so
            // reads share no state with SendRaw.
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                return false;
            int nRead;
            bool success = ReadPrinter(hPrinter, buffer, count, out nRead);
            // bytesRead is assigned whatever count ReadPrinter reported, before success is
            // returned.
            bytesRead = (uint)nRead;
            ClosePrinter(hPrinter);
            return success;
        }

        public void PrintRawFile()
        {
            // The whole file is loaded into memory and sent as one job, named by its file name
            // without the folder, e.g. C:\fw\main.bin is named main.bin.
            SendRaw(File.ReadAllBytes(sFile), Path.GetFileName(sFile));
        }

        public void Reset4100()
        {
            SendRaw(Encoding.ASCII.GetBytes(ResetCommand), "Reset");
        }

        public void RequestTorlafenStatus()
        {
            SendRaw(Encoding.ASCII.GetBytes(StatusRequestCommand), "Status Request");
        }

        /// <summary>
        /// Sends the bytes to sPrinter as one raw document of one page.
        /// </summary>
        private void SendRaw(byte[] bytes, string docName)
        {
            IntPtr hPrinter;
            // If the printer can't be opened, the method returns without sending and without
            // reporting it.
            if (!OpenPrinter(sPrinter, out hPrinter, IntPtr.Zero))
                return;
            DOCINFOA di = new DOCINFOA();
            di.pDocName = docName;
            // With the RAW data type, the spooler passes the bytes to the device unchanged rather
            // than rendering them through the driver.
            di.pDataType = "RAW";
            if (StartDocPrinter(hPrinter, 1, di))
            {
                if (StartPagePrinter(hPrinter))
                {
                    int nWritten;
                    // All the bytes go out in a single WritePrinter call.
                    WritePrinter(hPrinter, bytes, bytes.Length, out nWritten);
                    EndPagePrinter(hPrinter);
                }
                // Each End call runs only if its matching Start succeeded, and the handle is
                // closed on every path after it opened.
                EndDocPrinter(hPrinter);
            }
            ClosePrinter(hPrinter);
        }
    }
}
