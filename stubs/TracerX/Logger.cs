// Stand-in for the TracerX logging library: only the members this program calls. Each call is
// one line (time, level, logger name, the arguments) in XEventsProfiler.log in the temp folder.
using System;
using System.IO;

namespace TracerX
{
    public class Logger
    {
        private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "XEventsProfiler.log");
        private readonly string _name;

        private Logger(string name)
        {
            _name = name;
        }

        public static Logger GetLogger(string name)
        {
            return new Logger(name);
        }

        public void Info(params object[] items)
        {
            Write("INFO", items);
        }

        public void Error(params object[] items)
        {
            Write("ERROR", items);
        }

        private void Write(string level, object[] items)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}{4}", DateTime.Now, level, _name,
                string.Join(" ", items), Environment.NewLine);
            lock (LogFile)
            {
                File.AppendAllText(LogFile, line);
            }
        }
    }
}
