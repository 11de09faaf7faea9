using System;
using System.IO;

namespace PRIRATIX.Modular.Log
{
    /// <summary>
    /// Appends one timestamped line per message, with its level, to the file given to the
    /// constructor. Safe to share between threads.
    /// </summary>
    public class Logger
    {
        private readonly string path;
        private readonly object locker = new object();

        public Logger(string path)
        {
            this.path = path;
        }

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss:fff}][{1}]{2}{3}", DateTime.Now, level, message, Environment.NewLine);
            lock (locker)
            {
                File.AppendAllText(path, line);
            }
        }
    }
}
