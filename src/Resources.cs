/*
 * Looks up a string resource by numeric ID in a language DLL beside the executing assembly,
 * falling back to an English DLL and then to a default supplied by the caller.
 */
using System;
using System.Text;

using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using System.Reflection;
using System.IO;


namespace SOLVEREN
{
    /// <summary>
    /// Access to common SHPIO resources.
    /// </summary>
    internal class Resources
    {
        #region Resource loading
        /// <summary>
        /// Tried in this order: the language DLL first, the English one only when the first cannot
        /// be loaded.
        /// </summary>
        internal const string LANG_DLL = "SharePointLang.dll";
        internal const string LANG_DLL_ENU = "SharePoint.dll";

        // Extracted from WinBase.h
        internal const uint LOAD_LIBRARY_AS_DATAFILE =  0x00000002;

        [DllImport("kernel32.dll", SetLastError = false)]
        static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = false)]
        static extern int LoadString(IntPtr hModule, uint uID, StringBuilder lpBuffer, int nBufferMax);

        public static string GetResourceString(uint nTextID, string strDefault)
        {
            try
            {
                // The DLLs are looked for only in the folder of the executing assembly, not on the
                // search path.
                string assPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;

                // Each call loads the DLL as a data file, reads one string and frees it again;
                // nothing is cached between calls.
                IntPtr lib = LoadLibraryEx(assPath + LANG_DLL, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
                if (IntPtr.Zero == lib)
                    lib = LoadLibraryEx(assPath + LANG_DLL_ENU, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);

                if (IntPtr.Zero != lib)
                {
                    StringBuilder sb = new StringBuilder(1024);
                    LoadString(lib, nTextID, sb, sb.Capacity + 1);
                    FreeLibrary(lib);
                    // LoadString leaves the builder empty when the ID is absent, so an absent
                    // string, an unloadable DLL or any exception all give strDefault.
                    return sb.Length > 0 ? sb.ToString() : strDefault;
                }
            }
            catch (Exception)
            {
            }
            return strDefault;
        }
        #endregion

        // This is not SharePoint resource, but is convenient to be here. It is used in on_replaced_file_complete_event
        public const int IDS_SHPIO_ON_REPLACE_TEMPLATE = 2100;
        public const int IDS_SHPIO_ON_CLEAN_TEMPLATE = 2101;
    }; // class Resources
} // namespace SOLVEREN
