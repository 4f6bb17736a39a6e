using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FirmwareUpdater.Tests
{
    /// <summary>
    /// Simulated printers in a temporary PRINTERS_DIR, and the program started over them on a UI
    /// thread of its own through Program.Main, as the exe starts.
    /// </summary>
    sealed class Window : IDisposable
    {
        /// <summary>
        /// Mono's WinForms posts every BackgroundWorker report to the first UI thread it met, so all
        /// windows run, one after another, on one UI thread that lives as long as the tests.
        /// </summary>
        static readonly BlockingCollection<Action> UiThreadWork = new BlockingCollection<Action>();

        static Window()
        {
            var thread = new Thread(() => { foreach (Action work in UiThreadWork.GetConsumingEnumerable()) work(); });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ExampleVendor", "FimrwareUpdater", "UpdateTrace.log");

        public readonly string PrintersDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();

        public Form1 Form { get; private set; }

        /// <summary>A status block laid out by the settings' offsets; the status byte is idle.</summary>
        public static string Status(string firmwareVer, string lexFirmwareVer)
        {
            return "I" + firmwareVer + lexFirmwareVer + "\n";
        }

        public Window Printer(string name, string driver, string status)
        {
            Directory.CreateDirectory(Path.Combine(PrintersDir, name));
            File.WriteAllText(Path.Combine(PrintersDir, name, "driver"), driver + "\n");
            if (status != null)
                SetStatus(name, status);
            return this;
        }

        public void SetStatus(string printer, string status)
        {
            File.WriteAllText(Path.Combine(PrintersDir, printer, "status"), status);
        }

        public string Received(string printer)
        {
            string file = Path.Combine(PrintersDir, printer, "received");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        public Window Start()
        {
            Environment.SetEnvironmentVariable("PRINTERS_DIR", PrintersDir);
            UiThreadWork.Add(() =>
            {
                typeof(Form1).Assembly.EntryPoint.Invoke(null, null);
                ended.Set();
            });
            Form = Until(() => Application.OpenForms.Count > 0 ? Application.OpenForms[0] as Form1 : null, 30);
            Until(() => Form.IsHandleCreated && Message.Length > 0, 30);   // Load has read the printer
            return this;
        }

        public T Field<T>(string name)
        {
            return (T)typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        public T Get<T>(Func<Form1, T> read)
        {
            return (T)Form.Invoke(new Func<T>(() => read(Form)));
        }

        public string Message
        {
            get { return Get(form => Field<Control>("labelXMsg").Text); }
        }

        public bool UpdateEnabled
        {
            get { return Get(form => Field<Control>("buttonX1").Enabled); }
        }

        public static T Until<T>(Func<T> value, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            T found;
            while (Equals(found = value(), default(T)))
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
            return found;
        }

        /// <summary>Whether the window has closed and Program.Main has returned.</summary>
        public bool Closed(int seconds)
        {
            return ended.Wait(seconds * 1000);
        }

        public void Dispose()
        {
            if (!Closed(0))
            {
                Form.Invoke(new Action(Form.Close));
                Closed(30);
            }
            Directory.Delete(PrintersDir, true);
        }
    }
}
