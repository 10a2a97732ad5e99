/*
 * Appends timestamped messages to one file per level, such as Debug.log, in a Logs folder under
 * the current working directory. All writes share one lock, and I/O errors during a write are
 * swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace Fendavia
{
    public class Logger
    {
        static object locker;

        /// <summary>
        /// A relative path, so it depends on the working directory when the type initializes.
        /// </summary>
        static readonly string LogFolder = Path.Combine(".", "Logs");

        static Logger()
        {
            locker = new object();
            // The folder is created once. If it is removed later, writes fail silently in
            // ThreadSafeWrite.
            if (!Directory.Exists(LogFolder)) Directory.CreateDirectory(LogFolder);
        }

        public static void Log(string message, LogLevel level)
        {
            ThreadSafeWrite(Path.Combine(LogFolder, level.ToString() + ".log"), message);
        }

        public static void Error(string message)
        {
            Log(message, LogLevel.Error);
        }

        public static void Debug(string message)
        {
            Log(message, LogLevel.Debug);
        }

        public static void Info(string message)
        {
            Log(message, LogLevel.Info);
        }

        private static void ThreadSafeWrite(string filename, string message)
        {
            lock (locker)
            {
                try
                {
                    // The file is opened and closed per message; FileShare.Read lets viewers read
                    // it meanwhile.
                    using (FileStream fileStream = new FileStream(filename, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.UTF8))
                    {
                        // Local time with four fractional second digits.
                        streamWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + " " + message);
                    }
                }
                catch
                { }
            }
        }
    }
}
