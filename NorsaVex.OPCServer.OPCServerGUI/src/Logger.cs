/*
 * Wraps one named log4net logger for the application, and every caller writes through the static
 * Log property. A static instance is created when the class is first used; it loads an XML
 * configuration file from the application base directory and watches that file for changes.
 * SetConfigFile and setLevel change the configuration or the named logger's level later.
 * LogSystemInfo writes a snapshot of runtime, CPU, memory and operating system details queried
 * through WMI. The context properties read the application domain to find the program's name,
 * folder and assembly. Errors from configuration and from the queries are caught and ignored.
 */
using log4net;
using System;
using System.Collections;
using System.IO;
using System.Management;
using System.Reflection;

namespace NorsaVex.OPCServer.OPCServerGUI
{
    public sealed class Logger
    {
        private const string LOGGERNAME = "NorsaVex.OPCServer.OPCServerGUI";
        private const string DEFAULT_CONFIGFILE = "logger.log.config";

        private ILog log;

        //Singleton code
        private static readonly Object instanceLock = new Object();
        /// <summary>
        /// The instance is created by this static initialiser, so the config file is loaded before
        /// the first access to Log. setLevel looks up the same logger name that is passed here.
        /// </summary>
        private static Logger instance = new Logger(LOGGERNAME, DEFAULT_CONFIGFILE);

        public static ILog Log
        {
            get { return instance.log; }
        }

        //Context informations
        public String AppName
        {
            get { return AppDomain.CurrentDomain.FriendlyName; }
        }

        public String ReleaseAppName
        {
            // The extension is stripped twice, so a domain name such as App.vshost.exe becomes
            // App, and App.exe also becomes App.
            get { return Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(this.AppName)); }
        }

        public String CurrentDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public Assembly Assembly
        {
            get
            {
                Assembly[] assemblys = AppDomain.CurrentDomain.GetAssemblies();
                foreach (System.Reflection.Assembly assm in assemblys)
                {
                    // Returns the first loaded assembly whose simple name matches, or null when
                    // none does.
                    if (assm.GetName().Name == this.ReleaseAppName)
                    {
                        return assm;
                    }
                }
                return null;
            }
        }

        //CTOR
        private Logger(String loggerName, String configFile)
        {
            this.log = LogManager.GetLogger(loggerName);

            try
            {
                // The file name is resolved against the application base directory, not the
                // working directory.
                configFile = this.CurrentDirectory + configFile;
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));
            }
            catch (Exception)
            {
            }
        }

        public static void SetConfigFile(String configFile)
        {
            try
            {
                configFile = AppDomain.CurrentDomain.BaseDirectory + configFile;
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));
            }
            catch (Exception)
            {
            }
        }

        public static void setLevel(String level)
        {
            try
            {
                log4net.Repository.Hierarchy.Hierarchy h = ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository());
                log4net.Repository.Hierarchy.Logger l = ((log4net.Repository.Hierarchy.Logger)h.GetLogger(LOGGERNAME));
                // The level name, such as DEBUG or INFO, is looked up in the repository's level
                // map. If the repository or logger is of another type, the casts fail and the call
                // does nothing.
                l.Level = h.LevelMap[level];
            }
            catch (Exception)
            {
            }
        }

        public static void LogSystemInfo()
        {
            try
            {
                Log.Info("------ System Info ------");
                Log.Info(".NET CLR Version: " + Environment.Version.ToString());
                Log.Info("Machine Name: " + Environment.MachineName);
                // Integer division truncates to whole megabytes; for example, a working set of
                // 52,428,800 bytes is logged as 50 Mb.
                Log.Info("Allocated Memory to Process Context: " + (Environment.WorkingSet / 1024 / 1024).ToString() + " Mb");

                ArrayList cpuList = new ArrayList();
                cpuList.Add("Name");
                cpuList.Add("CurrentClockSpeed");
                cpuList.Add("Status");

                ArrayList memoryList = new ArrayList();
                memoryList.Add("BankLabel");
                memoryList.Add("Capacity");

                ArrayList osList = new ArrayList();
                osList.Add("Caption");
                osList.Add("Version");
                osList.Add("ServicePackMajorVersion");
                osList.Add("SerialNumber");
                osList.Add("InstallDate");
                osList.Add("WindowsDirectory");
                osList.Add("Status");
                osList.Add("OSLanguage");
                osList.Add("CodeSet");
                osList.Add("CountryCode");
                osList.Add("CurrentTimeZone");
                osList.Add("Locale");
                osList.Add("FreePhysicalMemory");
                osList.Add("FreeSpaceInPagingFiles");
                osList.Add("FreeVirtualMemory");

                // Each WMI class gets a header line, followed only by the properties named in its
                // matching list above.
                string[] WMIPath = { "Win32_Processor", "Win32_PhysicalMemory", "Win32_OperatingSystem" };

                foreach (String path in WMIPath)
                {
                    if (path == "Win32_Processor")
                    {
                        Log.Info("------ CPU ------");
                    }
                    else if (path == "Win32_OperatingSystem")
                    {
                        Log.Info("------ Operating System ------");
                    }
                    else if (path == "Win32_PhysicalMemory")
                    {
                        Log.Info("------ Physical Memory ------");
                    }

                    ManagementClass managClass = new ManagementClass(path);
                    ManagementObjectCollection managCollec = managClass.GetInstances();
                    foreach (ManagementObject managObj in managCollec)
                    {
                        foreach (PropertyData prop in managObj.Properties)
                        {
                            try
                            {
                                if ((path == "Win32_Processor" && cpuList.Contains(prop.Name)) ||
                                    (path == "Win32_PhysicalMemory" && memoryList.Contains(prop.Name)) ||
                                    (path == "Win32_OperatingSystem" && osList.Contains(prop.Name)))
                                {
                                    // A property with no value makes ToString throw
                                    // NullReferenceException, which skips just that property and
                                    // lets the loop continue.
                                    Log.Info(prop.Name + ": " + managObj[prop.Name].ToString());
                                }
                            }
                            catch (System.NullReferenceException)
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
