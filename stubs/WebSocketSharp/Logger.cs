// Replacement for websocket-sharp's logger (namespace WebSocketSharp), which no registry here serves: the members
// SolnoDex calls. Lines "time|LEVEL|message" at or above Level are appended to File when File is set.
using System;
using System.IO;

namespace WebSocketSharp
{
    public enum LogLevel { Trace, Debug, Info, Warn, Error, Fatal }

    public class Logger
    {
        // One lock for all loggers: several sockets may write to the same file.
        private static readonly object fileLock = new object();

        public string File { get; set; }

        public LogLevel Level { get; set; } = LogLevel.Error;

        public void Trace(string message) => Write(LogLevel.Trace, message);
        public void Debug(string message) => Write(LogLevel.Debug, message);
        public void Info(string message) => Write(LogLevel.Info, message);
        public void Warn(string message) => Write(LogLevel.Warn, message);
        public void Error(string message) => Write(LogLevel.Error, message);
        public void Fatal(string message) => Write(LogLevel.Fatal, message);

        private void Write(LogLevel level, string message)
        {
            string file = File;
            if (level < Level || string.IsNullOrEmpty(file)) return;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + "|" + level.ToString().ToUpperInvariant() + "|" + (message ?? "").Replace("\r\n", " ").Replace('\n', ' ') + Environment.NewLine;
            lock (fileLock)
            {
                try
                {
                    System.IO.File.AppendAllText(file, line);
                }
                catch (IOException)
                {
                    // The file may be held by another writer; the line is dropped rather than failing the socket.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
