/*
 * Caches the machine name, OS version and manufacturer in static properties. Initialize fills them
 * once, and the getters run it on first use.
 */
using System;

namespace solbeto.Helper
{
    public static class DeviceInfo
    {
        /// <summary>
        /// Double-checked: the outer test skips the lock after setup, and the inner test stops a
        /// thread that waited on the lock from repeating the lookup.
        /// </summary>
        private static bool _isInitialized = false;
        private static readonly object _lockObject = new object();

        /// <summary>
        /// These stay empty strings until initialization, so reading the properties directly before
        /// any getter or Initialize returns "".
        /// </summary>
        public static string Manufacturer { get; private set; } = "";
        public static string DeviceName { get; private set; } = "";
        public static string OSVersion { get; private set; } = "";

        public static void Initialize()
        {
            if (_isInitialized) return;

            lock (_lockObject)
            {
                if (_isInitialized) return;

                try
                {
                    DeviceName = Environment.MachineName;
                    OSVersion = Utility.Instance.getOSVersion();
                    Manufacturer = Utility.Instance.getManufacturer();

                    // Both branches set the flag, so a failed lookup is never retried and the
                    // fallback values last for the life of the process.
                    _isInitialized = true;
                }
                catch (Exception)
                {
                    // Fallback values if WMI fails
                    DeviceName = Environment.MachineName;
                    OSVersion = Environment.OSVersion.ToString();
                    Manufacturer = "Unknown Manufacturer";
                    _isInitialized = true;
                }
            }
        }

        // Public method to get device info (calls Initialize if needed)
        public static string GetDeviceName()
        {
            EnsureInitialized();
            return DeviceName;
        }

        public static string GetManufacturer()
        {
            EnsureInitialized();
            return Manufacturer;
        }

        public static string GetOSVersion()
        {
            EnsureInitialized();
            return OSVersion;
        }

        private static void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                Initialize();
            }
        }
    }
}
