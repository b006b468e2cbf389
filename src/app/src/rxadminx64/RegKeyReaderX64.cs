/*
 * Reads string values from the 64-bit view of the local-machine or current-user registry hive
 * through direct advapi32 calls, so a 32-bit process sees the same keys as a native 64-bit one.
 * Each public method opens the subkey with query access plus the 64-bit view flag, reads one value
 * into a 2048-character buffer and returns its text, or an empty string when either call returns
 * nonzero.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ZetafaxExchange
{
    /// <summary>
    /// Used to read registry keys when in a 32-bit process on 64-bit Windows
    /// 
    /// usefull links: http://msdn.microsoft.com/en-us/library/aa384253(VS.85).aspx & http://msdn.microsoft.com/en-us/library/aa384235(VS.85).aspx
    /// </summary>
    public class RegKeyReaderX64
    {
        /// <summary>
        /// Predefined root handles, passed to RegOpenKeyEx in place of an already opened key.
        /// </summary>
        static UIntPtr HKEY_CURRENT_USER = (UIntPtr)0x80000001;
        static UIntPtr HKEY_LOCAL_MACHINE = (UIntPtr)0x80000002;
        /// <summary>
        /// These two access bits are OR-ed together on open: query permission, plus the flag that
        /// picks the 64-bit registry view over the redirected 32-bit one.
        /// </summary>
        static int KEY_QUERY_VALUE = 0x1;
        static int KEY_WOW64_64KEY = 0x100;

        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern private int RegOpenKeyEx(
            UIntPtr hKey,
            string subKey,
            uint options,
            int sam,
            out UIntPtr phkResult);

        /// <summary>
        /// lpcbData is both in and out: it carries the buffer size in, and the call writes back the
        /// size of the data stored.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern private int RegQueryValueEx(
            UIntPtr hKey,
            string lpValueName,
            int lpReserved,
            out uint lpType,
            StringBuilder lpData,
            ref int lpcbData);

        public static string GetHKLMKeyValue(string key, string valueName)
        {
            UIntPtr hkey;
            uint type;
            int size;
            if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, key, 0, (KEY_QUERY_VALUE | KEY_WOW64_64KEY), out hkey) == 0)
            {
                StringBuilder sb = new StringBuilder(2048);
                size = sb.Capacity;
                if (RegQueryValueEx(hkey, valueName, 0, out type, sb, ref size) == 0)
                {
                    return sb.ToString();
                }
            }
            // One empty result covers a missing key, a missing value and a failed read, so callers
            // cannot tell them apart.
            return string.Empty;
        }

        /// <summary>
        /// Same steps as GetHKLMKeyValue, but rooted at the current user's hive.
        /// </summary>
        public static string GetHKCUKeyValue(string key, string valueName)
        {
            UIntPtr hkey;
            uint type;
            int size;
            if (RegOpenKeyEx(HKEY_CURRENT_USER, key, 0, (KEY_QUERY_VALUE | KEY_WOW64_64KEY), out hkey) == 0)
            {
                StringBuilder sb = new StringBuilder(2048);
                size = sb.Capacity;
                if (RegQueryValueEx(hkey, valueName, 0, out type, sb, ref size) == 0)
                {
                    return sb.ToString();
                }
            }
            return string.Empty;
        }
    }
}
