/*
 * Windows Forms front end that lists local printers whose driver matches the configured one, shows
 * their installed firmware next to the bundled releases, and runs the update on a
 * BackgroundWorker. Every version check starts from a raw status block read through PrintLabel.
 * Fixed offsets from application settings cut the two version strings out of that block, and
 * DoesFWNeedUpdating and DoesLexNeedUpdating compare them with the version strings held in
 * settings. The update button passes the printer name to the worker, which sends files, sleeps and
 * polls WaitForIdle, reporting fixed percentages that ProgressChanged turns into captions. When
 * the worker ends, UpdateUI(true) reads the printer again to judge success, and every step writes
 * to the shared trace source.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DevComponents.DotNetBar;
using System.Threading;
using DevComponents.DotNetBar.Controls;
using System.IO;
using DevComponents.DotNetBar.Keyboard;
using System.Management;
using System.Diagnostics;

namespace FirmwareUpdater
{
    /// <summary>
    /// Single window of the tool; the UI thread owns the controls, while the update sequence runs
    /// on the worker thread and talks to it only through its argument and progress reports.
    /// </summary>
    public class Form1 : Form
    {
        private ComboBoxEx comboBoxExPrinters;
        private ButtonX buttonX1;
        private ButtonX buttonX2;
        private LabelX labelXMsg;
        private ProgressBarX progressBarXUpdating;
        /// <summary>
        /// Runs backgroundWorkerUpdateFirmware_DoWork off the UI thread so the long sleeps of the
        /// update do not freeze the window; it is wired for progress reports in
        /// InitializeComponent.
        /// </summary>
        private System.ComponentModel.BackgroundWorker backgroundWorkerUpdateFirmware;
        /// <summary>
        /// Shared log used by the constructor, the worker thread and the UI handlers; it exists
        /// only after the constructor has run, so no handler may log before that.
        /// </summary>
        public TraceSource trace;

        public Form1()
        {
            InitializeComponent();
            // The log folder sits under the common application data folder, so every user account
            // on the machine writes to the same UpdateTrace.log.
            DirectoryInfo dirLogFolder = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "ExampleVendor", "FimrwareUpdater"));
            if (!dirLogFolder.Exists)
            {
                Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "ExampleVendor", "FimrwareUpdater"));
            }
            MyTraceListener listener1 = new MyTraceListener(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "ExampleVendor", "FimrwareUpdater", "UpdateTrace.log"));
            // Only the DateTime option is set, so each trace line carries a timestamp and no other
            // context.
            listener1.TraceOutputOptions = TraceOptions.DateTime;

            trace = new TraceSource("FirmwareUpdater");
            trace.Listeners.Add(listener1);

            trace.TraceEvent(TraceEventType.Information, 1, "%%%%%%%%%%%%%%%%%%%%%%%%   FWUpdate Starting   %%%%%%%%%%%%%%%%%%%%%%%%");
            trace.TraceEvent(TraceEventType.Information, 1, "Test Trace");
            // Flushing after each event pushes entries to the listener at once, so the log stays
            // current through the long sleeps and waits that follow.
            trace.Flush();
        }

        /// <summary>
        /// Polls the printer once per second until the status byte reads 'I' or 'R', returning true
        /// on that and false when the retries run out; a failed read is not logged and simply
        /// counts as another try.
        /// </summary>
        private bool WaitForIdle(PrintLabel myPrinter,int nRetries)
        { 
            trace.TraceEvent(TraceEventType.Information, 1, "Wait for Idle");
            trace.Flush();

            // The buffer is sized from TotalBytesToRead, so the StatusByte setting must be smaller
            // than that value or the index check below throws.
            byte[] statusBytes = new byte[global::FirmwareUpdater.Properties.Settings.Default.TotalBytesToRead];
            bool success = false;

            while (true)
            {
                uint nNumBytes = 0;
                if (myPrinter.ReadBytesFromPrinter(myPrinter.sPrinter,
                                statusBytes,
                                global::FirmwareUpdater.Properties.Settings.Default.TotalBytesToRead,
                                ref nNumBytes))
                {
                    // see if the printer is idle
                    if ((statusBytes[global::FirmwareUpdater.Properties.Settings.Default.StatusByte] == 'I') ||
                          (statusBytes[global::FirmwareUpdater.Properties.Settings.Default.StatusByte] == 'R'))
                    {
                        success = true;
                        trace.TraceEvent(TraceEventType.Information, 1, "Wait for Idle SUCCESS");
                        trace.Flush(); 
                        break;
                    }
                    else
                    {
                        // The byte is logged through its numeric ToString, so the log shows a
                        // number, not the character.
                        trace.TraceEvent(TraceEventType.Information, 1, "Wait for Idle Read Data but status byte is " + statusBytes[global::FirmwareUpdater.Properties.Settings.Default.StatusByte].ToString());
                        trace.Flush();
                    }
                }
                Thread.Sleep(1000);
                // The check uses the value before the decrement, so the loop ends only after
                // nRetries + 2 reads; with nRetries = 20 the reads fall at 0 s, 1 s and so on to
                // 21 s, and the method gives up about 22 s after starting.
                if (nRetries-- < 0)
                {
                    trace.TraceEvent(TraceEventType.Information, 1, "Wait for Idle FAILED");
                    trace.Flush(); 
                    break;
                }
            }
            return success;
        }


        /// <summary>
        /// Runs on the worker thread with the printer name as its argument, repeating the whole
        /// sequence TestUpdateRepeats times. If that setting is 0 or less, the loop body never runs
        /// and nothing is sent. A failed WaitForIdle returns from the whole method, not just from
        /// the current attempt, and any exception ends the worker and reaches RunWorkerCompleted.
        /// </summary>
        private void backgroundWorkerUpdateFirmware_DoWork(object sender, DoWorkEventArgs e)
        {
            string printerName = (string)e.Argument;
            int nAttempt = 0;

            trace.TraceEvent(TraceEventType.Information, 1, "Starting Update Process");
            trace.Flush(); 

            // The attempt number travels as a string in UserState; ProgressChanged reads it back
            // with a cast, so it must stay a string.
            backgroundWorkerUpdateFirmware.ReportProgress(0, nAttempt.ToString());
            // Get Printer version
            PrintLabel mPrinter = new PrintLabel();
            mPrinter.sPrinter = printerName;

            string firmwareVer;
            string lexFirmwareVer;
            byte[] statusBytes = new byte[global::FirmwareUpdater.Properties.Settings.Default.TotalBytesToRead];
            uint nNumBytes = 0;
			nAttempt = 0;

			while (nAttempt < global::FirmwareUpdater.Properties.Settings.Default.TestUpdateRepeats)
			{
				trace.TraceEvent(TraceEventType.Information, 1, "Starting Update Process Attempt " + nAttempt.ToString());
				trace.Flush(); 

				// With this setting on, each attempt first resets the unit, waits the fixed 20 s,
				// then polls for up to about 22 s before reading versions.
				if (global::FirmwareUpdater.Properties.Settings.Default.Reset4100BeforeUpdate)
				{
					trace.TraceEvent(TraceEventType.Information, 1, "Reseting the Printer ");
					trace.Flush(); 

					mPrinter.Reset4100();
					Thread.Sleep(20000);	// 20s should be enough delay for the unit to enable its printer display

					if (!WaitForIdle( mPrinter, 20))
					{
						MessageBox.Show("Error updating.  The unit never came back online");
						return;
					}
				}
				// Versions are read once per attempt, before either file is sent; both update
				// decisions below use these values.
				if (mPrinter.ReadBytesFromPrinter(printerName, statusBytes, global::FirmwareUpdater.Properties.Settings.Default.TotalBytesToRead, ref nNumBytes))
				{
					System.Text.Encoding enc = System.Text.Encoding.ASCII;

					// Offsets and lengths come from settings; if an offset plus its length runs
					// past the buffer, GetString throws and the worker ends.
					firmwareVer = enc.GetString(statusBytes, global::FirmwareUpdater.Properties.Settings.Default.FirmwareByte, global::FirmwareUpdater.Properties.Settings.Default.FirmwareSize);
					lexFirmwareVer = enc.GetString(statusBytes, global::FirmwareUpdater.Properties.Settings.Default.LexFirmwareByte, global::FirmwareUpdater.Properties.Settings.Default.LexFirmwareSize);

					trace.TraceEvent(TraceEventType.Information, 1, "Current FW Versions");
					trace.TraceEvent(TraceEventType.Information, 1, "     " + firmwareVer);
					trace.TraceEvent(TraceEventType.Information, 1, "     " + lexFirmwareVer);
					trace.Flush(); 

					// AllowUpdateToOldVersion forces this step whatever the installed version, so
					// the same file can be sent again or an older one installed.
					if (global::FirmwareUpdater.Properties.Settings.Default.AllowUpdateToOldVersion ||
						DoesLexNeedUpdating(lexFirmwareVer, global::FirmwareUpdater.Properties.Settings.Default.LexFirmwareVer))
					{
                        backgroundWorkerUpdateFirmware.ReportProgress(25, nAttempt.ToString());

						// An UnlockCommandFile setting of zero or one character skips the unlock
						// step entirely; a missing file is only logged, and the firmware is still
						// sent.
						if (global::FirmwareUpdater.Properties.Settings.Default.UnlockCommandFile.Length > 1)
						{
							mPrinter.sFile = Path.Combine(Application.StartupPath, global::FirmwareUpdater.Properties.Settings.Default.UnlockCommandFile);
							if (System.IO.File.Exists(mPrinter.sFile))
							{
								trace.TraceEvent(TraceEventType.Information, 1, "Sending Unlock Command File: " + mPrinter.sFile);
								trace.Flush(); 

								mPrinter.PrintRawFile();
								trace.TraceEvent(TraceEventType.Information, 1, "Sleeping 1s");
								trace.Flush(); 

								Thread.Sleep(1000);
							}
							else
								trace.TraceEvent(TraceEventType.Information, 1, "Unlock Command File not found: " + mPrinter.sFile);
						}


						// The unlock file and the firmware file are both sent through
						// PrintRawFile, so sFile must be set before each call.
						mPrinter.sFile = Path.Combine(Application.StartupPath, global::FirmwareUpdater.Properties.Settings.Default.LexFirmwareFile);

						trace.TraceEvent(TraceEventType.Information, 1, "Sending FW File " + mPrinter.sFile);
						trace.Flush(); 
						
						mPrinter.PrintRawFile();
						trace.TraceEvent(TraceEventType.Information, 1, "Sleeping 70s");
						trace.Flush(); 
						
						// The fixed 70 s pause comes before any polling; the wait below then adds
						// up to about 62 s more.
						Thread.Sleep(70000);
						backgroundWorkerUpdateFirmware.ReportProgress(50, nAttempt.ToString());
						if (!WaitForIdle(mPrinter, 60))
						{
							MessageBox.Show("Error updating.  The unit never came back online");
							return;
						}
					}
					// The main firmware decision still uses firmwareVer read before this attempt's
					// first step, not a fresh read.
					backgroundWorkerUpdateFirmware.ReportProgress(60, nAttempt.ToString());
					if (global::FirmwareUpdater.Properties.Settings.Default.AllowUpdateToOldVersion ||
							DoesFWNeedUpdating(firmwareVer, global::FirmwareUpdater.Properties.Settings.Default.FirmwareVer))
					{
                        backgroundWorkerUpdateFirmware.ReportProgress(75, nAttempt.ToString());
                        mPrinter.sFile = Path.Combine(Application.StartupPath, global::FirmwareUpdater.Properties.Settings.Default.FirmwareFile);
						trace.TraceEvent(TraceEventType.Information, 1, "Sending FW File " + mPrinter.sFile);
						trace.Flush(); 
						
						mPrinter.PrintRawFile();
						trace.TraceEvent(TraceEventType.Information, 1, "Sleeping 80s");
						trace.Flush(); 
						
						// After the 80 s pause and the RequestTorlafenStatus call with its 5 s
						// pause, up to 120 retries allow about 122 s of polling.
						Thread.Sleep(80000);
						backgroundWorkerUpdateFirmware.ReportProgress(80, nAttempt.ToString());
						nNumBytes = 0;

						mPrinter.RequestTorlafenStatus();
						Thread.Sleep(5000);
						if (!WaitForIdle(mPrinter, 120))
						{
							MessageBox.Show("Error updating.  The unit never came back online");
							return;
						}
					}
					// 100 is reported whenever the read succeeded, even when neither step ran
					// because both versions were current.
					backgroundWorkerUpdateFirmware.ReportProgress(100, nAttempt.ToString());
				}
				// The one-minute pause between attempts applies only when repeats are configured,
				// and it also follows the last attempt before the worker ends.
				if (global::FirmwareUpdater.Properties.Settings.Default.TestUpdateRepeats > 1)
				{
					trace.TraceEvent(TraceEventType.Information, 1, "Sleeping for 1 min after attempt " + nAttempt.ToString());
					trace.Flush(); 
					
					Thread.Sleep(60000);
				}
				nAttempt++;
			}
        }
        /// <summary>
        /// Raised on the UI thread, so it may set control text directly. The bar is a marquee, so
        /// the percentage only chooses a caption; 60 and any other value leave the caption
        /// unchanged.
        /// </summary>
        private void backgroundWorkerUpdateFirmware_ProgressChanged(object sender,
            System.ComponentModel.ProgressChangedEventArgs e)
        {
            String sAttempt = (String)e.UserState;
            String sAttemptIdentifier;
            // Attempt "0" adds no suffix, so a single-run update shows plain captions, while later
            // attempts append "(Attempt n)".
            if (sAttempt != "0")
                sAttemptIdentifier = "(Attempt " + sAttempt + ")";
            else
                sAttemptIdentifier = "";

            if (e.ProgressPercentage == 0)
                progressBarXUpdating.Text = "Starting Update..." + sAttemptIdentifier;
            else if (e.ProgressPercentage == 25)
                progressBarXUpdating.Text = "Updating Main Board (Do NOT power off unit)..." + sAttemptIdentifier;
            else if (e.ProgressPercentage == 50)
                progressBarXUpdating.Text = "Waiting for update..." + sAttemptIdentifier;
            else if (e.ProgressPercentage == 75)
                progressBarXUpdating.Text = "Updating Control Board (Do NOT power off unit)..." + sAttemptIdentifier;
            else if (e.ProgressPercentage == 80)
                progressBarXUpdating.Text = "Waiting for update..." + sAttemptIdentifier;
            else if (e.ProgressPercentage == 100)
                progressBarXUpdating.Text = "Update Complete..." + sAttemptIdentifier;
            
        }
        /// <summary>
        /// Returns true only when the installed number is strictly lower; equal numbers count as
        /// current.
        /// </summary>
        bool DoesXiLexNeedUpdating(int nInstalled, int nOnDisc)
        {
            if (nInstalled < nOnDisc)
                return true;

            return false;
        }
        /// <summary>
        /// Reads four two-digit numbers from the fixed positions 6–7, 8–9, 10–11 and 13–14 of each
        /// string and compares them in the order third, first, second, fourth, returning at the
        /// first group that differs. For example, installed groups 05,07,10,02 and disc groups
        /// 04,09,10,03 give equal third groups, then 05 &gt; 04, so the result is false. The
        /// positions are absolute, so a string shorter than 15 characters or with a non-digit there
        /// throws, and nothing here catches it.
        /// </summary>
        bool DoesLexNeedUpdating(string sInstalled, string sOnDisc)
        {
            // 006500.107.206.140
            // 006571.108.203.107

            string sIns1, sIns2, sIns3, sIns4;
            string sDisc1, sDisc2, sDisc3, sDisc4;
            int nIns1, nIns2, nIns3, nIns4, nDisc1, nDisc2, nDisc3, nDisc4;

            //006.500.107.206.140
            sIns1 = sInstalled[6].ToString() + sInstalled[7].ToString();
            sIns2 = sInstalled[8].ToString() + sInstalled[9].ToString();
            sIns3 = sInstalled[10].ToString() + sInstalled[11].ToString();
            sIns4 = sInstalled[13].ToString() + sInstalled[14].ToString();

            sDisc1 = sOnDisc[6].ToString() + sOnDisc[7].ToString();
            sDisc2 = sOnDisc[8].ToString() + sOnDisc[9].ToString();
            sDisc3 = sOnDisc[10].ToString() + sOnDisc[11].ToString();
            sDisc4 = sOnDisc[13].ToString() + sOnDisc[14].ToString();

            nIns1 = Convert.ToInt32(sIns1);
            nIns2 = Convert.ToInt32(sIns2);
            nIns3 = Convert.ToInt32(sIns3);
            nIns4 = Convert.ToInt32(sIns4);

            nDisc1 = Convert.ToInt32(sDisc1);
            nDisc2 = Convert.ToInt32(sDisc2);
            nDisc3 = Convert.ToInt32(sDisc3);
            nDisc4 = Convert.ToInt32(sDisc4);

            if (nIns3 > nDisc3)
                return false;
            if (nIns3 < nDisc3)
                return true;

            if (nIns1 > nDisc1)
                return false;
            if (nIns1 < nDisc1)
                return true;

            if (nIns2 > nDisc2)
                return false;
            if (nIns2 < nDisc2)
                return true;

            if (nIns4 > nDisc4)
                return false;
            if (nIns4 < nDisc4)
                return true;

            // All four groups are equal, so the versions match and no update is needed.
            return false;
        }
        /// <summary>
        /// Compares a dotted version with an optional date part and returns true when the disc
        /// release is newer. Any index or parse failure is caught and also returns true, so an
        /// unreadable installed string is treated as outdated.
        /// </summary>
        bool DoesFWNeedUpdating(string sInstalled, string sOnDisc)
        {
            try
            {
                // Get year (4 digits starting at 11 )
                // Get Month (2 digits starting at 5 )
                // Get Day (2 digits starting at 8 )
                // 3.0.0.9  11/17/2017 5:53 AM
                // 01.07.00.05 03/07/2018

                int nYear1, nYear2, nMonth1, nMonth2, nDay1, nDay2;

                // Convert.ToInt32 on a char yields its character code, which keeps digits in their
                // numeric order. A larger first character returns false and a smaller one true;
                // an equal one falls through to the later checks.
                if (Convert.ToInt32(sInstalled[0]) > Convert.ToInt32(sOnDisc[0])) // Test kernel
                    return false;
                if (Convert.ToInt32(sInstalled[0]) < Convert.ToInt32(sOnDisc[0]))
                    return true;


                // Strings longer than three characters compare characters 2 and 3; shorter ones
                // compare character 2 only. For example, an installed '3' against a disc '4' at
                // position 2 returns true before any date is read.
                if (sInstalled.Length>3)
                {
                    if (Convert.ToInt32(sInstalled[2]) > Convert.ToInt32(sOnDisc[2]))
                        return false;
                    if (Convert.ToInt32(sInstalled[2]) < Convert.ToInt32(sOnDisc[2]))
                        return true;

                    if (Convert.ToInt32(sInstalled[3]) > Convert.ToInt32(sOnDisc[3]))
                        return false;

                    if (Convert.ToInt32(sInstalled[3]) < Convert.ToInt32(sOnDisc[3]))
                        return true;
                }
                else
                {
                    if (Convert.ToInt32(sInstalled[2]) > Convert.ToInt32(sOnDisc[2]))
                        return false;
                    if (Convert.ToInt32(sInstalled[2]) < Convert.ToInt32(sOnDisc[2]))
                        return true;
                }


                // Once the version characters tie, the date fields decide in year, month, day
                // order; each uses fixed offsets, so a string without a date in those places
                // throws and lands in the catch.
                nYear1 = Convert.ToInt32(sInstalled.Substring(11, 4));
                nYear2 = Convert.ToInt32(sOnDisc.Substring(11, 4));

                nMonth1 = Convert.ToInt32(sInstalled.Substring(5, 2));
                nMonth2 = Convert.ToInt32(sOnDisc.Substring(5, 2));

                nDay1 = Convert.ToInt32(sInstalled.Substring(8, 2));
                nDay2 = Convert.ToInt32(sOnDisc.Substring(8, 2));

                if (nYear1 > nYear2)
                    return false;
                if (nYear1 < nYear2)
                    return true;

                if (nMonth1 > nMonth2)
                    return false;
                if (nMonth1 < nMonth2)
                    return true;

                if (nDay1 > nDay2)
                    return false;
                if (nDay1 < nDay2)
                    return true;

                return false;
            }
            catch
            {
                // Reached on any exception, including a disc string shorter than the installed
                // one.
                return true;
            }

        }

        /// <summary>
        /// Reads the selected printer on the UI thread, blocking it for the length of the read, and
        /// rebuilds the message label in DotNetBar markup. fAfterUpdate only changes the wording
        /// from "needs updating" or "up to date" to "failed" or "successful". It needs a valid
        /// SelectedIndex, because Items[-1] throws.
        /// </summary>
        private void UpdateUI(bool fAfterUpdate)
        {
            bool fNeedsUpdating = false;
            string sTemp;
            PrintLabel mPrinter = new PrintLabel();
            mPrinter.sPrinter = comboBoxExPrinters.Items[comboBoxExPrinters.SelectedIndex].ToString();
            string firmwareVer;
            string lexFirmwareVer;
            byte[] statusBytes = new byte[global::FirmwareUpdater.Properties.Settings.Default.TotalBytesToRead];
            uint nNumBytes = 0;
            string sLexmarkVersion;
            string sTorlafen;
            if (mPrinter.ReadBytesFromPrinter(mPrinter.sPrinter, statusBytes, global::FirmwareUpdater.Properties.Settings.Default.TotalBytesToRead, ref nNumBytes))
            {
                // A read that succeeds but returns fewer bytes than TotalBytesToRead is shown as a
                // communication error rather than parsed.
                if (nNumBytes == global::FirmwareUpdater.Properties.Settings.Default.TotalBytesToRead)
                {
                    System.Text.Encoding enc = System.Text.Encoding.ASCII;

                    firmwareVer = enc.GetString(statusBytes, global::FirmwareUpdater.Properties.Settings.Default.FirmwareByte, global::FirmwareUpdater.Properties.Settings.Default.FirmwareSize);
                    lexFirmwareVer = enc.GetString(statusBytes, global::FirmwareUpdater.Properties.Settings.Default.LexFirmwareByte, global::FirmwareUpdater.Properties.Settings.Default.LexFirmwareSize);

                    // Either component being outdated marks the whole unit as needing an update;
                    // the two checks below repeat the same comparisons to colour each version on
                    // its own.
                    if (DoesFWNeedUpdating(firmwareVer, global::FirmwareUpdater.Properties.Settings.Default.FirmwareVer) ||
                        DoesLexNeedUpdating(lexFirmwareVer, global::FirmwareUpdater.Properties.Settings.Default.LexFirmwareVer))
                    {
                        if (fAfterUpdate)
                            sTemp = "<b><font Size = \"12\">Firmware update FAILED!</font></b><br/><br/>";
                        else
                            sTemp = "<b><font Size = \"12\">Firmware NEEDS updating!</font></b><br/><br/>";
                        fNeedsUpdating = true;
                        buttonX1.Enabled = true;  // always enabled
                    }
                    else
                    {

                        if (fAfterUpdate)
                            sTemp = "<b><font Size = \"12\">Firmware update Successful!</font></b><br/><br/>";
                        else
                            sTemp = "<b><font Size = \"12\">Firmware is already updated.</font></b><br/><br/>";
                        // When the unit is current, the update button stays usable only if
                        // AllowUpdateToOldVersion is set, matching the worker's forced path.
                        if (global::FirmwareUpdater.Properties.Settings.Default.AllowUpdateToOldVersion)
                            buttonX1.Enabled = true;  // always enabled
                        else
                            buttonX1.Enabled = false;
                        fNeedsUpdating = false;
                    }

                    if (DoesFWNeedUpdating(firmwareVer, global::FirmwareUpdater.Properties.Settings.Default.FirmwareVer))
                    {
                        sTorlafen = "<font Color = \"Red\">" + firmwareVer + "</font>";
                    }
                    else
                        sTorlafen = firmwareVer;

                    // This check trims the string first, while the combined check above does not;
                    // the comparison reads fixed positions, so the two results can differ if
                    // padding comes before the version.
                    if (DoesLexNeedUpdating(lexFirmwareVer.Trim(), global::FirmwareUpdater.Properties.Settings.Default.LexFirmwareVer))
                    {
                        sLexmarkVersion = "<font Color = \"Red\">(" + lexFirmwareVer.Trim() + ")</font>";
                    }
                    else
                    {
                        sLexmarkVersion = "(" + lexFirmwareVer.Trim() + ")";
                    }

                    // The latest versions shown are the raw setting strings, the same ones the
                    // comparisons use.
                    sTemp += "Current Version<br/>" +
                                "<span align=\"left\" width=\"10\"></span>" +
                                sTorlafen + " " + sLexmarkVersion + "<br/><br/>" +
                                "Latest Version<br/>" +
                                "<span align=\"left\" width=\"10\"></span>" +
                                global::FirmwareUpdater.Properties.Settings.Default.FirmwareVer +
                                " (" + global::FirmwareUpdater.Properties.Settings.Default.LexFirmwareVer + ")";

                    // The hint to press the button appears only before an update, never on the
                    // result screen.
                    if (!fAfterUpdate && fNeedsUpdating)
                        sTemp += "<br/><br/>To update firmware click the \"Update Firmware\" button below.";
                    labelXMsg.Text = sTemp;
                }
                else
                {
                    labelXMsg.Text = "Error: Cannot communicate with printer.";
                    buttonX1.Enabled = false;
                }

            }
            else
            {
                labelXMsg.Text = "Error: Cannot communicate with printer.";
                buttonX1.Enabled = false;
            }
        }
        /// <summary>
        /// Fills the printer list from WMI, then sets the title and does the first status read.
        /// Setting SelectedIndex to 0 raises SelectedIndexChanged, which already runs UpdateUI, so
        /// the call at the end reads the printer a second time.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            trace.TraceEvent(TraceEventType.Information, 1, "form loaded");
            
            // Search thru all printers and see if we have a driver match
            ObjectQuery pq = new ObjectQuery("select * from Win32_Printer");
            // Default authentication with impersonation makes the local WMI query run under the
            // current user's identity.
            ConnectionOptions coo = new ConnectionOptions();
            coo.Authentication = AuthenticationLevel.Default;
            coo.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope ms = new ManagementScope("\\\\" + Environment.MachineName, coo);

            ManagementObjectSearcher mos = new ManagementObjectSearcher(ms, pq);

            ManagementObjectCollection ret = mos.Get();
            if (ret != null)
            {
                foreach (ManagementObject mo in ret)
                {
                    // Only an exact, case-sensitive match on the PrinterDriver setting puts a
                    // printer in the list, which is added by its Name.
                    if (mo.Properties["DriverName"].Value.ToString() == global::FirmwareUpdater.Properties.Settings.Default.PrinterDriver)
                    {
                        comboBoxExPrinters.Items.Add(mo.Properties["Name"].Value.ToString());
                    }
                }
            }
       

            // With no matching printer, the form closes from inside Load, and the return skips the
            // title and status setup.
            if (comboBoxExPrinters.Items.Count > 0)
                comboBoxExPrinters.SelectedIndex = 0;
            else
            {
                MessageBox.Show("You must have an " + global::FirmwareUpdater.Properties.Settings.Default.PrinterDriver + " installed to update the firmware.  Please install the printer and try again.");
                Close();
                return;
            }

            this.Text =  global::FirmwareUpdater.Properties.Settings.Default.Title;
            progressBarXUpdating.Visible = false;
            UpdateUI(false);
        }

        private void comboBoxExPrinters_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateUI(false);
        }

        /// <summary>
        /// Both buttons and the printer list are disabled before the worker starts, so it cannot be
        /// started again while busy, which BackgroundWorker rejects, another printer's status cannot
        /// replace the result, and the form cannot be closed mid-update; the title bar's close is
        /// refused in Form1_FormClosing. The printer name is read here on the UI thread and handed
        /// over as the argument.
        /// </summary>
        private void buttonX1_Click(object sender, EventArgs e)
        {
            this.labelXMsg.Text = "";
            buttonX1.Enabled = false;
            buttonX2.Enabled = false;
            comboBoxExPrinters.Enabled = false;
            progressBarXUpdating.Visible = true;
            string printerName = comboBoxExPrinters.Items[comboBoxExPrinters.SelectedIndex].ToString();
            backgroundWorkerUpdateFirmware.RunWorkerAsync(printerName);
        }

        /// <summary>
        /// Runs on the UI thread after the worker ends for any reason, including an early return or
        /// an exception; UpdateUI(true) then re-reads the printer, and the success or failure shown
        /// comes from that read alone.
        /// </summary>
        private void backgroundWorkerUpdateFirmware_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            progressBarXUpdating.Visible = false;
            // Only the close button and the printer list are re-enabled here; UpdateUI decides
            // whether the update button comes back.
            buttonX2.Enabled = true;
            comboBoxExPrinters.Enabled = true;
            UpdateUI(true);
        }

        private void buttonX2_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            e.Cancel = backgroundWorkerUpdateFirmware.IsBusy;
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.comboBoxExPrinters = new DevComponents.DotNetBar.Controls.ComboBoxEx();
            this.buttonX1 = new DevComponents.DotNetBar.ButtonX();
            this.buttonX2 = new DevComponents.DotNetBar.ButtonX();
            this.labelXMsg = new DevComponents.DotNetBar.LabelX();
            this.progressBarXUpdating = new DevComponents.DotNetBar.Controls.ProgressBarX();
            this.backgroundWorkerUpdateFirmware = new System.ComponentModel.BackgroundWorker();
            this.labelX1 = new DevComponents.DotNetBar.LabelX();
            this.SuspendLayout();
            // 
            // comboBoxExPrinters
            // 
            this.comboBoxExPrinters.DisplayMember = "Text";
            this.comboBoxExPrinters.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.comboBoxExPrinters.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBoxExPrinters.FormattingEnabled = true;
            this.comboBoxExPrinters.ItemHeight = 16;
            this.comboBoxExPrinters.Location = new System.Drawing.Point(68, 20);
            this.comboBoxExPrinters.Name = "comboBoxExPrinters";
            this.comboBoxExPrinters.Size = new System.Drawing.Size(348, 22);
            this.comboBoxExPrinters.Style = DevComponents.DotNetBar.eDotNetBarStyle.Office2007;
            this.comboBoxExPrinters.TabIndex = 0;
            this.comboBoxExPrinters.SelectedIndexChanged += new System.EventHandler(this.comboBoxExPrinters_SelectedIndexChanged);
            // 
            // buttonX1
            // 
            this.buttonX1.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.buttonX1.CallBasePaintBackground = true;
            this.buttonX1.ColorTable = DevComponents.DotNetBar.eButtonColor.Flat;
            this.buttonX1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonX1.Location = new System.Drawing.Point(84, 225);
            this.buttonX1.Name = "buttonX1";
            this.buttonX1.Size = new System.Drawing.Size(114, 38);
            this.buttonX1.Style = DevComponents.DotNetBar.eDotNetBarStyle.Office2007;
            this.buttonX1.TabIndex = 1;
            this.buttonX1.Text = "Update Firmware";
            this.buttonX1.Click += new System.EventHandler(this.buttonX1_Click);
            // 
            // buttonX2
            // 
            this.buttonX2.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.buttonX2.CallBasePaintBackground = true;
            this.buttonX2.ColorTable = DevComponents.DotNetBar.eButtonColor.Flat;
            this.buttonX2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonX2.Location = new System.Drawing.Point(214, 225);
            this.buttonX2.Name = "buttonX2";
            this.buttonX2.Size = new System.Drawing.Size(114, 38);
            this.buttonX2.Style = DevComponents.DotNetBar.eDotNetBarStyle.Office2007;
            this.buttonX2.TabIndex = 2;
            this.buttonX2.Text = "Close";
            this.buttonX2.Click += new System.EventHandler(this.buttonX2_Click);
            // 
            // labelXMsg
            // 
            // 
            // 
            // 
            this.labelXMsg.BackgroundStyle.Class = "";
            this.labelXMsg.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
            this.labelXMsg.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelXMsg.Location = new System.Drawing.Point(12, 48);
            this.labelXMsg.Name = "labelXMsg";
            this.labelXMsg.Size = new System.Drawing.Size(404, 171);
            this.labelXMsg.TabIndex = 3;
            // 
            // progressBarXUpdating
            // 
            // 
            // 
            // 
            this.progressBarXUpdating.BackgroundStyle.Class = "";
            this.progressBarXUpdating.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
            this.progressBarXUpdating.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.progressBarXUpdating.Location = new System.Drawing.Point(12, 71);
            this.progressBarXUpdating.Name = "progressBarXUpdating";
            this.progressBarXUpdating.ProgressType = DevComponents.DotNetBar.eProgressItemType.Marquee;
            this.progressBarXUpdating.Size = new System.Drawing.Size(404, 36);
            this.progressBarXUpdating.TabIndex = 4;
            this.progressBarXUpdating.TextVisible = true;
            // 
            // backgroundWorkerUpdateFirmware
            // 
            this.backgroundWorkerUpdateFirmware.WorkerReportsProgress = true;
            this.backgroundWorkerUpdateFirmware.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerUpdateFirmware_DoWork);
            this.backgroundWorkerUpdateFirmware.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerUpdateFirmware_RunWorkerCompleted);
            this.backgroundWorkerUpdateFirmware.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorkerUpdateFirmware_ProgressChanged);
            // 
            // labelX1
            // 
            this.labelX1.AutoSize = true;
            // 
            // 
            // 
            this.labelX1.BackgroundStyle.Class = "";
            this.labelX1.BackgroundStyle.CornerType = DevComponents.DotNetBar.eCornerType.Square;
            this.labelX1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelX1.Location = new System.Drawing.Point(12, 22);
            this.labelX1.Name = "labelX1";
            this.labelX1.Size = new System.Drawing.Size(41, 17);
            this.labelX1.TabIndex = 5;
            this.labelX1.Text = "Printer";
            this.labelX1.TextAlignment = System.Drawing.StringAlignment.Far;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(428, 275);
            this.Controls.Add(this.labelX1);
            this.Controls.Add(this.progressBarXUpdating);
            this.Controls.Add(this.labelXMsg);
            this.Controls.Add(this.buttonX2);
            this.Controls.Add(this.buttonX1);
            this.Controls.Add(this.comboBoxExPrinters);
            this.Name = "Form1";
            this.Text = "LX900 Firmware Updater";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Stays null unless the designer adds components to it; Dispose checks for that before
        /// disposing.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private LabelX labelX1;
    }
}
