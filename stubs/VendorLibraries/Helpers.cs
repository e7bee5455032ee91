// Stand-in for the maker's helper library, which is not to be had: the calls the service makes.
// WindowsServiceHelper is a plain stand-in for the Windows service manager, which is absent here.
using Microsoft.Win32;
using Serilog;
using System;

namespace Lasersoft.Core.Helpers
{
    public static class ErrorHelper
    {
        public static Exception GetInnerException(Exception ex)
        {
            while (ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }
    }

    public static class RegisterHelper
    {
        /// <summary>
        /// Reads a string value from the 32-bit view of the hive; null when the key or value is absent.
        /// </summary>
        public static string ReadKey32bit(RegistryHive hive, string key, string valueName)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32))
            using (var subKey = baseKey.OpenSubKey(key))
                return subKey?.GetValue(valueName) as string;
        }
    }

    /// <summary>
    /// Stand-in: there is no Windows service manager here, so it only logs what it would do.
    /// </summary>
    public static class WindowsServiceHelper
    {
        public static void Stop(string serviceName, int timeoutMilliseconds)
        {
            Log.Information("WindowsServiceHelper stand-in: stop {serviceName} (timeout {timeout} ms)", serviceName, timeoutMilliseconds);
        }

        public static void Start(string serviceName, int timeoutMilliseconds)
        {
            Log.Information("WindowsServiceHelper stand-in: start {serviceName} (timeout {timeout} ms)", serviceName, timeoutMilliseconds);
        }
    }
}
