// Stand-in for the SDK base (NormeTra.UaBase): the trace of the SDK modules, written to the trace file of the TraceSettings.
using System;
using System.IO;
using NormeTra.UaSchema;

namespace NormeTra.UaBase
{
    /// <summary>
    /// Names a trace module; the name selects the module's entry in TraceSettings.ModuleSettings.
    /// The static members trace under the default level of the settings.
    /// </summary>
    public class TraceModuleInfo
    {
        public string Name { get; set; }

        public static bool IncludeInterfaceCall { get { return TraceLog.Includes(null, TraceLog.InterfaceCall); } }
        public static bool IncludeProgramFlow { get { return TraceLog.Includes(null, TraceLog.ProgramFlow); } }

        public static void InterfaceCall(string format, params object[] args) { TraceLog.Write(null, TraceLog.InterfaceCall, null, format, args); }
        public static void ProgramFlow(string format, params object[] args) { TraceLog.Write(null, TraceLog.ProgramFlow, null, format, args); }
        public static void Warning(string format, params object[] args) { TraceLog.Write(null, TraceLog.Warning, null, format, args); }
        public static void Error(Exception e, string format, params object[] args) { TraceLog.Write(null, TraceLog.Error, e, format, args); }
    }

    /// <summary>
    /// The module of the communication stack ("NormeTra.Stack").
    /// </summary>
    public class TraceStackModuleInfo : TraceModuleInfo
    {
        public TraceStackModuleInfo()
        {
            Name = "NormeTra.Stack";
        }
    }

    /// <summary>
    /// The trace of one module: its level comes from the module's entry in the settings, or the default level.
    /// </summary>
    public class TraceBase<T> where T : TraceModuleInfo, new()
    {
        private static readonly string s_module = new T().Name;

        public static bool IncludeData { get { return TraceLog.Includes(s_module, TraceLog.Data); } }
        public static bool IncludeProgramFlow { get { return TraceLog.Includes(s_module, TraceLog.ProgramFlow); } }
        public static bool IncludeInterfaceCall { get { return TraceLog.Includes(s_module, TraceLog.InterfaceCall); } }
        public static bool IncludeWarning { get { return TraceLog.Includes(s_module, TraceLog.Warning); } }

        public static void Data(string format, params object[] args) { TraceLog.Write(s_module, TraceLog.Data, null, format, args); }
        public static void ProgramFlow(string format, params object[] args) { TraceLog.Write(s_module, TraceLog.ProgramFlow, null, format, args); }
        public static void InterfaceCall(string format, params object[] args) { TraceLog.Write(s_module, TraceLog.InterfaceCall, null, format, args); }
        public static void Info(string format, params object[] args) { TraceLog.Write(s_module, TraceLog.Info, null, format, args); }
        public static void Warning(string format, params object[] args) { TraceLog.Write(s_module, TraceLog.Warning, null, format, args); }
        public static void Warning(Exception e, string format, params object[] args) { TraceLog.Write(s_module, TraceLog.Warning, e, format, args); }
        public static void Error(string format, params object[] args) { TraceLog.Write(s_module, TraceLog.Error, null, format, args); }
        public static void Error(Exception e, string format, params object[] args) { TraceLog.Write(s_module, TraceLog.Error, e, format, args); }
        public static void Error(StatusCode status) { TraceLog.Write(s_module, TraceLog.Error, null, "{0}", new object[] { status }); }
    }

    /// <summary>
    /// The trace without a module: it uses the default level of the settings.
    /// </summary>
    public class TraceBase
    {
        /// <summary>
        /// Makes the settings the ones of every module; the trace file is reopened. When the file cannot be opened,
        /// throwOnError decides between an exception and no trace.
        /// </summary>
        public static void ApplyGlobalSettings(TraceSettings settings, bool throwOnError)
        {
            TraceLog.Apply(settings, throwOnError);
        }

        public static bool IncludeInterfaceCall { get { return TraceLog.Includes(null, TraceLog.InterfaceCall); } }
        public static bool IncludeProgramFlow { get { return TraceLog.Includes(null, TraceLog.ProgramFlow); } }

        public static void InterfaceCall(string format, params object[] args) { TraceLog.Write(null, TraceLog.InterfaceCall, null, format, args); }
        public static void ProgramFlow(string format, params object[] args) { TraceLog.Write(null, TraceLog.ProgramFlow, null, format, args); }
        public static void Error(Exception e, string format, params object[] args) { TraceLog.Write(null, TraceLog.Error, e, format, args); }
    }

    /// <summary>
    /// The trace without a module, as the node managers use it.
    /// </summary>
    public static class Trace
    {
        public static bool IncludeData { get { return TraceLog.Includes(null, TraceLog.Data); } }
        public static bool IncludeProgramFlow { get { return TraceLog.Includes(null, TraceLog.ProgramFlow); } }

