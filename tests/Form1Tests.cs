/*
 * Drives the whole program through Window. Each test lays out simulated printers as folders,
 * starts Program.Main over them, and reads Form1's private controls by reflection on its UI
 * thread. The update tests copy the firmware files beside the test host and click the update
 * button. They record the progress bar's captions, compare the bytes each printer received, and
 * rewrite the status file mid-update to act as the unit reporting its new versions. The version
 * tests call Form1's private check methods directly on an object whose constructor was never run.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using FirmwareUpdater.Properties;
using Xunit;

namespace FirmwareUpdater.Tests
{
    public class Form1Tests
    {
        /// <summary>
        /// Both old versions sort below the configured ones, so a status block built from them
        /// reads as a unit that needs updating.
        /// </summary>
        const string OldFirmware = "1.05 01/15/2017";
        const string OldLexFirmware = "LEXFW-021017.02";
        /// <summary>
        /// Status("1.05 01/15/2017", "LEXFW-021017.02") gives "I1.05 01/15/2017LEXFW-021017.02\n".
        /// </summary>
        static readonly string Outdated = Window.Status(OldFirmware, OldLexFirmware);
        static readonly string Current = Window.Status(Settings.Default.FirmwareVer, Settings.Default.LexFirmwareVer);
        static readonly string Driver = Settings.Default.PrinterDriver;
        /// <summary>
        /// The order matters: firmware[0], [1] and [2] in the update tests are the unlock command,
        /// the Lex firmware and the main firmware, in the order the unit must receive them.
        /// </summary>
        static readonly string[] FirmwareFiles = { Settings.Default.UnlockCommandFile, Settings.Default.LexFirmwareFile, Settings.Default.FirmwareFile };

        [Fact]
        public void StartWritesItsLinesToTheLogWithTheirTime()
        {
            // The log file outlives the runs, so only the bytes past its length before this start
            // are checked.
            long before = File.Exists(Window.LogFile) ? new FileInfo(Window.LogFile).Length : 0;
            using (new Window().Printer("P1", Driver, Outdated).Start())
            {
                string added;
                // FileShare.ReadWrite lets the log be opened while the program may still be
                // appending to it.
                using (var log = new FileStream(Window.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(log))
                {
                    log.Position = before;
                    added = reader.ReadToEnd();
                }
                // Each line starts with the listener's yyyy-MM-dd HH:mm:ss.fff stamp and a space,
                // for example 2018-03-07 09:15:02.123.
                Assert.Matches(@"(?m)^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} %+   FWUpdate Starting   %+$", added);
                Assert.Matches(@"(?m)^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} Test Trace$", added);
                Assert.Matches(@"(?m)^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} form loaded$", added);
            }
        }

        [Fact]
        public void ListHoldsOnlyPrintersWithTheConfiguredDriver()
        {
            // Other has a different driver and must be left out. The names are sorted before
            // comparing because the folder enumeration order is not fixed.
            using (var window = new Window().Printer("P1", Driver, Outdated).Printer("Other", "Another Driver", Outdated)
                                             .Printer("P2", Driver, Current).Start())
            {
                var list = window.Field<ComboBox>("comboBoxExPrinters");
                Assert.Equal(new[] { "P1", "P2" }, window.Get(form => list.Items.Cast<string>().OrderBy(name => name).ToArray()));
                Assert.Equal(0, window.Get(form => list.SelectedIndex));
                Assert.Equal(Settings.Default.Title, window.Get(form => form.Text));
            }
        }

        /// <summary>
        /// The cases are: both versions old, which marks both red and enables the button; both
        /// current; only the Lex version old, which marks only that one red; a status cut short
        /// before its newline; and no status file at all. The last two show the communication
        /// error.
        /// </summary>
        [Theory]
        [InlineData("I" + OldFirmware + OldLexFirmware + "\n", true, "<b><font Size = \"12\">Firmware NEEDS updating!</font></b>",
            "<font Color = \"Red\">1.05 01/15/2017</font> <font Color = \"Red\">(LEXFW-021017.02)</font>",
            "Latest Version<br/><span align=\"left\" width=\"10\"></span>1.07 03/07/2018 (LEXFW-021118.05)",
            "To update firmware click the \"Update Firmware\" button below.")]
        [InlineData("I1.07 03/07/2018LEXFW-021118.05\n", false, "<b><font Size = \"12\">Firmware is already updated.</font></b>",
            "Current Version<br/><span align=\"left\" width=\"10\"></span>1.07 03/07/2018 (LEXFW-021118.05)<br/>")]
        [InlineData("I1.07 03/07/2018" + OldLexFirmware + "\n", true, "Firmware NEEDS updating!",
            "</span>1.07 03/07/2018 <font Color = \"Red\">(LEXFW-021017.02)</font>")]
        [InlineData("I1.07 03/07", false, "Error: Cannot communicate with printer.")]
        [InlineData(null, false, "Error: Cannot communicate with printer.")]
        public void StatusShowsTheVersionsAndWhetherTheUnitNeedsUpdating(string status, bool updateEnabled, params string[] shown)
        {
            // A null status makes Printer write no status file for P1.
            using (var window = new Window().Printer("P1", Driver, status).Start())
            {
                string message = window.Message;
                foreach (string part in shown)
                    Assert.Contains(part, message);
                Assert.Equal(updateEnabled, window.UpdateEnabled);
            }
        }

        [Fact]
        public void ChoosingAnotherPrinterShowsItsStatus()
        {
            // Which printer the list selects first is not assumed; first records it, and each
            // expectation is chosen from it.
            using (var window = new Window().Printer("P1", Driver, Outdated).Printer("P2", Driver, Current).Start())
            {
                var list = window.Field<ComboBox>("comboBoxExPrinters");
                string first = window.Get(form => (string)list.SelectedItem);
                Assert.Contains(first == "P1" ? "NEEDS updating" : "already updated", window.Message);
                // The index is set on the UI thread through Get, so Form1's selection handler runs
                // there as it would for a user's choice.
                window.Get(form => list.SelectedIndex = 1);
                Assert.Contains(first == "P1" ? "already updated" : "NEEDS updating", window.Message);
                Assert.Equal(first == "P2", window.UpdateEnabled);
            }
        }

        [Fact]
        public void AllowUpdateToOldVersionEnablesUpdateOnACurrentUnit()
        {
            // Settings.Default is shared by the whole process, so the finally block puts the value
            // back before any other test reads it.
            Settings.Default["AllowUpdateToOldVersion"] = true;
            try
            {
                using (var window = new Window().Printer("P1", Driver, Current).Start())
                {
                    Assert.Contains("Firmware is already updated.", window.Message);
                    Assert.True(window.UpdateEnabled);
                }
            }
            finally
            {
                Settings.Default["AllowUpdateToOldVersion"] = false;
            }
        }

        [Fact]
        public void CloseButtonClosesTheWindow()
        {
            using (var window = new Window().Printer("P1", Driver, Outdated).Start())
            {
                // Get needs a return value, so the lambda returns 0 after clicking.
                window.Get(form => { window.Field<Button>("buttonX2").PerformClick(); return 0; });
                // Closed waits up to 10 seconds for Program.Main to return.
                Assert.True(window.Closed(10));
            }
        }

        /// <summary>
        /// Form1 looks for the firmware files beside the running executable, which under the test
        /// runner is the test host: they are put there for the run.
        /// </summary>
        static string[] PutFirmwareBesideTheHost()
        {
            // Copies from the test output folder to Application.StartupPath, overwriting any
            // earlier copy. The returned texts are compared against what the printer received.
            foreach (string file in FirmwareFiles)
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Application.StartupPath, file), true);
            return FirmwareFiles.Select(file => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file))).ToArray();
        }

        static void RemoveFirmwareBesideTheHost()
        {
            foreach (string file in FirmwareFiles)
                File.Delete(Path.Combine(Application.StartupPath, file));
        }

        static ConcurrentQueue<string> StartUpdate(Window window)
        {
            var captions = new ConcurrentQueue<string>();
            window.Get(form =>
            {
                var bar = window.Field<Control>("progressBarXUpdating");
                // The handler is added before the click, on the UI thread, so the first caption is
                // not missed. The queue is read later from the test thread.
                bar.TextChanged += delegate { captions.Enqueue(bar.Text); };
                window.Field<Button>("buttonX1").PerformClick();
                return 0;
            });
            return captions;
        }

        [Fact]
        public void UpdateSendsTheFilesInOrderAndSucceedsWhenTheUnitReportsTheNewVersions()
        {
            string[] firmware = PutFirmwareBesideTheHost();
            try
            {
                using (var window = new Window().Printer("P1", Driver, Outdated).Start())
                {
                    var captions = StartUpdate(window);
                    // Closing while an update runs must be refused, so the window is still open a
                    // second later.
                    window.Get(form => { form.Close(); return 0; });   // as the title bar's close
                    Assert.False(window.Closed(1));
                    // The status changes to the current versions only after the main firmware has
                    // arrived, so the check after the update is the one that sees them.
                    Window.Until(() => window.Received("P1").Contains(firmware[2]), 200);
                    window.SetStatus("P1", Current);
                    Window.Until(() => window.Message.Contains("Firmware update Successful!"), 200);

                    // Unlock command, Lex firmware and main firmware arrive in that order,
                    // followed by a single status request.
                    Assert.Equal(firmware[0] + firmware[1] + firmware[2] + "STATUS\r\n", window.Received("P1"));
                    Assert.Equal(new[] { "Starting Update...", "Updating Main Board (Do NOT power off unit)...", "Waiting for update...",
                                         "Updating Control Board (Do NOT power off unit)...", "Waiting for update...", "Update Complete..." },
                                 captions.ToArray());
                    Assert.False(window.UpdateEnabled);
                    Assert.True(window.Get(form => window.Field<Button>("buttonX2").Enabled));
                }
            }
            finally
            {
                RemoveFirmwareBesideTheHost();
            }
        }

        [Fact]
        public void UpdateOfTheLexFirmwareAloneFailsWhenTheUnitKeepsItsVersion()
        {
            string[] firmware = PutFirmwareBesideTheHost();
            try
            {
                // The main version is current and only the Lex version is old. The status file is
                // never rewritten, so the unit still reports the old Lex version after the update.
                using (var window = new Window().Printer("P1", Driver, Window.Status(Settings.Default.FirmwareVer, OldLexFirmware)).Start())
                {
                    StartUpdate(window);
                    // The printer list is locked while the update runs and is unlocked again once
                    // it ends.
                    Assert.False(window.Get(form => window.Field<Control>("comboBoxExPrinters").Enabled));   // no other printer can be chosen mid-update
                    Window.Until(() => window.Message.Contains("Firmware update FAILED!"), 200);
                    Assert.True(window.Get(form => window.Field<Control>("comboBoxExPrinters").Enabled));
                    // Only the unlock command and the Lex firmware are sent; the main firmware is
                    // skipped because it is already current.
                    Assert.Equal(firmware[0] + firmware[1], window.Received("P1"));
                    Assert.True(window.UpdateEnabled);
                }
            }
            finally
            {
                RemoveFirmwareBesideTheHost();
            }
        }

        /// <summary>Calls one of Form1's version checks, which use no state of the window.</summary>
        static bool Check(string method, string installed, string onDisc)
        {
            // GetUninitializedObject skips Form1's constructor, so no controls or handles are
            // created. Each check is a private instance method that takes the installed version
            // first, then the disc version.
            return (bool)typeof(Form1).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                                      .Invoke(FormatterServices.GetUninitializedObject(typeof(Form1)), new object[] { installed, onDisc });
        }

        [Theory]
        [InlineData("2.01 01/01/2017", "1.07 03/07/2018", false)]   // first character larger
        [InlineData("1.19 01/01/2020", "2.01 01/01/2019", true)]    // first character smaller, character 2 larger
        [InlineData("1.17 01/01/2017", "1.07 03/07/2018", false)]   // character 2 larger
        [InlineData("1.06 01/01/2020", "1.07 03/07/2018", true)]    // character 3 smaller
        [InlineData("1.07 12/31/2017", "1.07 03/07/2018", true)]    // year first
        [InlineData("1.07 04/01/2018", "1.07 03/07/2018", false)]   // then month
        [InlineData("1.07 03/06/2018", "1.07 03/07/2018", true)]    // then day
        [InlineData("1.07 03/07/2018", "1.07 03/07/2018", false)]   // the same release
        [InlineData("1.1", "1.0", false)]                           // three characters: character 2 alone
        [InlineData("1.07", "1.07 03/07/2018", true)]               // unreadable: no date
        public void FirmwareNeedsUpdatingWhenTheDiscReleaseIsNewer(string installed, string onDisc, bool expected)
        {
            Assert.Equal(expected, Check("DoesFWNeedUpdating", installed, onDisc));
        }

        /// <summary>
        /// Example: installed LEXFW-091017.09 against disc LEXFW-021118.05. The third groups decide
        /// first, and 17 is less than 18, so the result is true even though the first group 09 is
        /// larger than 02.
        /// </summary>
        [Theory]
        [InlineData("LEXFW-091017.09", "LEXFW-021118.05", true)]    // the third group decides first
        [InlineData("LEXFW-011918.09", "LEXFW-021118.05", true)]    // then the first
        [InlineData("LEXFW-021218.01", "LEXFW-021118.05", false)]   // then the second
        [InlineData("LEXFW-021118.04", "LEXFW-021118.05", true)]    // then the fourth
        [InlineData("LEXFW-021118.05", "LEXFW-021118.05", false)]   // the same release
        public void LexFirmwareNeedsUpdatingByItsGroupsInOrder(string installed, string onDisc, bool expected)
        {
            Assert.Equal(expected, Check("DoesLexNeedUpdating", installed, onDisc));
        }
    }
}
