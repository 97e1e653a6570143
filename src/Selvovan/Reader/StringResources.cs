using System;
using System.Resources;
using System.Reflection;
using System.Globalization;
using System.Threading;

namespace FensaRix.Selvovan.Reader
{
	/// <summary>
	/// Global static string resource handler class.
	/// Will return the localized version of a string stored in a language-specific resource file.
	/// </summary>
	public class StringResources
	{
        /* Available languages. Add any new languages or alternate spelling to this list. */
        private static String Language = "";
        /// <summary>
        /// These public names are compared with the chosen language without regard to case.
        /// Changing one changes which setting text matches.
        /// </summary>
        public static String Language_se = "Svenska";
        public static String Language_en = "English";
        public static String Language_no = "Norsk";
        public static String Language_fi = "Suomi";

        /// <summary>
        /// Language resource.
        /// </summary>
        private static ResourceManager rm;

        /// <summary>
        /// Get a localized string from stringtable.
        /// </summary>
        /// <param name="resname">Resource name of string</param>
        /// <returns>Value of resource</returns>
        public static string GetString(string resname)
        {
            // Resource manager must be loaded first
            if (rm == null)
            {
                // Name of the resource bundle to use
                String BundleName = "";

                // The atributes of language in Settings otherwise use default setting
                if (Language.ToUpper().Equals(Language_se.ToUpper()))
                {
                    // An empty or unknown language falls through to the default Strings_se bundle.
                    BundleName = "FensaRix.Selvovan.Reader.Strings_se";
                }
                else if (Language.ToUpper().Equals(Language_en.ToUpper()))
                {
                    BundleName = "FensaRix.Selvovan.Reader.Strings_en";
                }
                else if (Language.ToUpper().Equals(Language_no.ToUpper()))
                {
                    BundleName = "FensaRix.Selvovan.Reader.Strings_no";
                }
                else if (Language.ToUpper().Equals(Language_fi.ToUpper()))
                {
                    BundleName = "FensaRix.Selvovan.Reader.Strings_fi";
                }
                else
                {
                    // Default
                    BundleName = "FensaRix.Selvovan.Reader.Strings_se";
                }

                // Set language file depending on Settings language configuration
                rm = new ResourceManager(BundleName, Assembly.GetExecutingAssembly());
            }

			// Get current culture info
			CultureInfo ci = Thread.CurrentThread.CurrentCulture;

			// Get string from bundle file
			String strValue = rm.GetString(resname, ci);

			// Null means the resource name was not found, and null is returned to the caller.
			if (strValue != null)
			{
				// The resource text stores the two characters backslash and n, and they become a
				// real line break here. For example, "A\nB" turns into two lines.
				strValue = strValue.Replace("\\n", System.Environment.NewLine);
			}

			return strValue;
		}

		/// <summary>
		/// Get a localized string from stringtable.
		/// </summary>
		/// <param name="resname">Resource name of string</param>
		/// <returns>Value of resource</returns>
		public static string LoadString(string resname)
		{
			// This is the same as GetString and is kept as a second name for it.
			return GetString(resname);
		}
                
        /// <summary>
        /// Set the language of the string resources class
        /// </summary>
        /// <param name="lang">The language to set</param>
        public static void SetLanguage(string lang) 
        {
            // The resource manager is created once on the first string lookup. A language set
            // after that has no effect on which bundle is used.
            Language = lang;
        }
	}
}