        public static void Data(string format, params object[] args) { TraceLog.Write(null, TraceLog.Data, null, format, args); }
        public static void ProgramFlow(string format, params object[] args) { TraceLog.Write(null, TraceLog.ProgramFlow, null, format, args); }
        public static void Warning(string format, params object[] args) { TraceLog.Write(null, TraceLog.Warning, null, format, args); }
    }

    /// <summary>
    /// The trace file: one line an entry. After MaxEntriesPerLog entries the file moves to the backup ".1" (older
    /// backups move up, at most MaxLogFileBackups are kept) and a new file begins.
    /// </summary>
    internal static class TraceLog
    {
        // Levels in rising detail; a module traces an entry when its level is at least the entry's.
        internal const int Error = 1;
        internal const int Warning = 2;
        internal const int SystemLevel = 3;
        internal const int Info = 4;
        internal const int InterfaceCall = 5;
        internal const int ProgramFlow = 7;
        internal const int Data = 8;

        private static readonly object s_lock = new object();
        private static TraceSettings s_settings;
        private static StreamWriter s_writer;
        private static uint s_entries;

        internal static void Apply(TraceSettings settings, bool throwOnError)
        {
            lock (s_lock)
            {
                Close();
                s_settings = settings;

                if (settings == null || !settings.MasterTraceEnabled || String.IsNullOrEmpty(settings.TraceFile))
                {
                    return;
                }

                try
                {
                    Open();
                }
                catch (Exception)
                {
                    Close();

                    if (throwOnError)
                    {
                        throw;
                    }
                }
            }
        }

        internal static bool Includes(string module, int level)
        {
            TraceSettings settings = s_settings;

            if (settings == null || !settings.MasterTraceEnabled)
            {
                return false;
            }

            TraceLevel moduleLevel = settings.DefaultTraceLevel;

            if (module != null && settings.ModuleSettings != null)
            {
                foreach (ModuleTraceSettings entry in settings.ModuleSettings)
                {
                    if (entry != null && entry.ModuleName == module)
                    {
                        if (!entry.TraceEnabled)
                        {
                            return false;
                        }

                        moduleLevel = entry.TraceLevel;
                        break;
                    }
                }
            }

            return Rank(moduleLevel) >= level;
        }

        internal static void Write(string module, int level, Exception e, string format, object[] args)
        {
            if (!Includes(module, level))
            {
                return;
            }

            string message = (args != null && args.Length > 0) ? String.Format(format, args) : format;

            if (e != null)
            {
                message += " " + e.GetType().Name + ": " + e.Message;
            }

            WriteLine(module ?? "NormeTra", LevelName(level), message);
        }

        /// <summary>
        /// Writes an entry whatever the levels are, when a trace file is open.
        /// </summary>
        internal static void WriteAlways(string module, string message)
        {
            WriteLine(module, "System", message);
        }

        private static void WriteLine(string module, string level, string message)
        {
            lock (s_lock)
            {
                if (s_writer == null)
                {
                    return;
                }

                try
                {
                    if (s_settings.MaxEntriesPerLog > 0 && s_entries >= s_settings.MaxEntriesPerLog)
                    {
                        Close();
                        MoveToBackups(s_settings.TraceFile, s_settings.MaxLogFileBackups);
                        Open();
                    }

                    s_writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}", DateTime.Now, module, level, message);
                    s_entries++;
                }
                catch (IOException)
                {
                    // A trace that cannot be written is dropped; the server goes on.
                }
            }
        }

        private static void Open()
        {
            string path = Path.GetFullPath(s_settings.TraceFile);
            string directory = Path.GetDirectoryName(path);

            if (!String.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            s_writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
            s_writer.AutoFlush = !s_settings.FastTrace;
            s_entries = 0;
        }

        private static void Close()
        {
            if (s_writer != null)
            {
                s_writer.Dispose();
                s_writer = null;
            }
        }

        private static void MoveToBackups(string traceFile, int backups)
        {
            string path = Path.GetFullPath(traceFile);

            if (backups <= 0)
            {
                File.Delete(path);
                return;
            }

            File.Delete(path + "." + backups);

            for (int ii = backups - 1; ii >= 1; ii--)
            {
                if (File.Exists(path + "." + ii))
                {
                    File.Move(path + "." + ii, path + "." + (ii + 1));
                }
            }

            File.Move(path, path + ".1");
        }

        private static int Rank(TraceLevel level)
        {
            switch (level)
            {
                case TraceLevel.Error: return Error;
                case TraceLevel.Warning: return Warning;
                case TraceLevel.System: return SystemLevel;
                case TraceLevel.Info: return Info;
                case TraceLevel.InterfaceCall: return InterfaceCall;
                case TraceLevel.Constructor: return 6;
                case TraceLevel.ProgramFlow: return ProgramFlow;
                case TraceLevel.Data: return Data;
                default: return 0;
            }
        }

        private static string LevelName(int level)
        {
            switch (level)
            {
                case Error: return "Error";
                case Warning: return "Warning";
                case Info: return "Info";
                case InterfaceCall: return "InterfaceCall";
                case ProgramFlow: return "ProgramFlow";
                default: return "Data";
            }
        }
    }
}
