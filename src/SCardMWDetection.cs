/*
 * Detects installed smart-card middleware and minidrivers on Windows and reports them both as JSON
 * text and as a parsed object. JSONSupportedMiddlewareDetection runs several searches in a fixed
 * order. JSONRegistryMiddlewareDetection scans uninstall registry entries for a display name,
 * publisher and version. The two series wrappers call JSONMSUpdateSCardDriverDetection to find
 * driver-update entries and read version data from the driver file in the driver store. Each
 * search yields a one-member JSON object keyed by its tag, which CombineMWResults strips of its
 * outer braces and merges into one shared StringBuilder; SupportedMiddlewareDetection then parses
 * that text and sets the enabled flag through IsSeries08MiddlewareEnabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace RentaTro
{
    /// <summary>
    /// All members are static, so the class is used without an instance; the delegate fields are
    /// the callbacks handed to the search routines to accept, split or filter what they find.
    /// </summary>
    internal class SCardMWDetection
    {
        /// <summary>
        /// Registry paths under LocalMachine of two smart-card entries whose binary ATR value
        /// IsSeries08MiddlewareEnabled reads; the two are always checked together and must agree.
        /// </summary>
        protected static readonly string _RegBaseCryptCalais_JCOP41T1 = @"SOFTWARE\Microsoft\Cryptography\Calais\SmartCards\JCOP 41 T=1";
        protected static readonly string _RegBaseCryptCalais_JCOP41T1RFID = @"SOFTWARE\Microsoft\Cryptography\Calais\SmartCards\JCOP 41 T=1 RFID on OMNIKEY CardMan 5x21-CL";
        /// <summary>
        /// Root of the installed-programs list; JSONRegistryMiddlewareDetection searches its
        /// subkeys and reports the matching subkey name as the UUID.
        /// </summary>
        protected static readonly string _RegBaseSoftwareUninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Root scanned by JSONMSUpdateSCardDriverDetection for driver-update entries; the trailing
        /// backslash is part of the path string passed to the search.
        /// </summary>
        protected static readonly string _RegBaseDriverUpdates = @"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching\DriverUpdates\";
        /// <summary>
        /// Folder id passed to SHGetFolderPath to get the system directory, to which the driver
        /// store path is appended.
        /// </summary>
        protected static readonly int CSIDL_SYSTEM = 0x25;

        /// <summary>
        /// Windows shell call that writes a folder path into pszPath and returns 0 on success; the
        /// caller treats any other value as failure and skips that entry.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetFolderPath")]
        protected static extern Int32 SHGetFolderPath(
            IntPtr hwndOwner,
            Int32 nFolder,
            IntPtr hToken,
            UInt32 dwFlags,
            StringBuilder pszPath);

        protected static DisplayVersionResultProcessorDelegate _dvrpFunc = delegate (ref string __displayVersion, ref string __build, ref string __revision)
        {
            CommonReturnCode returnCode = CommonReturnCode.SUCCESS;
            bool bRetVal = false;

            // Matches runs of characters other than dots, so empty segments vanish: 1..2.3.4 still
            // yields the four parts 1, 2, 3 and 4.
            string versionPartPattern = @"[^.]{1,}";

            List<string> versionParts = new List<string>();
            if (SplitString(__displayVersion, versionPartPattern, ref versionParts) != CommonReturnCode.SUCCESS)
            {
                throw new CommonException("SplitString failed", returnCode);
            }

            if (versionParts.Count >= 4)
            {
                __revision = versionParts[2];
                __build = versionParts[3];
                bRetVal = true;
            }
            else
            {
                bRetVal = false;
            }

            return bRetVal;
        };

        /// <summary>
        /// Accepts a display name made of the literal prefix, a space, a three-part numeric version
        /// and a bracketed 32-bit or 64-bit width, and copies the width into __platform; any other
        /// name returns false and leaves __platform unchanged.
        /// </summary>
        protected static DisplayNameResultProcessorDelegate _OTMWDNFunc = delegate (ref string __displayName, ref string __platform)
        {
            bool bRetVal = false;
            // [b|B] is a character class, so it matches b, B or a pipe character; group 3 holds
            // the width.
            Regex reg = new Regex(@"^(AWP)\s([0-9]{1,}\.[0-9]{1,}\.[0-9]{1,})\s\((64|32)\-[b|B]it\)$", RegexOptions.Compiled);
            GroupCollection matches = reg.Match(__displayName).Groups;

            // A successful match has group 0 plus three capture groups; the nested checks then
            // confirm the captured prefix and width.
            if (matches.Count == 4)
            {
                if (matches[1].Value == "AWP")
                {
                    if (matches[3].Value == "32" || matches[3].Value == "64")
                    {
                        __platform = matches[3].Value;
                        bRetVal = true;
                    }
                }
            }

            return bRetVal;
        };

        /// <summary>
        /// Accepts the literal prefix, a two-part version such as 7.2, the word Patch and a number,
        /// optional letters and spaces, then 32 or 64 followed by bit or bits; the width in group 4
        /// goes to __platform. For example, a name ending in Patch 3 for 64 bits after the prefix
        /// and version yields 64.
        /// </summary>
        protected static DisplayNameResultProcessorDelegate _GEMMWDNFunc = delegate (ref string __displayName, ref string __platform)
        {
            bool bRetVal = false;
            Regex reg = new Regex(@"^(Classic Client)\s([0-9]{1,}\.[0-9]{1,})\sPatch\s([0-9]{1,})\s[A-Za-z\s]{0,}(64|32)\s[b|B]it[s]{0,1}$", RegexOptions.Compiled);
            GroupCollection matches = reg.Match(__displayName).Groups;

            // Four capture groups plus group 0 make five on a successful match.
            if (matches.Count == 5)
            {
                if (matches[1].Value == "Classic Client")
                {
                    if (matches[4].Value == "32" || matches[4].Value == "64")
                    {
                        __platform = matches[4].Value;
                        bRetVal = true;
                    }
                }
            }

            return bRetVal;
        };

        /// <summary>
        /// Accepts the literal prefix, any text, then a bracketed 32-bit or 64-bit width at the
        /// very end, and copies that width into __platform; the last group index is used, so the
        /// width is read from group 3.
        /// </summary>
        protected static DisplayNameResultProcessorDelegate _IDEMIAMWFunc = delegate (ref string __displayName, ref string __platform)
        {
            bool bRetVal = false;
            // (.*) is greedy but must still leave the bracketed width at the end, so on a match
            // the last group holds 32 or 64.
            Regex reg = new Regex(@"^(IDEMIA)\s(.*)\((64|32)\-[b|B]it\)$", RegexOptions.Compiled);
            GroupCollection matches = reg.Match(__displayName).Groups;

            if (matches.Count >= 3)
            {
                if (matches[1].Value == "IDEMIA")
                {
                    if (matches[matches.Count - 1].Value == "32" || matches[matches.Count - 1].Value == "64")
                    {
                        __platform = matches[matches.Count - 1].Value;
                        bRetVal = true;
                    }
                }
            }

            return bRetVal;
        };

        protected static OnDetectedSCardDriverDelegate onDetectedIdemiaDriverFunc = delegate (ref string tag, string filePath, FileVersionInfo fileVerInfo)
        {
            int returnCode = RegSearchConstants.REGSRCH_FOUND_CONTINUE;

            // The first pair needs the description to contain one phrase; the second needs the
            // upper-cased description to equal another phrase exactly.
            if (((fileVerInfo.FileDescription.ToUpper().Contains("IDEMIA CIVMINIDRIVER") && (fileVerInfo.ProductName.ToUpper().Contains("AWP")))) ||
                (fileVerInfo.FileDescription.ToUpper() == ("IDPLUG CIV MINIDRIVER") && (fileVerInfo.ProductName.ToUpper().Contains("IDPLUG CLASSIC"))))
            {
                if (fileVerInfo.LegalCopyright.ToUpper().Contains("IDEMIA"))
                {
                    returnCode = RegSearchConstants.REGSRCH_FOUND_CONTINUE;
                }
                else
                    returnCode = RegSearchConstants.REGSRCH_NOT_FOUND_CONTINUE;
            }
            else
                returnCode = RegSearchConstants.REGSRCH_NOT_FOUND_CONTINUE;

            return returnCode;
        };

        /// <summary>
        /// Keeps only the newest detected driver: the list is sorted by InstallDateUnixTime,
        /// highest first, and everything after index 0 is removed. With install times 100, 300 and
        /// 200, only the 300 entry remains; an empty list returns NOT_FOUND unchanged.
        /// </summary>
        protected static OnFilterDetectedDelegate onFilterIdemiaDriverFunc = delegate (ref List<FileInfoContainer> detected)
        {
            if (detected?.Count == 0)
                return RegSearchConstants.NOT_FOUND;

            detected = detected.OrderByDescending(d => d.InstallDateUnixTime).ToList();
            // With a single entry this is RemoveRange(1, 0), which removes nothing.
            detected.RemoveRange(1, detected.Count - 1);

            return RegSearchConstants.FOUND;
        };

        /// <summary>
        /// Turns the combined JSON from JSONSupportedMiddlewareDetection into a
        /// DetectedSCardMiddlewares object. When detection returns NOT_FOUND or an error code,
        /// parsing is skipped, outDetected stays null and that code is returned; any exception also
        /// yields null, with its code logged.
        /// </summary>
        public static CommonReturnCode SupportedMiddlewareDetection(out DetectedSCardMiddlewares outDetected)
        {
            CommonReturnCode returnCode = CommonReturnCode.SUCCESS;
            DetectedSCardMiddlewares detected = null;

            try
            {
                string outSerialized;

                returnCode = JSONSupportedMiddlewareDetection(out outSerialized);

                if (returnCode == CommonReturnCode.SUCCESS)
                {
                    // Top-level keys are the search tags; each value is that tag's details object.
                    Dictionary<string, Object> outDeserialized = ZeroDep.Json.Deserialize<Dictionary<string, object>>(outSerialized, new ZeroDep.JsonOptions { SerializationOptions = ZeroDep.JsonSerializationOptions.TimeSpanAsText });

                    foreach (KeyValuePair<string, Object> item in outDeserialized)
                    {
                        // Only object values become SCardMiddlewareDetails; values of other types
                        // are skipped without error.
                        if (item.Value.GetType() == typeof(Dictionary<string, Object>))
                        {
                            SCardMiddlewareDetails o = ZeroDep.Json.ObjectFromJSONParsedDictionary<SCardMiddlewareDetails>((Dictionary<string, Object>)item.Value);

                            if (o != null)
                            {
                                if (detected == null)
                                {
                                    detected = new DetectedSCardMiddlewares();
                                }
                                detected.Middlewares.Add(item.Key, o);
                            }
                        }
                    }

                    // Text that parsed but produced no details is treated as an internal error
                    // rather than as a not-found result.
                    if (detected == null || detected.Middlewares.Count == 0)
                    {
                        throw new CommonException("Error occurred whilst processing result deserialization", CommonReturnCode.INTERNAL_ERR);
                    }

                    bool outEnabled;
                    // The return code of this call is ignored; only the flag is kept, and it is
                    // false whenever the check fails.
                    IsSeries08MiddlewareEnabled(detected, out outEnabled);
                    detected.IsSeries08MiddlewareEnabled = outEnabled;
                }
            }
            catch (Exception exc)
            {
                string loggerString = string.Empty;
                detected = null;

                // Exact type comparison means a subclass of CommonException falls to the generic
                // EXCEPTION branch.
                if (exc.GetType() == typeof(CommonException))
                {
                    loggerString = "Common Exception occurred - " + exc.Message;
                    returnCode = ((CommonException)exc).returnCode;
                }
                else
                {
                    loggerString = "Exception of type " + exc.GetType().ToString() + " occurred - " + exc.Message;
                    returnCode = CommonReturnCode.EXCEPTION;
                }

                NLog.LogManager.GetCurrentClassLogger().Error(loggerString);
            }
            finally
            {
                // Assigned in finally so the out value is set on every path, including after the
                // catch has reset it to null.
                outDetected = detected;
            }

            return returnCode;
        }

        /// <summary>
        /// Reports whether the series-08 middleware is enabled. When it is not installed, the
        /// result is UNSUPPORTED with false; when it is installed without the other middleware flag
        /// tested below, it counts as enabled. When both are installed, both smart-card keys must
        /// agree: ATR values starting with 0xFF on both give true and SUCCESS, values starting with
        /// 0x3B on both give false and SUCCESS, and anything else gives INTERNAL_ERR with false.
        /// </summary>
        public static CommonReturnCode IsSeries08MiddlewareEnabled(DetectedSCardMiddlewares detected, out bool outEnabled)
        {
            CommonReturnCode returnCode = CommonReturnCode.UNSUPPORTED;
            
            bool isSeries08Enabled = false;
            bool hasError = false;

            try
            {
                if (detected == null)
                {
                    throw new CommonException("detected middlewares argument is invalid", CommonReturnCode.INVALID_ARG);
                }

                // No support in other MWs
                if (detected.IsSeries08MiddlewareInstalled)
                {
                    // If Gemalto installed, check state, other than return as is
                    if (detected.IsGemaltoMiddlewareInstalled)
                    {
                        List<string> baseRegKeys = new List<string> { _RegBaseCryptCalais_JCOP41T1, _RegBaseCryptCalais_JCOP41T1RFID };

                        // The counters are compared with the key count, so both keys must agree;
                        // one 0xFF and one 0x3B leaves each counter at 1 and ends in INTERNAL_ERR.
                        int enabledAtrCount = 0;
                        int disabledAtrCount = 0;
                        
                        foreach (string item in baseRegKeys)
                        {
                            object outVal;
                            // returnCode is overwritten on each read, so the final result is only
                            // decided after the loop.
                            returnCode = RegistryUtilities.GetRegistryValue(RegistryHive.LocalMachine, item, "ATR", null, out outVal);

                            if (returnCode == CommonReturnCode.SUCCESS)
                            {
                                // Only the first byte of the binary value decides the state; a
                                // read failure or any other first byte marks an error.
                                byte[] outValue = (byte[])outVal;
                                if (outValue[0] == 0xFF)
                                {
                                    enabledAtrCount++;
                                }
                                else if (outValue[0] == 0x3B)
                                {
                                    disabledAtrCount++;
                                }
                                else
                                    hasError = true;
                            }
                            else
                                hasError = true;
                        }

                        if (!hasError)
                        {
                            if (enabledAtrCount == baseRegKeys.Count)
                            {
                                isSeries08Enabled = true;
                                returnCode = CommonReturnCode.SUCCESS;
                            }
                            else if (disabledAtrCount == baseRegKeys.Count)
                            {
                                isSeries08Enabled = false;
                                returnCode = CommonReturnCode.SUCCESS;
                            }
                            else
                            {
                                isSeries08Enabled = false;
                                returnCode = CommonReturnCode.INTERNAL_ERR;
                            }
                        }
                        else
                        {
                            isSeries08Enabled = false;
                            returnCode = CommonReturnCode.INTERNAL_ERR;
                        }
                    }
                    else
                    {
                        isSeries08Enabled = true;
                        returnCode = CommonReturnCode.SUCCESS;
                    }
                }
                else
                    returnCode = CommonReturnCode.UNSUPPORTED;
            }
            catch (Exception exc)
            {
                // Any exception, including a null argument, leaves the flag false and is only
                // logged.
                isSeries08Enabled = false;
                NLog.LogManager.GetCurrentClassLogger().Error("Exception occurred: " + exc.Message);
            }
            finally
            {
                outEnabled = isSeries08Enabled;
            }

            return returnCode;
        }

        /// <summary>
        /// Builds one JSON object with a member per search tag by running five searches in order:
        /// three uninstall-registry searches and two driver-store searches. A search that returns
        /// SUCCESS or NOT_FOUND contributes its fragment, and NOT_FOUND fragments carry Detected
        /// false. Any other code drops that fragment silently, and the next search still runs.
        /// </summary>
        public static CommonReturnCode JSONSupportedMiddlewareDetection(out string outMWDetails)
        {
            string serializedMWDetails = string.Empty;
            CommonReturnCode returnCode = CommonReturnCode.SUCCESS;
            string strLocalDetect = string.Empty;
            var mwStr = new StringBuilder();

            try
            {
                // One search object is reused and reconfigured for each registry search.
                JsonMiddlewareSearch search = new JsonMiddlewareSearch();

                // Gemalto - Register search items
                search.Clear();
                search.MiddlewareTag = "GemaltoMiddleware";
                search.PartialDisplayName = "Classic Client";
                search.Publisher = "Gemalto";
                search.DisplayNameResultProcessor = _GEMMWDNFunc;
                search.DisplayVersionResultProcessor = _dvrpFunc;

                returnCode = JSONRegistryMiddlewareDetection(search, out strLocalDetect);

                // The first fragment merged opens the outer object; later fragments are joined
                // with commas.
                if (returnCode == CommonReturnCode.SUCCESS || returnCode == CommonReturnCode.NOT_FOUND)
                {
                    CombineMWResults(mwStr, strLocalDetect);
                }

                // Clear is not called here, so this search keeps the version processor set for the
                // previous one.
                search.MiddlewareTag = "OTMiddleware";
                search.PartialDisplayName = "AWP";
                search.Publisher = "Oberthur Technologies";
                search.DisplayNameResultProcessor = _OTMWDNFunc;

                returnCode = JSONRegistryMiddlewareDetection(search, out strLocalDetect);

                if (returnCode == CommonReturnCode.SUCCESS || returnCode == CommonReturnCode.NOT_FOUND)
                {
                    CombineMWResults(mwStr, strLocalDetect);
                }

                // IDEMIA - Register search items
                search.Clear();
                search.MiddlewareTag = "Idemia09Middleware";
                search.PartialDisplayName = "IDEMIA Minidriver for PIV/CIV";
                search.Publisher = "IDEMIA";
                search.DisplayNameResultProcessor = _IDEMIAMWFunc;
                search.DisplayVersionResultProcessor = _dvrpFunc;

                returnCode = JSONRegistryMiddlewareDetection(search, out strLocalDetect);

                if (returnCode == CommonReturnCode.SUCCESS || returnCode == CommonReturnCode.NOT_FOUND)
                {
                    CombineMWResults(mwStr, strLocalDetect);
                }

                returnCode = JSONMSUpdateSeries09DriverDetection(out strLocalDetect);

                if (returnCode == CommonReturnCode.SUCCESS || returnCode == CommonReturnCode.NOT_FOUND)
                {
                    CombineMWResults(mwStr, strLocalDetect);
                }

                // IDEMIA - Register search items
                search.Clear();
                search.MiddlewareTag = "Idemia10Middleware";
                search.PartialDisplayName = "IDEMIA Minidriver for ID-One PIV";
                search.Publisher = "IDEMIA";
                search.DisplayNameResultProcessor = _IDEMIAMWFunc;
                search.DisplayVersionResultProcessor = _dvrpFunc;

                returnCode = JSONRegistryMiddlewareDetection(search, out strLocalDetect);

                if (returnCode == CommonReturnCode.SUCCESS || returnCode == CommonReturnCode.NOT_FOUND)
                {
                    CombineMWResults(mwStr, strLocalDetect);
                }

                returnCode = JSONMSUpdateSeries10DriverDetection(out strLocalDetect);

                if (returnCode == CommonReturnCode.SUCCESS || returnCode == CommonReturnCode.NOT_FOUND)
                {
                    CombineMWResults(mwStr, strLocalDetect);
                }

                // Closes the outer brace opened by CombineMWResults; empty text means no search
                // produced a fragment, which is reported as NOT_FOUND with an empty string.
                if (mwStr.Length > 0)
                {
                    mwStr.Append("\n}\n");

                    serializedMWDetails = mwStr.ToString();
                    returnCode = CommonReturnCode.SUCCESS;
                }
                else
                {
                    serializedMWDetails = string.Empty;
                    returnCode = CommonReturnCode.NOT_FOUND;
                }
            }
            catch (Exception exc)
            {
                string loggerString = string.Empty;
                serializedMWDetails = string.Empty;

                if (exc.GetType() == typeof(CommonException))
                {
                    loggerString = "Common Exception occurred - " + exc.Message;
                    returnCode = ((CommonException)exc).returnCode;
                }
                else
                {
                    loggerString = "Exception of type " + exc.GetType().ToString() + " occurred - " + exc.Message;
                    returnCode = CommonReturnCode.EXCEPTION;
                }

                NLog.LogManager.GetCurrentClassLogger().Error(loggerString);
            }
            finally
            {
                outMWDetails = serializedMWDetails;
            }
            
            return returnCode;
        }

        /// <summary>
        /// Finds an installed program under the uninstall key whose DisplayName contains
        /// srchDetails.PartialDisplayName and scores each hit on five points: an accepted name, a
        /// publisher that is equal ignoring case, a readable DisplayVersion, a readable
        /// versionMajor and a readable versionMinor. The first entry scoring all five is reported
        /// as Detected true, with its subkey name as the UUID. If none does, a Detected false
        /// object under the same tag is returned with NOT_FOUND.
        /// </summary>
        public static CommonReturnCode JSONRegistryMiddlewareDetection(JsonMiddlewareSearch srchDetails, out string outDetected)
        {
            bool foundMW = false;
            int retVal = 0;
            CommonReturnCode returnCode = CommonReturnCode.SUCCESS;
            string serializedDetails = string.Empty;

            // Output
            string jsMWName = string.Empty;
            string jsMWPublisher = string.Empty;
            string jsMWDisplayVersion = string.Empty;
            string jsMWPlatform = string.Empty;
            string jsMWBuild = string.Empty;

            // VersionMajor
            string jsMWRevision = string.Empty;
            int jsMWVersionMajor = 0;
            int jsMWVersionMinor = 0;
            int jsDetectedItems = 0;
            bool jsMWDetected = false;
            string jsMWUUID = string.Empty;

            try
            {
                // Check what was passed over - Guid, Name and Publisher
                if (srchDetails == null)
                {
                    throw new CommonException("Search Details argument is invalid", CommonReturnCode.INVALID_ARG);
                }

                // Search for part name briefly
                SearchRegistryEntry search = new SearchRegistryEntry();

                search.BaseRegistryKey = RegistryHive.LocalMachine;
                search.Flags = RegSearchFlags.REGSRCH_FIND_VALUE_NAME 
                    | RegSearchFlags.REGSRCH_SEARCH_SUBK 
                    | RegSearchFlags.REGSRCH_FIND_PARTIAL_MATCHES;
                search.SearchValueName = "DisplayName";
                search.SearchValueType = Microsoft.Win32.RegistryValueKind.String;
                // The partial name is compared as ASCII bytes, and each hit's value data is
                // decoded back as ASCII below.
                search.SearchValue = ASCIIEncoding.ASCII.GetBytes(srchDetails.PartialDisplayName);
                search.FirstOnly = false;
                search.ClearResults();

                // Negative results are error codes; their absolute value is cast to
                // CommonReturnCode.
                retVal = RegistryUtilities.FindRegistryKeyAndOrValueName(_RegBaseSoftwareUninstall, search);

                if (retVal < 0)
                {
                    throw new CommonException("FindRegistryKeyAndOrValueName failed", (CommonReturnCode)Math.Abs(retVal));
                }

                // Found successfully, grab the others
                if (retVal == RegSearchConstants.REGSRCH_FOUND)
                {
                    // Loop through results to search for GUID, we cannot match (retVal == REGSRCH_MATCH_FOUND) here.
                    foreach (SearchRegistryResultEntry entry in search.Results)
                    {
                        if (entry != null)
                        {
                            // Per-entry values are reset so an earlier rejected entry cannot raise
                            // this entry's score or set its platform.
                            jsMWPlatform = string.Empty;
                            jsDetectedItems = 0;

                            // Name
                            jsMWName = ASCIIEncoding.ASCII.GetString(entry.ValueData);
                            jsMWName = jsMWName.Trim();

                            // Without a name processor every hit counts; with one, the name must
                            // match its pattern, which also sets the platform.
                            if (srchDetails.DisplayNameResultProcessor != null)
                                foundMW = srchDetails.DisplayNameResultProcessor(ref jsMWName, ref jsMWPlatform);
                            else foundMW = true;    // Default

                            if (foundMW)
                            {
                                jsDetectedItems++;

                                // Publisher
                                returnCode = RegistryUtilities.GetRegistryStringValue(search.BaseRegistryKey, entry.RegistryPath, "Publisher", string.Empty, out jsMWPublisher);

                                // Publisher is compared in upper case, so case differences still
                                // match; a failed read or a different publisher adds no point, but
                                // the scan continues.
                                if (returnCode == CommonReturnCode.SUCCESS && jsMWPublisher.ToUpper() == srchDetails.Publisher.ToUpper())
                                {
                                    jsDetectedItems++;
                                }

                                // Display Version
                                returnCode = RegistryUtilities.GetRegistryStringValue(search.BaseRegistryKey, entry.RegistryPath, "DisplayVersion", string.Empty, out jsMWDisplayVersion);

                                if (returnCode == CommonReturnCode.SUCCESS)
                                {
                                    jsDetectedItems++;
                                }

                                // Build and revision come from DisplayVersion when it has at least
                                // four dotted parts.
                                if (srchDetails.DisplayVersionResultProcessor != null)
                                    foundMW = srchDetails.DisplayVersionResultProcessor(ref jsMWDisplayVersion, ref jsMWBuild, ref jsMWRevision);

                                // Version Major
                                returnCode = RegistryUtilities.GetRegistryDWORDValue(search.BaseRegistryKey, entry.RegistryPath, "versionMajor", 0, out jsMWVersionMajor);

                                if (returnCode == CommonReturnCode.SUCCESS)
                                {
                                    jsDetectedItems++;
                                }

                                // Version Minor
                                returnCode = RegistryUtilities.GetRegistryDWORDValue(search.BaseRegistryKey, entry.RegistryPath, "versionMinor", 0, out jsMWVersionMinor);

                                if (returnCode == CommonReturnCode.SUCCESS)
                                {
                                    jsDetectedItems++;
                                }

                                // All five points are needed; a score of four, for example from a
                                // missing versionMinor, rejects the entry and the scan moves on.
                                if (jsDetectedItems == 5)
                                {
                                    // UUID
                                    jsMWUUID = entry.RegistryPath.Substring(entry.RegistryPath.LastIndexOf('\\') + 1);
                                    jsMWDetected = true;
                                    break;
                                }
                            }
                        }
                    }

                    // Every field, including the two version numbers, is written as a JSON string,
                    // in the same one-member layout that CombineMWResults trims.
                    if (jsMWDetected)
                    {
                        var _strBuilder = new StringBuilder();
                        _strBuilder.Append("{\n");
                        _strBuilder.Append($"\t\"{srchDetails.MiddlewareTag}\": {{\n");
                        _strBuilder.Append("\t\t\"Detected\": \"true\",\n");
                        _strBuilder.Append($"\t\t\"UUID\": \"{jsMWUUID}\",\n");
                        _strBuilder.Append($"\t\t\"Name\": \"{jsMWName}\",\n");
                        _strBuilder.Append($"\t\t\"Publisher\": \"{jsMWPublisher}\",\n");
                        _strBuilder.Append($"\t\t\"Platform\": \"{jsMWPlatform}\",\n");
                        _strBuilder.Append($"\t\t\"DisplayVersion\": \"{jsMWDisplayVersion}\",\n");
                        _strBuilder.Append($"\t\t\"VersionMajor\": \"{jsMWVersionMajor}\",\n");
                        _strBuilder.Append($"\t\t\"VersionMinor\": \"{jsMWVersionMinor}\",\n");
                        _strBuilder.Append($"\t\t\"Revision\": \"{jsMWRevision}\",\n");
                        _strBuilder.Append($"\t\t\"BuildNo\": \"{jsMWBuild}\"\n");
                        _strBuilder.Append("\t}\n");
                        _strBuilder.Append("}");

                        serializedDetails = _strBuilder.ToString();

                        returnCode = CommonReturnCode.SUCCESS;
                    }
                    else
                    {
                        returnCode = CommonReturnCode.NOT_FOUND;
                    }
                }
                else
                {
                    returnCode = CommonReturnCode.NOT_FOUND;
                }

                // Both not-found paths, no search hit and no entry scoring five, share this
                // fragment.
                if (returnCode == CommonReturnCode.NOT_FOUND)
                {
                    var _strBuilder = new StringBuilder();
                    _strBuilder.Append("{\n");
                    _strBuilder.Append($"\t\"{srchDetails.MiddlewareTag}\": {{\n");
                    _strBuilder.Append("\t\t\"Detected\": \"false\"\n");
                    _strBuilder.Append("\t}\n");
                    _strBuilder.Append("}");

                    serializedDetails = _strBuilder.ToString();
                }
            }
            catch (Exception exc)
            {
                // On error the fragment is empty and the return code comes from the exception.
                serializedDetails = string.Empty;
                string loggerString = string.Empty;

                if (exc.GetType() == typeof(CommonException))
                {
                    loggerString = "Common Exception occurred - " + exc.Message;
                    returnCode = ((CommonException)exc).returnCode;
                }
                else
                {
                    loggerString = "Exception of type " + exc.GetType().ToString() + " occurred - " + exc.Message;
                    returnCode = CommonReturnCode.EXCEPTION;
                }

                NLog.LogManager.GetCurrentClassLogger().Error(loggerString);
            }
            finally
            {
                outDetected = serializedDetails;
            }

            return returnCode;
        }

        /// <summary>
        /// Runs the driver-store search for the series-10 driver id and returns the first JSON
        /// fragment. Only SUCCESS and NOT_FOUND results pass a fragment out; other codes return
        /// with an empty string, and a SUCCESS or NOT_FOUND result with no fragment becomes
        /// INTERNAL_ERR.
        /// </summary>
        public static CommonReturnCode JSONMSUpdateSeries10DriverDetection(out string outDetected)
        {
            outDetected = string.Empty;
            CommonReturnCode retVal;
            List<string> details;

            retVal = JSONMSUpdateSCardDriverDetection("Idemia10MSUpdate",
                                                     "cid_9655ffae-6c28-4376-886c-0b0c6db1ab51",
                                                     onDetectedIdemiaDriverFunc,
                                                     onFilterIdemiaDriverFunc,
                                                     out details);

            if (retVal == CommonReturnCode.SUCCESS ||
                retVal == CommonReturnCode.NOT_FOUND)
            {
                // The newest-only filter leaves a single driver, so the first fragment is the
                // whole answer.
                if (details?.Count > 0)
                    outDetected = details.First();
                else
                    retVal = CommonReturnCode.INTERNAL_ERR;
            }

            return retVal;
        }

        /// <summary>
        /// Same as the series-10 wrapper, but for the series-09 driver id and tag.
        /// </summary>
        public static CommonReturnCode JSONMSUpdateSeries09DriverDetection(out string outDetected)
        {
            outDetected = string.Empty;
            CommonReturnCode retVal;
            List<string> details;

            retVal = JSONMSUpdateSCardDriverDetection("Idemia09MSUpdate",
                                                     "cid_c6ba7b16-273e-5d46-8495-60e6786fcda0",
                                                     onDetectedIdemiaDriverFunc,
                                                     onFilterIdemiaDriverFunc,
                                                     out details);

            if (retVal == CommonReturnCode.SUCCESS ||
                retVal == CommonReturnCode.NOT_FOUND)
            {
                if (details?.Count > 0)
                    outDetected = details.First();
                else
                    retVal = CommonReturnCode.INTERNAL_ERR;
            }

            return retVal;
        }

        /// <summary>
        /// Looks for driver-update entries whose HardwareIds contain scfilter\ followed by CID,
        /// then checks the matching driver package in the driver store. For each entry it reads the
        /// first DriverPackageIds value and an install date, builds the path to the minidriver DLL
        /// for the OS bitness and passes the DLL's version data to onDetectedSCardDriver. Accepted
        /// files become FileInfoContainer items that onFilterDetected may reduce. The result is one
        /// JSON fragment per kept file, or else a single Detected false or Exception fragment.
        /// </summary>
        public static CommonReturnCode JSONMSUpdateSCardDriverDetection(string tag, string CID, OnDetectedSCardDriverDelegate onDetectedSCardDriver, OnFilterDetectedDelegate onFilterDetected, out List<string> outDetected)
        {
            CommonReturnCode returnCode = CommonReturnCode.SUCCESS;
            int retVal = 0;
            string driverPackageId = string.Empty;
            string jsPlatform = string.Empty;
            StringBuilder jsDetected = new StringBuilder();
            List<string> serializedMWDetails = null;
            List<FileInfoContainer> containers = null;

            try
            {
                // A whitespace-only tag or CID counts as missing and raises INVALID_ARG.
                if (string.IsNullOrWhiteSpace(tag) || string.IsNullOrWhiteSpace(CID))
                {
                    throw new CommonException("One or more calling arguments is null", CommonReturnCode.INVALID_ARG);
                }

                SearchRegistryEntry search = new SearchRegistryEntry();

                search.BaseRegistryKey = RegistryHive.LocalMachine;
                search.Flags = RegSearchFlags.REGSRCH_FIND_VALUE_DATA
                    | RegSearchFlags.REGSRCH_SEARCH_SUBK
                    | RegSearchFlags.REGSRCH_FIND_PARTIAL_MATCHES;
                search.SearchValueName = "HardwareIds";
                search.SearchValueType = Microsoft.Win32.RegistryValueKind.MultiString;
                // Partial matching lets the id be found inside the multi-string value.
                search.SearchValue = ASCIIEncoding.ASCII.GetBytes("scfilter\\" + CID);
                search.FirstOnly = false;
                search.ClearResults();

                retVal = RegistryUtilities.FindRegistryKeyAndOrValueName(_RegBaseDriverUpdates, search);

                if (retVal < 0)
                {
                    throw new CommonException("FindRegistryKeyAndOrValueName failed", (CommonReturnCode)Math.Abs(retVal));
                }

                // Only the two plain search results are accepted here; any other result raises
                // INTERNAL_ERR.
                if (retVal != RegSearchConstants.REGSRCH_FOUND &&
                    retVal != RegSearchConstants.REGSRCH_NOT_FOUND)
                {
                    throw new CommonException("Failed to search through registry", CommonReturnCode.INTERNAL_ERR);
                }

                // From here retVal switches to the FOUND and NOT_FOUND constants, which the
                // finally block reads to choose its output.
                if (retVal == RegSearchConstants.REGSRCH_NOT_FOUND)
                {
                    retVal = RegSearchConstants.NOT_FOUND;
                }
                else
                {
                    foreach (SearchRegistryResultEntry e in search.Results)
                    {
                        List<string> driverPkgIds;
                        byte[] installDate = null;

                        if (e != null)
                        {
                            returnCode = RegistryUtilities.GetRegistryMultiStringValue(search.BaseRegistryKey, e.RegistryPath, "DriverPackageIds", null, out driverPkgIds);

                            if (returnCode == CommonReturnCode.SUCCESS)
                            {
                                // Only the first package id is used.
                                driverPackageId = driverPkgIds[0];

                                returnCode = RegistryUtilities.GetRegistryBinaryValue(search.BaseRegistryKey, e.RegistryPath, "InstallDate", null, out installDate);

                                // FirstInstallDate is the fallback; an entry with neither date is
                                // skipped.
                                if (returnCode != CommonReturnCode.SUCCESS)
                                {
                                    returnCode = RegistryUtilities.GetRegistryBinaryValue(search.BaseRegistryKey, e.RegistryPath, "FirstInstallDate", null, out installDate);

                                    if (returnCode != CommonReturnCode.SUCCESS)
                                    {
                                        continue;
                                    }
                                }

                                var driverFilePath = new StringBuilder(512);

                                // A non-zero result skips the entry without error; the
                                // 512-character buffer exceeds the classic 260-character path
                                // limit.
                                if (SHGetFolderPath(IntPtr.Zero, CSIDL_SYSTEM, IntPtr.Zero, 0, driverFilePath) == 0)
                                {
                                    try
                                    {
                                        driverFilePath.Append("\\DriverStore\\FileRepository\\" + driverPackageId);
                                        // Throws when the package folder is missing; the empty
                                        // catch below then skips the entry.
                                        System.IO.File.GetAttributes(driverFilePath.ToString());

                                        // The DLL name follows the OS bitness, and jsPlatform is
                                        // set by the same test, so it holds the same value for
                                        // every container.
                                        if (Environment.Is64BitOperatingSystem)
                                        {
                                            driverFilePath.Append(@"\CivMinidriver64.dll");
                                            jsPlatform = "64";
                                        }
                                        else
                                        {
                                            jsPlatform = "32";
                                            driverFilePath.Append(@"\CivMinidriver.dll");
                                        }

                                        // Throws if the DLL is missing, which also skips the entry
                                        // silently.
                                        FileVersionInfo verInfo = FileVersionInfo.GetVersionInfo(driverFilePath.ToString());

                                        if (onDetectedSCardDriver != null)
                                            retVal = onDetectedSCardDriver(ref tag, driverFilePath.ToString(), verInfo);
                                        else
                                            retVal = RegSearchConstants.REGSRCH_FOUND_CONTINUE;

                                        // FOUND_CONTINUE adds the file and keeps scanning;
                                        // REGSRCH_FOUND adds it and then stops the loop.
                                        if (retVal == RegSearchConstants.REGSRCH_FOUND_CONTINUE ||
                                            retVal == RegSearchConstants.REGSRCH_FOUND)
                                        {
                                            if (containers == null)
                                            {
                                                containers = new List<FileInfoContainer>();
                                            }

                                            containers.Add(new FileInfoContainer { FileInfo = verInfo, InstallDate = installDate });
                                        }

                                        if (retVal == RegSearchConstants.REGSRCH_FOUND)
                                            break;
                                    }
                                    catch (Exception )
                                    {
                                    }
                                }
                            }
                        }
                    }

                    // Without a filter, every accepted file is reported.
                    if (containers?.Count > 0)
                    {
                        if (onFilterDetected != null)
                            retVal = onFilterDetected(ref containers);
                        else
                            retVal = RegSearchConstants.FOUND;
                    }
                    else
                        retVal = RegSearchConstants.NOT_FOUND;
                }

                // This final return code
                if (retVal == RegSearchConstants.NOT_FOUND)
                {
                    // No matching entry, or no accepted file, yields a Detected false fragment and
                    // NOT_FOUND.
                    jsDetected.Clear();
                    jsDetected.Append("{\n");
                    jsDetected.Append($"\t\"{tag}\": {{\n");
                    jsDetected.Append("\t\t\"Detected\": \"false\"\n");
                    jsDetected.Append("\t}\n");
                    jsDetected.Append("}");
                    returnCode = CommonReturnCode.NOT_FOUND;
                }
                else if (retVal == RegSearchConstants.FOUND)
                {
                    returnCode = CommonReturnCode.SUCCESS;
                }
                else
                    throw new CommonException("Failed to determine state", CommonReturnCode.INTERNAL_ERR);
            }
            catch (Exception exc)
            {
                // The catch resets retVal to NOT_FOUND so that the finally block emits this
                // Exception fragment instead of file entries.
                serializedMWDetails = null;
                string loggerString = string.Empty;
                retVal = RegSearchConstants.NOT_FOUND;

                if (exc.GetType() == typeof(CommonException))
                {
                    loggerString = "Common Exception occurred - " + exc.Message;
                    returnCode = ((CommonException)exc).returnCode;
                }
                else
                {
                    loggerString = "Exception of type " + exc.GetType().ToString() + " occurred - " + exc.Message;
                    returnCode = CommonReturnCode.EXCEPTION;
                }

                jsDetected.Clear();
                jsDetected.Append("{\n");
                jsDetected.Append($"\t\"{tag}\": {{\n");
                jsDetected.Append($"\t\t\"Exception\": \"{loggerString}\"\n");
                jsDetected.Append("\t}\n");
                jsDetected.Append("}");

                NLog.LogManager.GetCurrentClassLogger().Error(loggerString);
            }
            finally
            {
                // Each kept container gets its own fragment, and the builder is cleared each time
                // so fragments do not run together. Revision and build are fixed at 0 and the UUID
                // at N/A, because these details come from the file rather than from an uninstall
                // entry.
                if (retVal == RegSearchConstants.FOUND)
                {
                    foreach (FileInfoContainer fic in containers)
                    {
                        jsDetected.Clear();
                        jsDetected.Append("{\n");
                        jsDetected.Append($"\t\"{tag}\": {{\n");
                        jsDetected.Append("\t\t\"Detected\": \"true\",\n");
                        jsDetected.Append("\t\t\"UUID\":\"N/A\",\n");
                        jsDetected.Append($"\t\t\"Name\": \"{fic.FileInfo.FileDescription}\",\n");
                        jsDetected.Append($"\t\t\"Publisher\": \"{fic.FileInfo.LegalCopyright}\",\n");
                        jsDetected.Append($"\t\t\"Platform\": \"{jsPlatform}\",\n");
                        jsDetected.Append($"\t\t\"DisplayVersion\": \"{fic.FileInfo.ProductVersion}\",\n");
                        jsDetected.Append($"\t\t\"VersionMajor\": \"{fic.FileInfo.ProductMajorPart}\",\n");
                        jsDetected.Append($"\t\t\"VersionMinor\": \"{fic.FileInfo.ProductMinorPart}\",\n");
                        jsDetected.Append("\t\t\"Revision\": \"0\",\n");
                        jsDetected.Append("\t\t\"BuildNo\": \"0\"\n");
                        jsDetected.Append("\t}\n");
                        jsDetected.Append("}");

                        if (serializedMWDetails == null)
                        {
                            serializedMWDetails = new List<string>();
                        }

                        serializedMWDetails.Add(jsDetected.ToString());
                    }
                }
                else
                {
                    // Not-found and error paths return a list holding only the single fragment
                    // built above.
                    if (serializedMWDetails == null)
                    {
                        serializedMWDetails = new List<string>();
                    }

                    serializedMWDetails.Clear();
                    serializedMWDetails.Add(jsDetected.ToString());
                }

                outDetected = serializedMWDetails;
            }

            return returnCode;
        }

        public static CommonReturnCode SplitString(string inputStr, string regxStr, ref List<string> splits)
        {
            CommonReturnCode returnCode = CommonReturnCode.SUCCESS;

            try
            {
                Regex regex = new Regex(regxStr, RegexOptions.Compiled);
                MatchCollection matches = regex.Matches(inputStr);

                if (splits == null)
                {
                    splits = new List<string>();
                }

                splits.Clear();
                splits = matches.Cast<Match>().Select(_match => _match.Value).ToList();
            }
            catch (Exception exc)
            {
                string loggerString = "Exception occurred - " + exc.Message;

                NLog.LogManager.GetCurrentClassLogger().Error(loggerString);
                returnCode = CommonReturnCode.EXCEPTION;
            }

            return returnCode;
        }

        /// <summary>
        /// Merges one single-member JSON fragment into sb by stripping its outer braces and edge
        /// newlines; the first merge opens the outer object, and later merges add a comma first. A
        /// fragment made of an opening brace, newline, the tagged member, newline and closing brace
        /// is reduced to just the tagged member. The caller must append the final closing brace,
        /// and a null fragment returns EXCEPTION with sb unchanged.
        /// </summary>
        public static CommonReturnCode CombineMWResults(StringBuilder sb, string mwString)
        {
            CommonReturnCode returnCode = CommonReturnCode.SUCCESS;

            try
            {
                // Trim outer incorrect members
                string tmpStr = mwString.TrimStart(new char[] { '{' }).TrimEnd(new char[] { '}' }).TrimStart(new char[] { '\n' }).TrimEnd(new char[] { '\n' });

                if (sb.Length == 0)
                {
                    sb.Append("{\n");
                }
                else
                {
                    sb.Append(",\n");
                }

                sb.Append(tmpStr);
            }
            catch (Exception)
            {
                returnCode = CommonReturnCode.EXCEPTION;
            }

            return returnCode;
        }
    }
}
