/*
 * Builds a multi-line text block for an About display from the version resource of a given
 * executable, its last write time, and details of the current machine and runtime. GetAboutInfo
 * appends one line at a time and calls IsInDebugMode on the loaded assembly to decide whether the
 * version line gets a (DEBUG) tag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace NorsaVex.OPCServer.OPCServerGUI
{
    public static class AboutInfo
    {
        public static String GetAboutInfo(String filePath)
        {
            String info = String.Empty;

            // Any exception ends the build early and the text gathered so far is returned. For
            // example, if the file cannot be loaded as an assembly, the result stops after the
            // version line with no trailing newline.
            try
            {
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(filePath);
                info = String.Format("{0}{1}", fvi.ProductName, Environment.NewLine);

                info += String.Format("Version {0}", fvi.ProductVersion);
                if (IsInDebugMode(Assembly.LoadFile(filePath)))
                {
                    info += " (DEBUG)" + Environment.NewLine;
                }
                else
                {
                    info += Environment.NewLine;
                }

                info += String.Format("created {0}{1}",
                  File.GetLastWriteTime(fvi.FileName), Environment.NewLine);

                info += String.Format("{0}  {1}{2}", fvi.LegalCopyright, fvi.CompanyName, Environment.NewLine);
                info += Environment.NewLine;

                info += String.Format("Machine {0}{1}", Environment.MachineName, Environment.NewLine);
                info += String.Format("Operating System {0}{1}", Environment.OSVersion, Environment.NewLine);
                info += String.Format("CLR version {0}{1}", Environment.Version, Environment.NewLine);
            }
            catch (Exception)
            { }

            return info;
        }

        /// <summary>
        /// Only the first DebuggableAttribute is checked. The result is true when its flags include
        /// the Default mode bit, and false when the attribute is absent or not of that type.
        /// </summary>
        private static bool IsInDebugMode(Assembly Assembly)
        {
            bool isDebug = false;

            object[] customAttributes = Assembly.GetCustomAttributes(typeof(DebuggableAttribute), false);

            if (customAttributes.Length > 0)
            {
                DebuggableAttribute attribute = customAttributes[0] as DebuggableAttribute;
                if (attribute != null)
                {
                    isDebug = (attribute.DebuggingFlags & DebuggableAttribute.DebuggingModes.Default) == DebuggableAttribute.DebuggingModes.Default;
                }
            }

            return isDebug;
        }
    }
}
