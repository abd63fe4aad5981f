// Stand-in for the SDK base (NormeTra.UaSchema): the trace settings of an application's configuration.
namespace NormeTra.UaSchema
{
    /// <summary>
    /// How much is traced. Both sets of names the callers use are kept, each level with its own
    /// value so that a stored name reads back as the same level.
    /// </summary>
    public enum TraceLevel
    {
        None = 0,
        Error = 1,
        Warning = 2,
        System = 3,
        Info = 4,
        InterfaceCall = 5,
        Constructor = 6,
        ProgramFlow = 7,
        Data = 8,
        Off = 9,
        Critical = 10,
        Always = 11,
        Information = 12,
        Debug = 13,
        StatusCodeValue = 14,
        More = 15
    }

    /// <summary>
    /// The trace of an application: a master switch and level, the trace file and its rollover,
    /// and per-module settings.
    /// </summary>
    public class TraceSettings
    {
        public bool MasterTraceEnabled { get; set; }
        public TraceLevel DefaultTraceLevel { get; set; }
        public string TraceFile { get; set; }
        public uint MaxEntriesPerLog { get; set; }
        public byte MaxLogFileBackups { get; set; }
        public bool FastTrace { get; set; }
        public ModuleTraceSettings[] ModuleSettings { get; set; }
    }

    /// <summary>
    /// The trace of one module ("NormeTra.Stack", "NormeTra.Server" …).
    /// </summary>
    public class ModuleTraceSettings
    {
        public string ModuleName { get; set; }
        public bool TraceEnabled { get; set; }
        public TraceLevel TraceLevel { get; set; }
    }
}
