/*
 * Checks the middleware and driver-update detection in SCardMWDetection, its protected name,
 * version and driver processors, and the RegistryUtilities search and typed reads it is built on.
 * Each test starts from the sample registry that TestHost writes in the constructor, and some
 * tests clear it or add entries to shape a case. Detection results come either as JSON text,
 * parsed here into dictionaries keyed by middleware tag, or as a DetectedSCardMiddlewares object
 * whose Middlewares dictionary uses the same tags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace RentaTro.Tests
{
    public class MiddlewareDetectionTests
    {
        /// <summary>
        /// Reaches the detection's protected processors and driver filter.
        /// </summary>
        private class Detection : SCardMWDetection
        {
            public static DisplayNameResultProcessorDelegate Gemalto => _GEMMWDNFunc;
            public static DisplayNameResultProcessorDelegate Awp => _OTMWDNFunc;
            public static DisplayNameResultProcessorDelegate Idemia => _IDEMIAMWFunc;
            public static DisplayVersionResultProcessorDelegate Version => _dvrpFunc;
            public static OnFilterDetectedDelegate NewestDriver => onFilterIdemiaDriverFunc;
        }

        /// <summary>
        /// These are the six tags in the order the detection emits them, and the tests compare key
        /// order as well as content.
        /// </summary>
        private static readonly string[] Tags = { "GemaltoMiddleware", "OTMiddleware", "Idemia09Middleware", "Idemia09MSUpdate", "Idemia10Middleware", "Idemia10MSUpdate" };

        public MiddlewareDetectionTests()
        {
            // xUnit builds a new instance for every test, so the sample registry is rewritten
            // before each one. A test that clears it therefore does not affect the next.
            TestHost.WriteSampleMiddlewareRegistry();
        }

        private static Dictionary<string, object> Fragment(string json, string tag)
        {
            // Returns the object stored under one tag. Its values are strings, so flags read
            // "true" or "false" and numbers read as digits.
            return (Dictionary<string, object>)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json)[tag];
        }

        [Fact]
        public void DetectsInstalledMiddlewareAndDriverUpdate()
        {
            string json;
            Assert.Equal(CommonReturnCode.SUCCESS, SCardMWDetection.JSONSupportedMiddlewareDetection(out json));

            Dictionary<string, object> all = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            Assert.Equal(Tags, all.Keys.ToArray());
            Dictionary<string, object> gemalto = Fragment(json, "GemaltoMiddleware");
            // The flag and the version parts are compared as strings because the JSON carries them
            // quoted. The typed result further down turns VersionMajor into an int but keeps
            // BuildNo a string.
            Assert.Equal("true", gemalto["Detected"]);
            Assert.Equal(TestHost.GemaltoGuid, (string)gemalto["UUID"], ignoreCase: true);
            Assert.Equal(new object[] { "64", "6.2.0.123", "6", "2", "0", "123" },
                         new[] { "Platform", "DisplayVersion", "VersionMajor", "VersionMinor", "Revision", "BuildNo" }.Select(k => gemalto[k]));
            // The driver-update tag reports its driver's name and major version even though its
            // middleware counterpart is undetected.
            Assert.Equal("IDEMIA CivMinidriver", Fragment(json, "Idemia10MSUpdate")["Name"]);
            Assert.Equal("10", Fragment(json, "Idemia10MSUpdate")["VersionMajor"]);
            Assert.All(new[] { "Idemia09Middleware", "Idemia09MSUpdate", "Idemia10Middleware" }, tag => Assert.Equal("false", Fragment(json, tag)["Detected"]));

            DetectedSCardMiddlewares detected;
            Assert.Equal(CommonReturnCode.SUCCESS, SCardMWDetection.SupportedMiddlewareDetection(out detected));
            Assert.True(detected.IsGemaltoMiddlewareInstalled);
            Assert.True(detected.IsSeries08MiddlewareInstalled);
            Assert.True(detected.IsSeries08MiddlewareEnabled);
            Assert.Equal(5, detected.Middlewares["OTMiddleware"].VersionMajor);
            Assert.Equal("4021", detected.Middlewares["OTMiddleware"].BuildNo);
            Assert.True(detected.Middlewares["Idemia10MSUpdate"].Detected);
        }

        [Fact]
        public void EmptyRegistryGivesEveryTagUndetected()
        {
            // Even with nothing installed the call succeeds and lists all six tags, each
            // undetected, so absence is a result rather than an error.
            TestHost.ClearMiddlewareRegistry();

            DetectedSCardMiddlewares detected;
            Assert.Equal(CommonReturnCode.SUCCESS, SCardMWDetection.SupportedMiddlewareDetection(out detected));
            Assert.Equal(Tags, detected.Middlewares.Keys.ToArray());
            Assert.DoesNotContain(detected.Middlewares.Values, m => m.Detected);
            Assert.False(detected.IsSeries08MiddlewareEnabled);
        }

        /// <summary>
        /// Each processor accepts a name only in its expected shape and then sets the platform from
        /// the bitness in the name. The first processor needs a patch number, the second a
        /// three-part version and the third a bitness suffix. A rejected name leaves the platform
        /// at its starting empty string.
        /// </summary>
        [Theory]
        [InlineData("Gemalto", "Classic Client 6.2 Patch 1 64 bits", true, "64")]
        [InlineData("Gemalto", "Classic Client 7.0 Patch 3 for Windows 32 Bit", true, "32")]
        [InlineData("Gemalto", "Classic Client 6.2 64 bits", false, "")]
        [InlineData("Awp", "AWP 5.1.2 (64-bit)", true, "64")]
        [InlineData("Awp", "AWP 5.1 (64-bit)", false, "")]
        [InlineData("Idemia", "IDEMIA Minidriver for PIV/CIV (32-bit)", true, "32")]
        [InlineData("Idemia", "IDEMIA Minidriver for PIV/CIV", false, "")]
        public void DisplayNameProcessorsAcceptOnlyTheirNamesAndSetThePlatform(string processor, string name, bool accepted, string platform)
        {
            var processors = new Dictionary<string, DisplayNameResultProcessorDelegate> { { "Gemalto", Detection.Gemalto }, { "Awp", Detection.Awp }, { "Idemia", Detection.Idemia } };
            string outPlatform = string.Empty;

            Assert.Equal(accepted, processors[processor](ref name, ref outPlatform));
            Assert.Equal(platform, outPlatform);
        }

        [Fact]
        public void VersionProcessorTakesRevisionAndBuildFromFourParts()
        {
            // Empty parts are skipped: the four non-empty parts 6, 2, 0 and 123 give build 123
            // from the fourth part and revision 0 from the third.
            string version = "6.2..0.123", build = "b", revision = "r";
            Assert.True(Detection.Version(ref version, ref build, ref revision));
            Assert.Equal(new[] { "123", "0" }, new[] { build, revision });

            // With only three parts the processor returns false and leaves build and revision at
            // their previous values.
            version = "6.2.1";
            Assert.False(Detection.Version(ref version, ref build, ref revision));
            Assert.Equal(new[] { "123", "0" }, new[] { build, revision });
        }

        [Fact]
        public void EntryNeedsAllFiveItemsToBeDetected()
        {
            var search = new JsonMiddlewareSearch { MiddlewareTag = "GemaltoMiddleware", PartialDisplayName = "Classic Client", Publisher = "GEMALTO", DisplayNameResultProcessor = Detection.Gemalto };
            string json;
            Assert.Equal(CommonReturnCode.SUCCESS, SCardMWDetection.JSONRegistryMiddlewareDetection(search, out json));

            // Rewriting the sample entry under the same GUID with another publisher makes it fail
            // the match. NOT_FOUND comes back, and the JSON still carries the tag with Detected
            // false.
            TestHost.AddUninstallEntry(TestHost.GemaltoGuid, "Classic Client 6.2 Patch 1 64 bits", "Thales", "6.2.0.123", 6, 2);
            Assert.Equal(CommonReturnCode.NOT_FOUND, SCardMWDetection.JSONRegistryMiddlewareDetection(search, out json));
            Assert.Equal("false", Fragment(json, "GemaltoMiddleware")["Detected"]);

            // Two incomplete entries (three items and two) are not counted together
            TestHost.ClearMiddlewareRegistry();
            // The first entry keeps its name, publisher and DisplayVersion, while the second also
            // loses DisplayVersion. Neither has all five items, even though the two together do.
            RegistryKey threeItems = TestHost.AddUninstallEntry("{A}", "Classic Client 6.2 Patch 1 64 bits", "Gemalto", "6.2.0.1", 6, 2);
            RegistryKey twoItems = TestHost.AddUninstallEntry("{B}", "Classic Client 6.2 Patch 2 64 bits", "Gemalto", "6.2.0.2", 6, 2);
            foreach (string name in new[] { "versionMajor", "versionMinor" })
            {
                threeItems.DeleteValue(name);
                twoItems.DeleteValue(name);
            }
            twoItems.DeleteValue("DisplayVersion");
            Assert.Equal(CommonReturnCode.NOT_FOUND, SCardMWDetection.JSONRegistryMiddlewareDetection(search, out json));

            // An incomplete entry does not keep the complete one after it from being detected
            TestHost.AddUninstallEntry("{B}", "Classic Client 6.2 Patch 2 64 bits", "Gemalto", "6.2.0.2", 6, 2);
            // The search's all-capitals publisher matches the entry's mixed-case one, so the
            // publisher comparison ignores case.
            Assert.Equal(CommonReturnCode.SUCCESS, SCardMWDetection.JSONRegistryMiddlewareDetection(search, out json));
        }

        [Fact]
        public void DriverUpdateIsFoundOnlyWithItsFileInPlace()
        {
            List<string> details;
            // With the CID of the sample driver update, the result list holds one JSON fragment
            // for the tag, and the two null arguments are accepted.
            Assert.Equal(CommonReturnCode.SUCCESS, SCardMWDetection.JSONMSUpdateSCardDriverDetection("Tag", TestHost.Series10Cid, null, null, out details));
            Assert.Equal("true", Fragment(details.Single(), "Tag")["Detected"]);

            // Another CID matches no hardware id
            Assert.Equal(CommonReturnCode.NOT_FOUND, SCardMWDetection.JSONMSUpdateSCardDriverDetection("Tag", "cid_other", null, null, out details));
            Assert.Equal("false", Fragment(details.Single(), "Tag")["Detected"]);

            // The update's package folder is missing from the DriverStore
            TestHost.ClearMiddlewareRegistry();
            // The hardware id matches, but the named package folder is absent from the
            // DriverStore, so the update counts as undetected.
            TestHost.AddDriverUpdate("update2", @"scfilter\" + TestHost.Series10Cid, "missing.inf_amd64_0", DateTime.Now);
            Assert.Equal(CommonReturnCode.NOT_FOUND, SCardMWDetection.JSONMSUpdateSeries10DriverDetection(out string json));
            Assert.Equal("false", Fragment(json, "Idemia10MSUpdate")["Detected"]);

            Assert.Equal(CommonReturnCode.INVALID_ARG, SCardMWDetection.JSONMSUpdateSCardDriverDetection(" ", TestHost.Series10Cid, null, null, out details));
        }

        [Fact]
        public void DriverFilterKeepsTheNewestInstall()
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(typeof(SCardMWDetection).Assembly.Location);
            // InstallDate holds the BitConverter bytes of a UTC FILETIME, and the middle entry
            // carries the latest time.
            var newest = new FileInfoContainer { FileInfo = info, InstallDate = BitConverter.GetBytes(new DateTime(2025, 1, 2).ToFileTimeUtc()) };
            var found = new List<FileInfoContainer>
            {
                new FileInfoContainer { FileInfo = info, InstallDate = BitConverter.GetBytes(new DateTime(2023, 5, 6).ToFileTimeUtc()) },
                newest,
                new FileInfoContainer { FileInfo = info, InstallDate = BitConverter.GetBytes(new DateTime(2024, 7, 8).ToFileTimeUtc()) }
            };

            // The filter narrows the list in place to the single newest entry, keeping the same
            // object, and answers FOUND. An empty list gives NOT_FOUND.
            Assert.Equal(RegSearchConstants.FOUND, Detection.NewestDriver(ref found));
            Assert.Same(newest, found.Single());

            found.Clear();
            Assert.Equal(RegSearchConstants.NOT_FOUND, Detection.NewestDriver(ref found));
        }

        [Theory]
        [InlineData(true, 0xFF, 0xFF, (int)CommonReturnCode.SUCCESS, true)]
        [InlineData(true, 0x3B, 0x3B, (int)CommonReturnCode.SUCCESS, false)]
        [InlineData(true, 0xFF, 0x3B, (int)CommonReturnCode.INTERNAL_ERR, false)]
        [InlineData(true, 0xFF, 0x00, (int)CommonReturnCode.INTERNAL_ERR, false)]
        [InlineData(false, 0x3B, 0x3B, (int)CommonReturnCode.SUCCESS, true)]
        public void Series08IsEnabledByTheJcopAtrsWhenGemaltoIsInstalled(bool gemalto, byte t1, byte t1Rfid, int rc, bool enabled)
        {
            // With OTMiddleware detected, series 08 is enabled when both ATR first bytes are 0xFF
            // and disabled when both are 0x3B, while bytes that disagree give INTERNAL_ERR. If the
            // GemaltoMiddleware tag is not detected, the 0x3B pair leaves it enabled.
            TestHost.SetJcopAtrFirstBytes(t1, t1Rfid);
            var detected = new DetectedSCardMiddlewares();
            detected.Middlewares.Add("OTMiddleware", new SCardMiddlewareDetails { Detected = true });
            detected.Middlewares.Add("GemaltoMiddleware", new SCardMiddlewareDetails { Detected = gemalto });

            bool outEnabled;
            Assert.Equal((CommonReturnCode)rc, SCardMWDetection.IsSeries08MiddlewareEnabled(detected, out outEnabled));
            Assert.Equal(enabled, outEnabled);

            // Without OTMiddleware detected, the check is UNSUPPORTED and the flag false, whatever
            // the ATR bytes are.
            detected.Middlewares["OTMiddleware"].Detected = false;
            Assert.Equal(CommonReturnCode.UNSUPPORTED, SCardMWDetection.IsSeries08MiddlewareEnabled(detected, out outEnabled));
            Assert.False(outEnabled);
        }

        [Fact]
        public void SearchWalksSubkeysAndMatchesWholeOrPartialStrings()
        {
            var search = new SearchRegistryEntry
            {
                BaseRegistryKey = RegistryHive.LocalMachine,
                Flags = RegSearchFlags.REGSRCH_FIND_VALUE_DATA | RegSearchFlags.REGSRCH_SEARCH_SUBK,
                SearchValueName = "HardwareIds",
                SearchValueType = RegistryValueKind.MultiString,
                SearchValue = System.Text.Encoding.ASCII.GetBytes(@"scfilter\" + TestHost.Series10Cid)
            };
            // A trailing backslash on the start path is tolerated, and the result path joins the
            // subkey with a single separator.
            Assert.Equal(RegSearchConstants.REGSRCH_FOUND, RegistryUtilities.FindRegistryKeyAndOrValueName(TestHost.DriverUpdates + "\\", search));
            Assert.Equal(TestHost.DriverUpdates + @"\update1", search.Results.Single().RegistryPath);

            // Results are cleared before each new search so that Single sees only that search's
            // hits.
            search.ClearResults();
            search.SearchValue = System.Text.Encoding.ASCII.GetBytes(TestHost.Series10Cid);
            // Without the partial flag, the search bytes must equal a whole multi-string entry, so
            // the bare CID fails. With the flag it is found inside the longer string, and
            // ValueData holds the whole stored string rather than the search bytes.
            Assert.Equal(RegSearchConstants.REGSRCH_NOT_FOUND, RegistryUtilities.FindRegistryKeyAndOrValueName(TestHost.DriverUpdates, search));
            search.Flags |= RegSearchFlags.REGSRCH_FIND_PARTIAL_MATCHES;
            Assert.Equal(RegSearchConstants.REGSRCH_FOUND, RegistryUtilities.FindRegistryKeyAndOrValueName(TestHost.DriverUpdates, search));
            Assert.Equal(@"scfilter\" + TestHost.Series10Cid, System.Text.Encoding.ASCII.GetString(search.Results.Single().ValueData));

            search.ClearResults();
            search.Flags &= ~RegSearchFlags.REGSRCH_SEARCH_SUBK;
            // Without subkey search only the start key's own values are checked, and it has no
            // HardwareIds value. A missing start key gives NOT_FOUND, while a null path returns
            // INVALID_ARG negated.
            Assert.Equal(RegSearchConstants.REGSRCH_NOT_FOUND, RegistryUtilities.FindRegistryKeyAndOrValueName(TestHost.DriverUpdates, search));
            Assert.Equal(RegSearchConstants.REGSRCH_NOT_FOUND, RegistryUtilities.FindRegistryKeyAndOrValueName(@"SOFTWARE\Missing", search));
            Assert.Equal(-(int)CommonReturnCode.INVALID_ARG, RegistryUtilities.FindRegistryKeyAndOrValueName(null, search));
        }

        [Fact]
        public void TypedReadsAnswerNotFoundForAnotherKindOrAMissingValue()
        {
            string key = TestHost.Uninstall + "\\" + TestHost.GemaltoGuid;
            int major;
            // Typed reads return the default along with NOT_FOUND when the value is missing, sits
            // under a missing key, or has another kind. A DWORD read through the string reader
            // therefore counts as missing.
            Assert.Equal(CommonReturnCode.SUCCESS, RegistryUtilities.GetRegistryDWORDValue(RegistryHive.LocalMachine, key, "versionMajor", -1, out major));
            Assert.Equal(6, major);

            string text;
            Assert.Equal(CommonReturnCode.NOT_FOUND, RegistryUtilities.GetRegistryStringValue(RegistryHive.LocalMachine, key, "versionMajor", "default", out text));
            Assert.Equal("default", text);
            Assert.Equal(CommonReturnCode.NOT_FOUND, RegistryUtilities.GetRegistryDWORDValue(RegistryHive.LocalMachine, key + @"\missing", "versionMajor", -1, out major));
            Assert.Equal(-1, major);

            List<string> ids;
            // A null default passes straight through to the out list.
            Assert.Equal(CommonReturnCode.NOT_FOUND, RegistryUtilities.GetRegistryMultiStringValue(RegistryHive.LocalMachine, key, "HardwareIds", null, out ids));
            Assert.Null(ids);
        }
    }
}
