/*
 * Provides one shared log4net logger for the whole interface. It is configured from an XML file
 * next to the executable and reached through the static Log property. The single instance is
 * created when the type is initialized, so the logger and its default configuration exist before
 * Log can hand them out. SetConfigFile and setLevel can change the configuration or the level
 * afterwards. LogSystemInfo writes runtime, CPU, memory and operating system details through the
 * same logger, reading them from WMI. Every configuration step and the system report swallow their
 * own exceptions, so none of them throws to callers.
 */
using log4net;
using log4net.Config;
using log4net.Repository.Hierarchy;
using System;
using System.IO;
using System.Collections;
using System.Management;
using System.Reflection;
using System.Diagnostics;

namespace NorsaVex.OPCServer.UAInterface
{
    /// <summary>
    /// Sealed with a private constructor, so the only instance is the static one held in instance.
    /// </summary>
    public sealed class Logger
    {
        public string AppName
        {
            get
            {
                return AppDomain.CurrentDomain.FriendlyName;
            }
        }

        public string ReleaseAppName
        {
            get
            {
                // Removes up to two trailing extensions, e.g. "Server.vshost.exe" gives
                // "Server.vshost" and then "Server"; for "Server.exe" the second call finds no
                // extension and leaves "Server".
                return Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(this.AppName));
            }
        }

        public string CurrentDirectory
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        public Assembly Assembly
        {
            get
            {
                // Returns the first loaded assembly whose simple name equals ReleaseAppName, or
                // null when none of the assemblies currently loaded in the domain matches.
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly a in assemblies)
                {
                    if (a.GetName().Name == this.ReleaseAppName)
                    {
                        return a;
                    }
                }
                return null;
            }
        }

        private ILog log;
        /// <summary>
        /// Built during type initialization, which runs the constructor below and loads the default
        /// configuration file before Log first returns the logger.
        /// </summary>
        private static Logger instance = new Logger(LOGGERNAME, DEFAULT_CONFIGFILE);
        private const string LOGGERNAME = "NorsaVex.OPCServer.UAInterface";
        private const string DEFAULT_CONFIGFILE = "logger.log.config";
        private static readonly object instanceLock = new object();

        private Logger(string loggerName, string configFile)
        {
            // The logger is fetched by name before configuring, so Log returns a usable ILog even
            // if loading the configuration fails.
            log = LogManager.GetLogger(loggerName);
            try
            {
                // The file name is appended directly to the application base directory, so the
                // file is read from beside the executable, not from the working directory.
                configFile = this.CurrentDirectory + configFile;
                // ConfigureAndWatch also watches the file and reloads the configuration when it
                // changes while the process runs.
                XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));
            }
            catch (Exception)
            {
                ;
            }
        }

        public static void SetConfigFile(string configFile)
        {
            try
            {
                // Uses the same lookup as the constructor: the name is taken relative to the
                // application base directory, then loaded and watched, with any error ignored.
                configFile = System.AppDomain.CurrentDomain.BaseDirectory + configFile;
                XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));
            }
            catch (Exception)
            {
                ;
            }

        }

        /// <summary>
        /// Set the Level of an Logger e.g. OFF, FATAL, ERROR, (WARN), INFO, DEBUG, ALL
        /// </summary>
        /// <param name="level">The Name of the level to be set</param>
        public static void setLevel(string level)
        {
            try
            {
                // The casts assume the default hierarchical log4net repository; if the cast or the
                // lookup throws, the level stays as it was.
                Hierarchy loggerHierarchy = (Hierarchy)LogManager.GetRepository();
                log4net.Repository.Hierarchy.Logger l = (log4net.Repository.Hierarchy.Logger)loggerHierarchy.GetLogger(LOGGERNAME);
                // The level is found by its name in the repository's level map, so the string has
                // to match a registered level name such as DEBUG.
                l.Level = loggerHierarchy.LevelMap[level];
            }
            catch (Exception)
            {
                ;
            }
        }

        /// <summary>
        /// Gets an instance of the logger
        /// </summary>
        public static ILog Log
        {
            get
            {
                return instance.log;
            }
        }

        /// <summary>
        /// Log information about CPU, Operating System, Environment
        /// </summary>
        public static void LogSystemInfo()
        {
            try
            {
                Log.Info("------ " + "System Info" + " ------");
                Log.Info(".NET CLR Version: " + Environment.Version);
                Log.Info("Machine Name: " + Environment.MachineName);
                // WorkingSet is in bytes; two integer divisions give whole megabytes, e.g.
                // 157286400 bytes is logged as 150 Mb.
                Log.Info("Allocated Memory to Process Context: " + (Environment.WorkingSet / 1024 / 1024) + " Mb");

                // Per-class lists of WMI property names; only these properties are logged and
                // every other property of an instance is skipped.
                ArrayList processor = new ArrayList();
                processor.Add("Name");
                processor.Add("CurrentClockSpeed");
                processor.Add("Status");

                ArrayList physicalmemory = new ArrayList();
                physicalmemory.Add("BankLabel");
                physicalmemory.Add("Capacity");

                ArrayList operatingsystem = new ArrayList();
                operatingsystem.Add("Caption");
                operatingsystem.Add("Version");
                operatingsystem.Add("ServicePackMajorVersion");
                operatingsystem.Add("SerialNumber");
                operatingsystem.Add("InstallDate");
                operatingsystem.Add("WindowsDirectory");
                operatingsystem.Add("Status");
                operatingsystem.Add("OSLanguage");
                operatingsystem.Add("CodeSet");
                operatingsystem.Add("CountryCode");
                operatingsystem.Add("CurrentTimeZone");
                operatingsystem.Add("Locale");
                operatingsystem.Add("FreePhysicalMemory");
                operatingsystem.Add("FreeSpaceInPagingFiles");
                operatingsystem.Add("FreeVirtualMemory");

                // Processed in this order, so the log shows a CPU section, then Physical Memory,
                // then Operating System.
                string[] wmiClasses = new string[] { "Win32_Processor", "Win32_PhysicalMemory", "Win32_OperatingSystem" };

                foreach (string wmiClass in wmiClasses)
                {
                    if (wmiClass == "Win32_Processor")
                    {
                        Log.Info("------ " + "CPU" + " ------");
                    }
                    if (wmiClass == "Win32_OperatingSystem")
                    {
                        Log.Info("------ " + "Operating System" + " ------");
                    }
                    if (wmiClass == "Win32_PhysicalMemory")
                    {
                        Log.Info("------ " + "Physical Memory" + " ------");
                    }
                    ManagementClass mgmtClass = new ManagementClass(wmiClass);
                    // Every instance is logged, so a machine with several processors or memory
                    // modules gives one block of properties per instance.
                    foreach (ManagementObject mo in mgmtClass.GetInstances())
                    {
                        foreach (PropertyData property in mo.Properties)
                        {
                            try
                            {
                                if (((wmiClass == "Win32_Processor") && processor.Contains(property.Name)) ||
                                    ((wmiClass == "Win32_PhysicalMemory") && physicalmemory.Contains(property.Name)) ||
                                    ((wmiClass == "Win32_OperatingSystem") && operatingsystem.Contains(property.Name))
                                    )
                                {
                                    // A property whose value is null makes ToString throw; the
                                    // catch below skips just that property and goes on with the
                                    // next one.
                                    Log.Info(property.Name + ": " + mo[property.Name].ToString());
                                }
                            }
                            catch (NullReferenceException) { }
                        }
                    }
                }

            }
            catch (Exception)
            {
                // Any other failure, such as WMI being unavailable, ends the report at that point
                // without reaching the caller.
                ;
            }
        }
    }
}
