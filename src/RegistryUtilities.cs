using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace RentaTro
{
    #region Registry search types

    /// <summary>
    /// What FindRegistryKeyAndOrValueName looks for and where.
    /// </summary>
    [Flags]
    internal enum RegSearchFlags
    {
        REGSRCH_FIND_VALUE_NAME = 0x1,
        REGSRCH_FIND_VALUE_DATA = 0x2,
        REGSRCH_SEARCH_SUBK = 0x4,
        REGSRCH_FIND_PARTIAL_MATCHES = 0x8
    }

    /// <summary>
    /// Search and detection states. All are distinct and positive, so a negative search result is
    /// always a negated CommonReturnCode.
    /// </summary>
    internal static class RegSearchConstants
    {
        public const int REGSRCH_FOUND = 1;
        public const int REGSRCH_NOT_FOUND = 2;
        public const int REGSRCH_FOUND_CONTINUE = 3;
        public const int REGSRCH_NOT_FOUND_CONTINUE = 4;
        public const int FOUND = 5;
        public const int NOT_FOUND = 6;
    }

    /// <summary>
    /// One matching key: its path under the hive and the matched string as ASCII bytes.
    /// </summary>
    internal class SearchRegistryResultEntry
    {
        public string RegistryPath { get; set; }

        public byte[] ValueData { get; set; }
    }

    /// <summary>
    /// A registry search request together with the results it collected.
    /// </summary>
    internal class SearchRegistryEntry
    {
        #region Properties
        public RegistryHive BaseRegistryKey { get; set; }

        public RegSearchFlags Flags { get; set; }

        public string SearchValueName { get; set; }

        public RegistryValueKind SearchValueType { get; set; }

        public byte[] SearchValue { get; set; }

        public bool FirstOnly { get; set; }

        public List<SearchRegistryResultEntry> Results { get; } = new List<SearchRegistryResultEntry>();

        #endregion //Properties

        public void ClearResults()
        {
            Results.Clear();
        }
    }

    #endregion

    #region Registry utilities

    /// <summary>
    /// Registry reads that return a CommonReturnCode instead of throwing: SUCCESS with the value,
    /// NOT_FOUND with the default when the key or value is missing or of another kind, EXCEPTION
    /// with the default on any error.
    /// </summary>
    internal static class RegistryUtilities
    {
        #region Public methods

        public static CommonReturnCode GetRegistryValue(RegistryHive hive, string keyPath, string valueName, object defaultValue, out object outValue)
        {
            return GetRegistryValueOfKind(hive, keyPath, valueName, null, defaultValue, out outValue);
        }

        public static CommonReturnCode GetRegistryStringValue(RegistryHive hive, string keyPath, string valueName, string defaultValue, out string outValue)
        {
            object value;
            CommonReturnCode returnCode = GetRegistryValueOfKind(hive, keyPath, valueName, RegistryValueKind.String, defaultValue, out value);
            outValue = (string)value;
            return returnCode;
        }

        public static CommonReturnCode GetRegistryDWORDValue(RegistryHive hive, string keyPath, string valueName, int defaultValue, out int outValue)
        {
            object value;
            CommonReturnCode returnCode = GetRegistryValueOfKind(hive, keyPath, valueName, RegistryValueKind.DWord, defaultValue, out value);
            outValue = (int)value;
            return returnCode;
        }

        public static CommonReturnCode GetRegistryMultiStringValue(RegistryHive hive, string keyPath, string valueName, List<string> defaultValue, out List<string> outValue)
        {
            object value;
            CommonReturnCode returnCode = GetRegistryValueOfKind(hive, keyPath, valueName, RegistryValueKind.MultiString, defaultValue, out value);
            outValue = (returnCode == CommonReturnCode.SUCCESS) ? ((string[])value).ToList() : defaultValue;
            return returnCode;
        }

        public static CommonReturnCode GetRegistryBinaryValue(RegistryHive hive, string keyPath, string valueName, byte[] defaultValue, out byte[] outValue)
        {
            object value;
            CommonReturnCode returnCode = GetRegistryValueOfKind(hive, keyPath, valueName, RegistryValueKind.Binary, defaultValue, out value);
            outValue = (byte[])value;
            return returnCode;
        }

        /// <summary>
        /// Searches baseKeyPath (and, with REGSRCH_SEARCH_SUBK, its subkeys at any depth) for keys
        /// holding a value named SearchValueName, of kind SearchValueType, whose string data (any
        /// one string of a multi-string) equals SearchValue, or holds it with
        /// REGSRCH_FIND_PARTIAL_MATCHES. Returns REGSRCH_FOUND or REGSRCH_NOT_FOUND, or a negated
        /// CommonReturnCode on failure.
        /// </summary>
        public static int FindRegistryKeyAndOrValueName(string baseKeyPath, SearchRegistryEntry search)
        {
            int retVal = RegSearchConstants.REGSRCH_NOT_FOUND;

            try
            {
                if (string.IsNullOrWhiteSpace(baseKeyPath) || search?.SearchValue == null || string.IsNullOrEmpty(search.SearchValueName))
                {
                    throw new CommonException("One or more search arguments is invalid", CommonReturnCode.INVALID_ARG);
                }

                // The path of a key under the hive never ends in a separator
                string keyPath = baseKeyPath.TrimEnd('\\');

                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(search.BaseRegistryKey, RegistryView.Default))
                using (RegistryKey key = baseKey.OpenSubKey(keyPath))
                {
                    if (key != null)
                    {
                        int resultsBefore = search.Results.Count;
                        SearchKey(key, keyPath, search);
                        if (search.Results.Count > resultsBefore)
                        {
                            retVal = RegSearchConstants.REGSRCH_FOUND;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                CommonReturnCode returnCode = CommonReturnCode.EXCEPTION;

                if (exc.GetType() == typeof(CommonException))
                {
                    returnCode = ((CommonException)exc).returnCode;
                }

                retVal = -(int)returnCode;
                NLog.LogManager.GetCurrentClassLogger()?.Error("Exception occurred - " + exc.Message);
            }

            return retVal;
        }

        #endregion

        #region Private methods

        private static CommonReturnCode GetRegistryValueOfKind(RegistryHive hive, string keyPath, string valueName, RegistryValueKind? kind, object defaultValue, out object outValue)
        {
            CommonReturnCode returnCode = CommonReturnCode.NOT_FOUND;
            object value = defaultValue;

            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                using (RegistryKey key = baseKey.OpenSubKey(keyPath))
                {
                    object data = key?.GetValue(valueName);

                    if (data != null && (kind == null || key.GetValueKind(valueName) == kind))
                    {
                        value = data;
                        returnCode = CommonReturnCode.SUCCESS;
                    }
                }
            }
            catch (Exception exc)
            {
                value = defaultValue;
                returnCode = CommonReturnCode.EXCEPTION;
                NLog.LogManager.GetCurrentClassLogger()?.Error("Exception occurred - " + exc.Message + ".");
            }
            finally
            {
                outValue = value;
            }

            return returnCode;
        }

        /// <summary>
        /// Adds a result for this key when it matches, then walks its subkeys if asked. Returns
        /// true once FirstOnly is satisfied, which stops the walk.
        /// </summary>
        private static bool SearchKey(RegistryKey key, string keyPath, SearchRegistryEntry search)
        {
            object data = key.GetValue(search.SearchValueName);

            if (data != null && key.GetValueKind(search.SearchValueName) == search.SearchValueType)
            {
                string[] strings = data as string[] ?? new string[] { data as string };

                foreach (string str in strings.Where(s => s != null))
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(str);
                    bool match = search.Flags.HasFlag(RegSearchFlags.REGSRCH_FIND_PARTIAL_MATCHES) ?
                                 bytes.ByteArraySearch(search.SearchValue) >= 0 :
                                 bytes.SequenceEqual(search.SearchValue);

                    if (match)
                    {
                        search.Results.Add(new SearchRegistryResultEntry { RegistryPath = keyPath, ValueData = bytes });
                        if (search.FirstOnly)
                        {
                            return true;
                        }
                        break;
                    }
                }
            }

            if (search.Flags.HasFlag(RegSearchFlags.REGSRCH_SEARCH_SUBK))
            {
                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                    {
                        if (subKey != null && SearchKey(subKey, keyPath + "\\" + subKeyName, search))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        #endregion
    }

    #endregion
}
