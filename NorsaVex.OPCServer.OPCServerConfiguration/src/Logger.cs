/*
 * Wraps one log4net logger in a process-wide instance that is created and configured when the
 * class is first used, and exposes it through the static Log property. Configuration comes from a
 * file in the application's base directory, and log4net watches that file for changes.
 * SetConfigFile can point the repository at another file later, and setLevel can override this
 * named logger's level at run time. LogSystemInfo writes a one-off dump of runtime, processor,
 * memory and operating system details through the same logger. Every public static method swallows
 * its exceptions, so neither setup nor diagnostics stop the caller.
 */
using System;
using System.Collections;
using System.IO;
using System.Management;
using System.Reflection;
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Repository;
using log4net.Repository.Hierarchy;

namespace NorsaVex.OPCServer.OPCServerConfiguration
{
    public sealed class Logger
    {
        /// <summary>
        /// Runs during type initialization, so the first access to Log both creates the logger and
        /// loads the default configuration file. The constants it uses are compile-time values, so
        /// declaring them later in the class does not matter.
        /// </summary>
        private static Logger instance = new Logger(LOGGERNAME, DEFAULT_CONFIGFILE);
        private static readonly object instanceLock = new object();
        private const String LOGGERNAME = "NorsaVex.OPCServer.OPCServerConfiguration";
        private const String DEFAULT_CONFIGFILE = "logger.log.config";

        private ILog log;
        public static ILog Log { get { return instance.log; } }

        public String AppName { get { return AppDomain.CurrentDomain.FriendlyName; } }
        /// <summary>
        /// Strips up to two extensions from the domain's friendly name: "Server.test.exe" becomes
        /// "Server.test" and then "Server", while "Server.exe" becomes "Server" and stays "Server".
        /// </summary>
        public String ReleaseAppName { get { return Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(AppName)); } }
        public String CurrentDirectory { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public Assembly Assembly 
        { 
            get 
            {
                // Returns the first loaded assembly whose simple name matches ReleaseAppName, or
                // null when none matches. The list is scanned again on every read.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                { 
                    if (assembly.GetName().Name == ReleaseAppName)
                    {
                        return assembly;
                    }
                }
                return null;
            }
        }

        #region public interface

        private Logger(String loggerName, String configFile)
        {
                // The logger is fetched before configuration, so Log is usable even if the
                // configuration step below throws.
                log = LogManager.GetLogger(loggerName);
                try
                {
                    // Plain concatenation relies on BaseDirectory ending in a separator. Any
                    // exception from building the path or configuring is discarded.
                    configFile = CurrentDirectory + configFile;
                    XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));
                }
                catch (Exception) { }
            }
        


        /// <summary>
        /// Loads the log4net configuration from a specified file. It does not search for the file in common directories.
        /// </summary>
        public static void SetConfigFile(String configFile)
        {
            try
            {
                // Resolves the name against the base directory just as the constructor does and
                // reconfigures the default repository, which holds the logger behind Log. Failures
                // are ignored.
                configFile = AppDomain.CurrentDomain.BaseDirectory + configFile;
                XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));
            }
            catch (Exception)
            {

            }
        
        }
        #endregion public interface
        public static void setLevel(String level)
        {
            try
            {
                // Both casts assume the default repository is a log4net Hierarchy. The level is
                // looked up by name in its LevelMap, for example "DEBUG" or "WARN", and any
                // exception ends the method silently.
                Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
                log4net.Repository.Hierarchy.Logger logger = (log4net.Repository.Hierarchy.Logger)hierarchy.GetLogger(LOGGERNAME);
                logger.Level = hierarchy.LevelMap[level];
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
                Log.Info(".NET CLR Version: " + System.Environment.Version.ToString());
                Log.Info("Machine Name: " + System.Environment.MachineName);
                // WorkingSet is in bytes and the integer divisions truncate, so 157286400 bytes is
                // logged as 150 Mb.
                Log.Info("Allocated Memory to Process Context: " + (System.Environment.WorkingSet / 1024 / 1024).ToString() + " Mb");

                // For each WMI class, only properties named in its matching list are logged; all
                // other properties of each instance are skipped.
                ArrayList relevantProcessorProperties = new ArrayList();
                relevantProcessorProperties.Add("Name");
                relevantProcessorProperties.Add("CurrentClockSpeed");
                relevantProcessorProperties.Add("Status");

                ArrayList relevantMemoryProperties = new ArrayList();
                relevantMemoryProperties.Add("BankLabel");
                relevantMemoryProperties.Add("Capacity");

                ArrayList relevantOSProperties = new ArrayList();

                relevantOSProperties.Add("Caption");
                relevantOSProperties.Add("Version");
                relevantOSProperties.Add("ServicePackMajorVersion");
                relevantOSProperties.Add("SerialNumber");
                relevantOSProperties.Add("InstallDate");
                relevantOSProperties.Add("WindowsDirectory");
                relevantOSProperties.Add("Status");
                relevantOSProperties.Add("OSLanguage");
                relevantOSProperties.Add("CodeSet");
                relevantOSProperties.Add("CountryCode");
                relevantOSProperties.Add("CurrentTimeZone");
                relevantOSProperties.Add("Locale");
                relevantOSProperties.Add("FreePhysicalMemory");
                relevantOSProperties.Add("FreeSpaceInPagingFiles");
                relevantOSProperties.Add("FreeVirtualMemory");

                // Sections appear in this array's order: processor, physical memory, then
                // operating system. Each has its own header line and one block of properties per
                // WMI instance returned.
                foreach (String wmiClass in new String[] { "Win32_Processor", "Win32_PhysicalMemory", "Win32_OperatingSystem" })
                {
                    if (wmiClass == "Win32_Processor")
                    {
                        Log.Info("------ CPU ------");
                    }
                    else if (wmiClass == "Win32_OperatingSystem")
                    {
                        Log.Info("------ Operating System ------");
                    }
                    else if (wmiClass == "Win32_PhysicalMemory")
                    {
                        Log.Info("------ Physical Memory ------");
                    }

                    ManagementClass wmiMgmtClass = new ManagementClass(wmiClass);
                    foreach (ManagementObject wmiMgmtObject in wmiMgmtClass.GetInstances())
                    {
                        foreach (PropertyData wmiProperty in wmiMgmtObject.Properties)
                        {
                            try
                            {
                                if ((wmiClass == "Win32_Processor" && relevantProcessorProperties.Contains(wmiProperty.Name)) ||
                                    (wmiClass == "Win32_PhysicalMemory" && relevantMemoryProperties.Contains(wmiProperty.Name)) ||
                                    (wmiClass == "Win32_OperatingSystem" && relevantOSProperties.Contains(wmiProperty.Name)))
                                {
                                    // A null property value makes ToString throw, and the catch
                                    // below skips just that property. Any other failure ends the
                                    // whole dump silently in the outer catch.
                                    Log.Info(wmiProperty.Name + ": " + wmiMgmtObject[wmiProperty.Name].ToString());
                                }
                            }
                            catch(NullReferenceException){}
                                
                            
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
