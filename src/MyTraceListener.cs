using System;
using System.Diagnostics;
using System.IO;

namespace FirmwareUpdater
{
    /// <summary>
    /// Appends each trace event to one file as one line, beginning with its time when
    /// TraceOutputOptions holds DateTime.
    /// </summary>
    public class MyTraceListener : TraceListener
    {
        private readonly string fileName;

        public MyTraceListener(string fileName)
        {
            this.fileName = fileName;
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            if ((TraceOutputOptions & TraceOptions.DateTime) != 0)
                message = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;
            WriteLine(message);
        }

        public override void Write(string message)
        {
            File.AppendAllText(fileName, message);
        }

        public override void WriteLine(string message)
        {
            Write(message + Environment.NewLine);
        }
    }
}
