using log4net;

namespace NorsaVex.OPCServer.TCPLib
{
    /// <summary>
    /// Named logger of this library; its output goes wherever the hosting program has configured
    /// log4net.
    /// </summary>
    internal static class Logger
    {
        public static readonly ILog Log = LogManager.GetLogger("NorsaVex.OPCServer.TCPLib");
    }
}
