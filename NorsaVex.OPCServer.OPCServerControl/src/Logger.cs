/*
 * Provides one process-wide log4net logger, created in a static initializer that reads and watches
 * a config file in the application base directory. Callers reach it through the static Log
 * property. SetConfigFile and setLevel can later replace the configuration or change the level of
 * that named logger at runtime. LogSystemInfo writes a snapshot of runtime, memory and selected
 * WMI hardware and OS properties. Every static helper catches and discards its own exceptions, so
 * a failure in logging setup or reporting never reaches the caller.
 */
using System;
using System.Collections;
using System.IO;
using System.Management;
using System.Reflection;
using log4net;
using log4net.Config;
using log4net.Repository;
using log4net.Repository.Hierarchy;

namespace NorsaVex.OPCServer.OPCServerControl
{
    public sealed class Logger
    {
        /// <summary>
        /// The logger is fetched under this name and looked up again by setLevel, so a level change
        /// only affects Log while both use the same name.
        /// </summary>
        private const string LOGGERNAME = "NorsaVex.OPCServer.OPCServerControl";
        const string DEFAULT_CONFIGFILE = "logger.log.config";
        private log4net.ILog log;
        /// <summary>
        /// Built when the class is first used, so the first access to Log is what loads the config
        /// file.
        /// </summary>
        private static Logger instance = new Logger(LOGGERNAME, DEFAULT_CONFIGFILE);
        private static readonly object instanceLock = new object();

        public static ILog Log
        {
            get
            {
                return instance.log;
            }
        }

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
                // Strips up to two extensions: "App.x.exe" becomes "App", and "App.exe" also
                // becomes "App" because the second call finds no extension.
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
                // null when none matches.
                foreach (Assembly _assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (_assembly.GetName().Name == this.ReleaseAppName)
                    {
                        return _assembly;
                    }
                }

                return null;
            }
        }

        Logger(string loggerName, string configFile)
        {
            // The logger is obtained before configuring, so Log still returns a logger object when
            // the config file is missing or invalid and the exception below is discarded.
            this.log = LogManager.GetLogger(loggerName);

            try
            {
                configFile = this.CurrentDirectory + configFile;
                // ConfigureAndWatch reloads the configuration whenever the file changes, without
                // restarting the application.
                XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// sets the log4net configuration file, given relative to the application base directory
        /// </summary>
        /// <param name="configFile"></param>
        public static void SetConfigFile(string configFile)
        {
            try
            {
                // The path is built by plain string concatenation with the base directory, and the
                // watched file then replaces the configuration loaded at startup.
                configFile = AppDomain.CurrentDomain.BaseDirectory + configFile;
                XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// sets log level programmatically
        /// allows: OFF, SEVERE, ERROR, WARN,  INFO, DEBUG,  FINE,  FINER,  FINEST,  ALL
        /// </summary>
        /// <param name="level"></param>
        public static void setLevel(string level)
        {
            try
            {
                // Looks up the same named logger that Log returns and sets its level from the
                // repository's level map; any exception is discarded, and the level is then left
                // unchanged.
                Hierarchy h = (Hierarchy)LogManager.GetRepository();
                log4net.Repository.Hierarchy.Logger l = (log4net.Repository.Hierarchy.Logger)h.GetLogger(LOGGERNAME);
                l.Level = h.LevelMap[level];
            }
            catch (Exception)
            {
            }
        }

        public static void LogSystemInfo()
        {
            // Any exception from WMI or from logging ends the report at that point without
            // reaching the caller.
            try
            {
                Logger.Log.Info("------ System Info ------");
                Logger.Log.Info(".NET CLR Version: " + Environment.Version.ToString());
                Logger.Log.Info("Machine Name: " + Environment.MachineName);
                // Integer division truncates to whole megabytes: a working set of 52,428,800 bytes
                // logs as 50 Mb.
                Logger.Log.Info("Allocated Memory to Process Context: " + (Environment.WorkingSet / 1024 / 1024).ToString() + " Mb");

                // Whitelists of property names to print for each WMI class; every other property
                // of an instance is skipped.
                var CPUsettings = new ArrayList();
                CPUsettings.Add("Name");
                CPUsettings.Add("CurrentClockSpeed");
                CPUsettings.Add("Status");

                var RAMsettings = new ArrayList();
                RAMsettings.Add("BankLabel");
                RAMsettings.Add("Capacity");

                var OSsettings = new ArrayList();
                OSsettings.Add("Caption");
                OSsettings.Add("Version");
                OSsettings.Add("ServicePackMajorVersion");
                OSsettings.Add("SerialNumber");
                OSsettings.Add("InstallDate");
                OSsettings.Add("WindowsDirectory");
                OSsettings.Add("Status");
                OSsettings.Add("OSLanguage");
                OSsettings.Add("CodeSet");
                OSsettings.Add("CountryCode");
                OSsettings.Add("CurrentTimeZone");
                OSsettings.Add("Locale");
                OSsettings.Add("FreePhysicalMemory");
                OSsettings.Add("FreeSpaceInPagingFiles");
                OSsettings.Add("FreeVirtualMemory");

                // Sections are logged in this array order: CPU, then physical memory, then
                // operating system, each under its banner.
                string[] wmiClasses = { "Win32_Processor", "Win32_PhysicalMemory", "Win32_OperatingSystem" };

                foreach (var wmiClass in wmiClasses)
                {
                    if (wmiClass == "Win32_Processor")
                    {
                        Logger.Log.Info("------ CPU ------");
                    }
                    else if (wmiClass == "Win32_OperatingSystem")
                    {
                        Logger.Log.Info("------ Operating System ------");
                    }
                    else if (wmiClass == "Win32_PhysicalMemory")
                    {
                        Logger.Log.Info("------ Physical Memory ------");
                    }

                    // LOOK UP INFO
                    ManagementClass mc = new ManagementClass(wmiClass);
                    ManagementObjectCollection moc = mc.GetInstances();
                    // Each instance is logged in turn, so a machine with several memory modules
                    // prints BankLabel and Capacity once per module.
                    foreach (ManagementObject mo in moc)
                    {
                        foreach (PropertyData property in mo.Properties)
                        {
                            try
                            {
                                // IF FIELD IS RELEVANT, PRINT IT!
                                if ((wmiClass == "Win32_Processor" && CPUsettings.Contains(property.Name)) || (wmiClass == "Win32_PhysicalMemory" && RAMsettings.Contains(property.Name)) || (wmiClass == "Win32_OperatingSystem" && OSsettings.Contains(property.Name)))
                                {
                                    // A property whose value is null makes ToString throw; the
                                    // handler below swallows that, so only that one property is
                                    // left out.
                                    Logger.Log.Info(property.Name + ": " + mo[property.Name].ToString());
                                }

                            }
                            catch (NullReferenceException)
                            {

                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
