/*
 * Builds the application type and version strings sent to the web services, taking the version
 * from the executing assembly's major and minor numbers.
 */
using System.Reflection;

namespace FensaRix.Selvovan.Reader
{
    internal class Version
    {
        public const string WebServiceSis1ApplicationType = "SIR";

        public static string WebServiceSis1ApplicationVersion {
            get {
                System.Version v = Assembly.GetExecutingAssembly().GetName().Version;
                // Minor is zero-padded to two digits, so assembly version 3.7 gives "3.07".
                return v.Major + "." + v.Minor.ToString("d2");
            }
        }

        /// <summary>
        /// Prefixes the same string, giving "SIR 3.07".
        /// </summary>
        public static string WebServiceSis2Version => "SIR " + WebServiceSis1ApplicationVersion;
    }
}
