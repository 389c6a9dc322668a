using RCM_WinSvc.Enums;
using RCM_WinSvc.Helper;
using System;
using System.IO;

namespace RCM_WinSvc.Loggers
{
    /// <summary>
    /// Priority's levels line up with LogType's: high is Error, unimportant Complete, system
    /// Warning and normal Info.
    /// </summary>
    public enum Priority { high, unimportant, system, normal }
    public enum LogType { Error, Complete, Warning, Info }

    /// <summary>
    /// Appends one timed line per call to the day's file in the LogFile folder of the module root.
    /// It never throws.
    /// </summary>
    public static class ServiceLogger
    {
        static readonly object FileLock = new object();

        public static void WriteToFile(string ServiceName, string MethodName, string Message, int Level)
        {
            try
            {
                string folder = Path.Combine(Utility.IxroLinModuleRoot(), FileDirectory.LogFile.ToString());
                lock (FileLock)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, $@"{DateTime.UtcNow:yyyyMMdd}.log"),
                        $@"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{(LogType)Level}] {ServiceName}.{MethodName}: {Message}{Environment.NewLine}");
                }
            }
            catch (Exception) { }
        }

        public static void WriteToFile(string ServiceName, string MethodName, string Message, Priority Level)
        {
            WriteToFile(ServiceName, MethodName, Message, (int)Level);
        }

        public static void WriteToFile(string ServiceName, string MethodName, string Message, LogType Level)
        {
            WriteToFile(ServiceName, MethodName, Message, (int)Level);
        }
    }
}
