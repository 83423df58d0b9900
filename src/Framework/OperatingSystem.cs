/*
 * Reads descriptive fields of the running Windows installation from the WMI Win32_OperatingSystem
 * singleton and formats them into one display line. Each instance opens its ManagementObject on
 * the first property read and keeps it until Dispose, so all reads through one instance share it.
 * The static DisplayName creates a short-lived instance and combines its strings with the .NET
 * Framework release read from the registry. If anything throws, it falls back to
 * Environment.OSVersion.
 */
using System;
using System.Management;
using Microsoft.Win32;
using NLog;

namespace PDXpert.Framework
{
    public class OperatingSystem : IDisposable
    {
        private static readonly OperatingSystem current = new OperatingSystem();
        private readonly static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// WMI path of the singleton instance, which needs no key value.
        /// </summary>
        private const string path = @"\\.\root\cimv2:Win32_OperatingSystem=@";
        private ManagementObject obj;

        public string OSName
        {
            get
            {
                // Null or empty values become an empty string; otherwise surrounding whitespace is
                // trimmed.
                string retVal = GetPropertyValue<string>("Caption");
                return (string.IsNullOrEmpty(retVal)) ? string.Empty : retVal.Trim();
            }
        }

        public string OSArch32b64b
        {
            get
            {
                // Unlike the other string properties, any failure here yields an empty string
                // instead of propagating to DisplayName.
                try
                {
                    string retVal = GetPropertyValue<string>("OSArchitecture");
                    return (string.IsNullOrEmpty(retVal)) ? string.Empty : retVal.Trim();
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        public string OSBuild
        {
            get
            {
                string retVal = GetPropertyValue<string>("Version");
                return (string.IsNullOrEmpty(retVal)) ? string.Empty : retVal.Trim();
            }
        }

        public string ServicePack
        {
            get
            {
                string retVal = GetPropertyValue<string>("CSDVersion");
                return (string.IsNullOrEmpty(retVal)) ? string.Empty : retVal.Trim();
            }
        }

        public Version ServicePackVersion
        {
            get
            {
                // The unboxing cast in GetPropertyValueS needs the WMI value to be a boxed UInt16;
                // null or another type throws. The values then widen to int for Version, e.g. 2
                // and 0 give 2.0.
                int major = GetPropertyValueS<UInt16>("ServicePackMajorVersion");
                int minor = GetPropertyValueS<UInt16>("ServicePackMinorVersion");
                return new Version(major, minor);
            }
        }

        private T GetPropertyValue<T>(string propertyName) where T : class
        {
            if (obj == null)
            {
                obj = new ManagementObject(path);
            }

            // as T gives null when the value is missing or of another type, which the string
            // properties turn into an empty string.
            return obj.GetPropertyValue(propertyName) as T;
        }

        private T GetPropertyValueS<T>(string propertyName) where T : struct
        {
            if (obj == null)
            {
                obj = new ManagementObject(path);
            }

            return (T)obj.GetPropertyValue(propertyName);
        }

        public static string DisplayName
        {
            get
            {
                try
                {
                    // The Replace closes the double gap an empty part leaves, e.g. an empty
                    // service pack turns "Name  64-bit" into "Name 64-bit".
                    using (var tmp = new OperatingSystem())
                        return string.Format("{0} {1} {2} ({3}) .NET {4}", tmp.OSName, tmp.ServicePack, tmp.OSArch32b64b, tmp.OSBuild, DotNetVersion).Replace("  ", " ");
                }
                catch (Exception ex)
                {
                    log.Error(ex, ex.Message);
                    return Environment.OSVersion.VersionString;
                }
            }
        }

        public static string DotNetVersion
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    {
                        // A missing key or Release value falls through to the empty string.
                        // Thresholds are tested from highest down, so the first match wins: 461900
                        // fails every check above 461808 and returns 4.7.2.
                        if(key != null && key.GetValue("Release") != null)
						{
							int releaseKey = (int)key.GetValue("Release");
							if (releaseKey > 533325)
							{
								return $"4.8.1 or later ({releaseKey})";
							}
							if (releaseKey >= 533320)
							{
								return $"4.8.1";
							}
							if (releaseKey >= 528040)
							{
								return $"4.8";
							}
							if (releaseKey >= 461808)
							{
								return $"4.7.2";
							}
							if (releaseKey >= 461308)
							{
								return $"4.7.1";
							}
							if (releaseKey >= 460798)
							{
								return $"4.7";
							}
							if (releaseKey >= 394802)
							{
								return $"4.6.2";
							}
							if (releaseKey >= 394254)
							{
								return $"4.6.1";
							}
							if (releaseKey >= 393295)
							{
								return $"4.6";
							}
							return $"4.5.2 or earlier ({releaseKey})";
						}
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
                return string.Empty;
            }
        }

        public void Dispose()
        {
            if (obj != null)
            {
                obj.Dispose();
            }
            // Clearing obj lets a later property read on this instance open a new
            // ManagementObject.
            obj = null;
        }
    }
}
