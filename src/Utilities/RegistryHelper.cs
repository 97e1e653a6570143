using Microsoft.Win32;

namespace FensaRix.Utilities
{
    /// <summary>
    /// Reads and writes the program's settings as registry values. The calls without a key use
    /// BaseKey, which the main window sets to HKCU\Software\FensaRix\SIR. Under Mono the registry
    /// is a file store in ~/.mono/registry.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// The key that the calls without a key read and write. While it is not set, reads give
        /// null.
        /// </summary>
        public static RegistryKey BaseKey { get; set; }

        /// <summary>
        /// Returns the value under BaseKey, or null when it is not set.
        /// </summary>
        public static object GetValue(string valueName)
        {
            return GetValue(BaseKey, valueName);
        }

        /// <summary>
        /// Returns the value under the key, or null when the key or the value is missing.
        /// </summary>
        public static object GetValue(RegistryKey key, string valueName)
        {
            if (key == null)
            {
                return null;
            }

            return key.GetValue(valueName);
        }

        public static void SetValue(string valueName, string value)
        {
            SetValue(BaseKey, valueName, value);
        }

        /// <summary>
        /// A bool is stored as the text "True" or "False".
        /// </summary>
        public static void SetValue(string valueName, bool value)
        {
            SetValue(BaseKey, valueName, value.ToString());
        }

        /// <summary>
        /// Writes the value and flushes the key, so that another process reads it at once.
        /// </summary>
        public static void SetValue(RegistryKey key, string valueName, string value)
        {
            key.SetValue(valueName, value);
            key.Flush();
        }

        /// <summary>
        /// Deletes the value; a value that is not there is no error.
        /// </summary>
        public static void DeleteValue(RegistryKey key, string valueName)
        {
            key.DeleteValue(valueName, false);
            key.Flush();
        }
    }
}
