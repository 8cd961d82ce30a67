/*
 * Checks reader listing, card classification by ATR, reader and card attribute reads, reader
 * compatibility, ATR decoding and context upkeep against readers described in a text file and a
 * registry that TestHost writes. The constructor rewrites the readers file with the six-reader
 * sample before each test. Tests that need other readers or registry values write them first, then
 * call SmartCardOperations, SmartCardUtils, SCardAttribs or WinSCard. Handles follow one order:
 * establish a context, connect, read, disconnect, then release the context. Middleware detection
 * is shared by the whole process, so the test that changes it sets it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace RentaTro.Tests
{
    public class SmartCardTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from the six-reader file
        /// even if an earlier one rewrote it; touching TestHost also runs its static constructor
        /// before any test body.
        /// </summary>
        public SmartCardTests()
        {
            TestHost.WriteReaders(TestHost.SixReaders);
        }

        [Fact]
        public void ListsCompatibleReadersAndThoseHoldingACard()
        {
            List<string> active, detected, ignored;

            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, SmartCardOperations.GetListOfSmartCardReaders(false, out active, out detected, out ignored));
            // With false, active keeps every reader of type 0x20 whether or not it holds a card,
            // so Empty Reader and Redirected Reader stay in; detected has all six and ignored
            // holds only the 0x80-type TPM Reader.
            Assert.Equal(new[] { "Gem Reader", "OT Reader", "PIV Reader", "Empty Reader", "Redirected Reader" }, active);
            Assert.Equal(new[] { "Gem Reader", "OT Reader", "PIV Reader", "Empty Reader", "TPM Reader", "Redirected Reader" }, detected);
            Assert.Equal(new[] { "TPM Reader" }, ignored);

            // Passing true narrows active to readers whose section carries an atr line, which
            // drops Empty Reader and Redirected Reader.
            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, SmartCardOperations.GetListOfSmartCardReaders(true, out active, out detected, out ignored));
            Assert.Equal(new[] { "Gem Reader", "OT Reader", "PIV Reader" }, active);
        }

        [Fact]
        public void NoReadersGivesItsCodeAndNoLists()
        {
            TestHost.WriteReaders("# no readers");
            List<string> active, detected, ignored;

            // A file holding only a comment line has no reader sections, so the call returns the
            // no-readers code and leaves all three lists null rather than empty.
            Assert.Equal(SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE, SmartCardOperations.GetListOfSmartCardReaders(false, out active, out detected, out ignored));
            Assert.Null(active);
            Assert.Null(detected);
            Assert.Null(ignored);
        }

        [Fact]
        public void ClassifiesCardsByAtr()
        {
            SupportedSCardDetails details;
            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, SmartCardOperations.GetSupportedSCardDetails("Gem Reader", out details));
            // Wrapping type and features in object arrays checks both in one assertion and shows
            // both on failure.
            Assert.Equal(new object[] { SCardType.GEM, SCardSupportedFeatures.SHA1 }, new object[] { details.Type, details.Features });

            SmartCardOperations.GetSupportedSCardDetails("PIV Reader", out details);
            Assert.Equal(new object[] { SCardType.PIV, SCardSupportedFeatures.SHA1 | SCardSupportedFeatures.SHA256 }, new object[] { details.Type, details.Features });

            // Empty Reader's section has no atr, so the call reports a removed card yet still sets
            // details, with both fields at their unknown values.
            Assert.Equal(SCardFunctionReturnCodes.SCARD_W_REMOVED_CARD, SmartCardOperations.GetSupportedSCardDetails("Empty Reader", out details));
            Assert.Equal(new object[] { SCardType.UNKNNOWN, SCardSupportedFeatures.UNKNOWN }, new object[] { details.Type, details.Features });
        }

        [Fact]
        public void OberthurCardsGetSha256OnlyWithSeries08MiddlewareEnabled()
        {
            // This detection result was built once by TestHost's static constructor from the
            // sample registry, so it reports installed whatever other tests have since written.
            DetectedSCardMiddlewares middleware = SmartCardOperations.DetectedMiddleware;
            SupportedSCardDetails details;
            Assert.True(middleware.IsSeries08MiddlewareInstalled);

            try
            {
                // Only the enabled flag differs between the two calls on the same OT ATR, so it
                // alone decides whether SHA-256 is added.
                middleware.IsSeries08MiddlewareEnabled = true;
                SmartCardOperations.GetSupportedSCardDetails("OT Reader", out details);
                Assert.Equal(new object[] { SCardType.OBERTHUR, SCardSupportedFeatures.SHA1 | SCardSupportedFeatures.SHA256 }, new object[] { details.Type, details.Features });

                middleware.IsSeries08MiddlewareEnabled = false;
                SmartCardOperations.GetSupportedSCardDetails("OT Reader", out details);
                Assert.Equal(SCardSupportedFeatures.SHA1, details.Features);
            }
            finally
            {
                // The detection object is shared by the whole process, so the flag is set back to
                // true even when an assertion above fails.
                middleware.IsSeries08MiddlewareEnabled = true;
            }
        }

        [Fact]
        public void AtrTablesMatchOnlyWholeAtrs()
        {
            // The expected result at the end holds only if GemATRs has six entries and OTATRs
            // three, in that order, followed by the truncated ATR.
            var atrs = SmartCardOperations.GemATRs.Concat(SmartCardOperations.OTATRs).ToList();
            // A GEM ATR without its last byte is in neither table
            atrs.Add(SmartCardOperations.GemATRs[0].Take(17).ToArray());
            // Each ATR gets its own section named R plus its index and typed 0x20 like the sample
            // readers, so the lookup below maps an index back to its reader; GemATRs[0] has 18
            // bytes, so Take(17) drops only its last byte.
            TestHost.WriteReaders(string.Concat(atrs.Select((atr, i) => string.Format("[R{0}]\ntype = 0x20\natr = {1}\n", i, Utilities.ByteArrayToHexString(atr, " ")))));

            // Select is lazy: the lookups run only when Assert.Equal enumerates types, after the
            // file above is written.
            var types = atrs.Select((atr, i) =>
            {
                SupportedSCardDetails details;
                SmartCardOperations.GetSupportedSCardDetails("R" + i, out details);
                return details.Type;
            });

            // The partial ATR matches no table entry and comes back as PIV, which is what sets it
            // apart from the six GEM results.
            Assert.Equal(Enumerable.Repeat(SCardType.GEM, 6).Concat(Enumerable.Repeat(SCardType.OBERTHUR, 3)).Concat(new[] { SCardType.PIV }), types);
        }

        [Fact]
        public void ReadsReaderAndCardAttributes()
        {
            IntPtr hContext, hCard;
            uint protocol;
            // Device info needs only the context, while the ATR and attributes need a card handle
            // from SCardConnect, so the calls below run in this order.
            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, WinSCard.SCardEstablishContext(WinSCard.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext));
            var attribs = new SCardAttribs { CardReaderName = "Gem Reader" };

            try
            {
                Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, attribs.UpdateDeviceInfo(hContext));
                // Protocol mask 3 allows T=0 or T=1 (1 and 2 in WinSCard); the card handle is
                // disconnected before the context is released in the finally block.
                Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, WinSCard.SCardConnect(hContext, "Gem Reader", WinSCard.SCARD_SHARE_SHARED, 3, out hCard, out protocol));
                Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, attribs.UpdateATRAndSCardInfo(hCard));
                Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, attribs.UpdateAttribs(hCard));
                WinSCard.SCardDisconnect(hCard, WinSCard.SCARD_LEAVE_CARD);

                // A redirected reader has no device instance id: its fallback id is set and its type id kept
                var redirected = new SCardAttribs { CardReaderName = "Redirected Reader" };
                // The unavailable code comes back even though both fields are filled; the fallback
                // id is PRD_SCRDR, a backslash and the reader name.
                Assert.Equal(SCardFunctionReturnCodes.SCARD_E_READER_UNAVAILABLE, redirected.UpdateDeviceInfo(hContext));
                Assert.Equal(new object[] { @"PRD_SCRDR\Redirected Reader", (uint)SCardReaderType.SCARD_READER_TYPE_USB }, new object[] { redirected.StrDevInstID, redirected.CrdRdrTypeID });
            }
            finally
            {
                WinSCard.SCardReleaseContext(hContext);
            }

            // These checks run after the context is released, so the values must already be held
            // by the object.
            Assert.Equal((uint)SCardReaderType.SCARD_READER_TYPE_USB, attribs.CrdRdrTypeID);
            Assert.Equal(@"USB\VID_08E6&PID_3437\GEM1", attribs.StrDevInstID);
            Assert.Equal("3B 7D 94 00 00 80 31 80 65 B0 83 01 01 90 83 00 90 00", attribs.ATRString);
            // Historical bytes start at index 5: TS, T0 and the three interface bytes come first,
            // leaving 13 of the 18.
            Assert.Equal(SmartCardOperations.GemATRs[0].Skip(5), attribs.DecodedCardATR.HistoricalBytes);
            // The Gem section's version value 0x02010005 reads as major 2, minor 1, build 5, and
            // 0x00200001 splits into DataChannel 0x20 from its high word and ChannelNumber 1 from
            // its low word.
            Assert.Equal(new object[] { "Gemalto", "2.1.5", (uint)0x20, (uint)1, "Gem Reader" },
                         new object[] { attribs.VendorName, attribs.VendorIFDVersionString, attribs.DataChannel, attribs.ChannelNumber, attribs.CrdRdrFriendlyName });
            Assert.True(attribs.SupportedProtocolTypeT0 && attribs.SupportedProtocolTypeT1 && attribs.CurrentProtocolTypeT0);
            Assert.Equal((byte)2, attribs.CardPresence);
        }

        [Fact]
        public void UpdateAttribsStopsWhenTheReaderLacksAMandatoryAttribute()
        {
            IntPtr hContext, hCard;
            uint protocol;
            WinSCard.SCardEstablishContext(WinSCard.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
            WinSCard.SCardConnect(hContext, "OT Reader", WinSCard.SCARD_SHARE_SHARED, 3, out hCard, out protocol);

            // The OT reader gives the channel id and characteristics, but none of the later attributes
            Assert.Equal(SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE, new SCardAttribs().UpdateAttribs(hCard));
            // A zero card handle gives the invalid-parameter code rather than unsupported-feature.
            Assert.Equal(SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER, new SCardAttribs().UpdateAttribs(IntPtr.Zero));
            WinSCard.SCardReleaseContext(hContext);
        }

        [Fact]
        public void ReaderCompatibilityFollowsTypeAndDevice()
        {
            // The key path matches the Gem Reader's instance line, so the lookup for that reader
            // finds this device entry and its two properties.
            RegistryKey device = TestHost.LocalMachine.CreateSubKey(TestHost.DeviceEnum + @"\USB\VID_08E6&PID_3437\GEM1");
            device.SetValue("FriendlyName", "Gemalto USB Reader");
            device.SetValue("HardwareID", new[] { @"USB\VID_08E6&PID_3437" }, RegistryValueKind.MultiString);
            // The extra section has an instance but no type line.
            TestHost.WriteReaders(TestHost.SixReaders + "[Unknown Type Reader]\ninstance = X\\1\n");
            IntPtr hContext;
            WinSCard.SCardEstablishContext(WinSCard.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);

            // ToList forces all four lookups while the context is still open; a lazy Select would
            // run them after the release below.
            var results = new[] { "Gem Reader", "TPM Reader", "Unknown Type Reader", "Redirected Reader" }.Select(name =>
            {
                bool supported = false;
                Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> properties;
                SCardFunctionReturnCodes rc = WinSCard.IsSupportedSmartCardReader(hContext, name, ref supported, out properties);
                return Tuple.Create(rc, supported, properties);
            }).ToList();
            WinSCard.SCardReleaseContext(hContext);

            // Gem succeeds and the 0x80 TPM Reader is refused; the untyped reader and the
            // redirected one get other codes yet still count as supported, as the next assertion
            // shows.
            Assert.Equal(new[] { SCardFunctionReturnCodes.SCARD_S_SUCCESS, SCardFunctionReturnCodes.SCARD_E_READER_UNSUPPORTED, SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE, SCardFunctionReturnCodes.SCARD_W_POTENTIAL_REDIRECTION_DETECTED },
                         results.Select(r => r.Item1).ToArray());
            Assert.Equal(new[] { true, false, true, true }, results.Select(r => r.Item2));
            Assert.Equal("Gemalto USB Reader", results[0].Item3[HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_FRIENDLYNAME]);
            Assert.Equal(new[] { @"USB\VID_08E6&PID_3437" }, (string[])results[0].Item3[HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_HARDWAREID]);
            // Only the two properties written above come back; the manufacturer, never set, has no
            // key at all rather than a null value.
            Assert.False(results[0].Item3.ContainsKey(HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_MFG));
        }

        [Fact]
        public void DeviceInfoChecksCanBeDisabledByPolicy()
        {
            RegistryKey policy = TestHost.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Cryptography\Configuration");
            IntPtr hContext;
            WinSCard.SCardEstablishContext(WinSCard.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
            var attribs = new SCardAttribs { CardReaderName = "Gem Reader" };

            try
            {
                // The property reads the policy value on each access, since it turns true as soon
                // as the value is written with no reset in between.
                Assert.False(WinSCardConfig.DisableUpdateDeviceInfoChecks);
                policy.SetValue("SkipDevInfoChks", 1, RegistryValueKind.DWord);
                Assert.True(WinSCardConfig.DisableUpdateDeviceInfoChecks);

                Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, attribs.UpdateDeviceInfo(hContext));
                // With the checks skipped, the id is the JALRAVIK_RDU prefix, a backslash and the
                // reader name, and the type id stays 0 instead of the USB type seen when checks
                // run.
                Assert.Equal(@"JALRAVIK_RDU\Gem Reader", attribs.StrDevInstID);
                Assert.Equal(0u, attribs.CrdRdrTypeID);
            }
            finally
            {
                // false lets cleanup pass when the value was never written because an earlier
                // assertion failed.
                policy.DeleteValue("SkipDevInfoChks", false);
                WinSCard.SCardReleaseContext(hContext);
            }
        }

        [Theory]
        [InlineData("3B 7D 94 00 00 80 31 80 65 B0 83 01 01 90 83 00 90 00", "94 00 00", "00", "80 31 80 65 B0 83 01 01 90 83 00 90 00", null)]
        [InlineData("3B F9 18 00 00 81 31 FE 45 4A 43 4F 50 34 31 56 32 32 AF", "18 00 00 81 31 FE 45", "01 01", "4A 43 4F 50 34 31 56 32 32", 0xAF)]
        public void DecodesWellFormedAtrs(string atrText, string interfaceBytes, string protocols, string historical, int? tck)
        {
            byte[] atr = atrText.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
            SCardATR decoded;

            // In the first row T0 is 0x7D: its high nibble announces TA1, TB1 and TC1 and its low
            // nibble 13 historical bytes; with no TD1 only T=0 is implied, so Protocols is "00"
            // and there is no TCK.
            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, WinSCard.DecodeATR(atr, (uint)atr.Length, out decoded));
            Assert.Equal(interfaceBytes, Utilities.ByteArrayToHexString(decoded.InterfaceBytes.ToArray(), " "));
            // In the second row T0 0xF9 brings TA1 to TD1 and 9 historical bytes; TD1 0x81 names
            // T=1 and announces TD2, TD2 0x31 names T=1 again with TA3 and TB3, giving "01 01",
            // and T=1 makes the final 0xAF the TCK.
            Assert.Equal(protocols, Utilities.ByteArrayToHexString(decoded.Protocols.ToArray(), " "));
            Assert.Equal(historical, Utilities.ByteArrayToHexString(decoded.HistoricalBytes, " "));
            Assert.Equal(tck, (int?)decoded.TCK);
        }

        [Theory]
        [InlineData(new byte[] { 0x3B })]                                   // no T0
        [InlineData(new byte[] { 0x12, 0x00 })]                             // TS neither convention
        [InlineData(new byte[] { 0x3B, 0xF0, 0x11, 0x00 })]                 // interface bytes cut short
        [InlineData(new byte[] { 0x3B, 0x03, 0x41, 0x42 })]                 // three historical bytes announced, two given
        [InlineData(new byte[] { 0x3B, 0x80, 0x01 })]                       // T=1 offered, no TCK
        [InlineData(new byte[] { 0x3B, 0x01, 0x41, 0x42 })]                 // trailing byte
        public void RejectsMalformedAtrs(byte[] atr)
        {
            SCardATR decoded;

            // Each row breaks one length or format rule, and the out value is left null instead of
            // holding a partial decode.
            Assert.Equal(SCardFunctionReturnCodes.SCARD_E_INVALID_ATR, WinSCard.DecodeATR(atr, (uint)atr.Length, out decoded));
            Assert.Null(decoded);
        }

        [Fact]
        public void ContextIsKeptWhileValidAndReestablishedOtherwise()
        {
            IntPtr hContext = IntPtr.Zero;
            bool guard = false;

            // The first call starts from a zero handle and establishes a context; guard is passed
            // by reference and kept across calls.
            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, SmartCardUtils.SCardManageContextValidityAndEstablishment(ref hContext, ref guard, 3, 0));
            IntPtr first = hContext;
            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, SmartCardUtils.SCardManageContextValidityAndEstablishment(ref hContext, ref guard, 3, 0));
            Assert.Equal(first, hContext);

            // Releasing the handle makes it invalid, so the next call replaces it with a newly
            // established context.
            WinSCard.SCardReleaseContext(hContext);
            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, SmartCardUtils.SCardManageContextValidityAndEstablishment(ref hContext, ref guard, 3, 0));
            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, WinSCard.SCardIsValidContext(hContext));
            WinSCard.SCardReleaseContext(hContext);

            // Without the smart card service every try fails
            string readers = Environment.GetEnvironmentVariable("WINSCARD_READERS_FILE");
            try
            {
                // With the readers path pointing at a missing file, establishment fails; hContext
                // is zeroed first so the call has no earlier handle to keep.
                Environment.SetEnvironmentVariable("WINSCARD_READERS_FILE", readers + ".missing");
                hContext = IntPtr.Zero;
                Assert.Equal(SCardFunctionReturnCodes.SCARD_E_NO_SERVICE, SmartCardUtils.SCardManageContextValidityAndEstablishment(ref hContext, ref guard, 3, 0));
                Assert.Equal(IntPtr.Zero, hContext);
            }
            finally
            {
                // The original path is restored even on failure, since later tests read the same
                // variable.
                Environment.SetEnvironmentVariable("WINSCARD_READERS_FILE", readers);
            }
        }
    }
}
