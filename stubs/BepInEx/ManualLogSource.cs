// Stand-in for the BepInEx 5 plug-in loader, written for this project from what the plug-in
// calls. It is not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// A named log. Each call writes one line "[Level  :Source] message" to stdout, appends it to
    /// Paths.BepInExRootPath/LogOutput.log and keeps it in Lines (the newest 10000) for tests.
    /// </summary>
    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        /// <summary>Every line written by any source, oldest first. Lock on it to read while logging runs.</summary>
        public static List<string> Lines { get; } = new List<string>();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogFatal(object data) => Write("Fatal", data);
        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogMessage(object data) => Write("Message", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (Gate)
            {
                lock (Lines)
                {
                    Lines.Add(line);
                    if (Lines.Count > 10000) Lines.RemoveRange(0, Lines.Count - 10000);
                }
                Console.Out.WriteLine(line);
                try
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
