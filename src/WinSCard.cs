/*
 * Wraps winscard.dll through P/Invoke and builds reader and card queries on top of it. The
 * attribute reads share GetAttrib, which sizes a buffer with one call and fills it with a second;
 * the typed readers only reshape its bytes. DecodeATR parses an answer-to-reset into interface,
 * historical and check bytes. GetSmartCardATR and IsSmartCardPresent each open and release a
 * context of their own, while IsSupportedSmartCardReader uses the caller's context and reads the
 * reader's device properties from the registry. DecodeATR and the reader helpers catch exceptions
 * and turn them into a SCardFunctionReturnCodes value; the reader helpers do this through
 * HandleException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace RentaTro
{
    /// <summary>
    /// The Windows smart card API (winscard.dll) and the reader and card helpers built on it.
    /// SCardAttribs derives from this class to read one reader's attributes.
    /// </summary>
    internal class WinSCard
    {
        #region Constants

        /// <summary>
        /// These values go straight into winscard.dll calls. SCARD_STATE_PRESENT is used as a bit
        /// mask against a reader's event state, and SCARD_STATE_UNAWARE asks for the current state
        /// without a prior one.
        /// </summary>
        public const uint SCARD_AUTOALLOCATE = 0xFFFFFFFF;
        public const uint SCARD_SCOPE_USER = 0;
        public const uint SCARD_SHARE_SHARED = 2;
        public const uint SCARD_LEAVE_CARD = 0;
        public const uint SCARD_STATE_UNAWARE = 0x0000;
        public const uint SCARD_STATE_PRESENT = 0x0020;

        /// <summary>
        /// Where a reader's device properties live, below its device instance id.
        /// </summary>
        protected static readonly string _RegBaseDeviceEnum = @"SYSTEM\CurrentControlSet\Enum";

        /// <summary>
        /// Reader types that are never smart card readers for this library.
        /// </summary>
        protected static readonly SCardReaderType[] _unsupportedReaderTypes = new SCardReaderType[]
        {
            SCardReaderType.SCARD_READER_TYPE_TPM,
            SCardReaderType.SCARD_READER_TYPE_NGC,
            SCardReaderType.SCARD_READER_TYPE_UICC,
            SCardReaderType.SCARD_READER_TYPE_EMBEDDEDSE
        };

        /// <summary>
        /// The device registry properties kept for a supported reader, with their value names.
        /// </summary>
        protected static readonly Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, string> _deviceProperties = new Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, string>
        {
            { HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_DEVICEDESC, "DeviceDesc" },
            { HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_HARDWAREID, "HardwareID" },
            { HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_MFG, "Mfg" },
            { HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_FRIENDLYNAME, "FriendlyName" },
            { HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_SERVICE, "Service" }
        };

        #endregion

        #region winscard.dll

        /// <summary>
        /// Each import returns the API's status code typed as SCardFunctionReturnCodes, so results
        /// compare directly with the enum's members and need no conversion.
        /// </summary>
        [DllImport("winscard.dll")]
        public static extern SCardFunctionReturnCodes SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll")]
        public static extern SCardFunctionReturnCodes SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard.dll")]
        public static extern SCardFunctionReturnCodes SCardIsValidContext(IntPtr hContext);

        /// <summary>
        /// CharSet.Auto marshals strings as Unicode on current Windows. mszReaders is passed by
        /// reference so that, when the length is set to SCARD_AUTOALLOCATE, the API can hand back a
        /// buffer it allocated. That buffer is then released with SCardFreeMemory against the same
        /// context.
        /// </summary>
        [DllImport("winscard.dll", CharSet = CharSet.Auto)]
        public static extern SCardFunctionReturnCodes SCardListReaders(IntPtr hContext, string mszGroups, ref IntPtr mszReaders, ref uint pcchReaders);

        [DllImport("winscard.dll")]
        public static extern SCardFunctionReturnCodes SCardFreeMemory(IntPtr hContext, IntPtr pvMem);

        /// <summary>
        /// The explicit A entry points with CharSet.Ansi pass reader names as single-byte strings.
        /// For the same reason, the instance id below comes back as ANSI bytes that the caller
        /// decodes itself.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardGetDeviceTypeIdA", CharSet = CharSet.Ansi)]
        public static extern SCardFunctionReturnCodes SCardGetDeviceTypeId(IntPtr hContext, string szReaderName, out uint pdwDeviceTypeId);

        [DllImport("winscard.dll", EntryPoint = "SCardGetReaderDeviceInstanceIdA", CharSet = CharSet.Ansi)]
        public static extern SCardFunctionReturnCodes SCardGetReaderDeviceInstanceId(IntPtr hContext, string szReaderName, [Out] byte[] szDeviceInstanceId, ref uint pcchDeviceInstanceId);

        /// <summary>
        /// rgReaderStates is marshalled in both directions, so each element's event state is copied
        /// back into the managed array after the call.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeA", CharSet = CharSet.Ansi)]
        public static extern SCardFunctionReturnCodes SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        [DllImport("winscard.dll", CharSet = CharSet.Auto)]
        public static extern SCardFunctionReturnCodes SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

        [DllImport("winscard.dll")]
        public static extern SCardFunctionReturnCodes SCardDisconnect(IntPtr hCard, uint dwDisposition);

        /// <summary>
        /// Passing a null buffer asks only for the attribute's length. GetAttrib uses that length
        /// to size its second call.
        /// </summary>
        [DllImport("winscard.dll")]
        public static extern SCardFunctionReturnCodes SCardGetAttrib(IntPtr hCard, uint dwAttrId, [Out] byte[] pbAttr, ref uint pcbAttrLen);

        #endregion

        #region Attribute reads

        /// <summary>
        /// Reads a numeric attribute of up to four bytes, little endian; 0 on failure.
        /// </summary>
        public static SCardFunctionReturnCodes GetAttribDWORD(IntPtr hCard, SCardAtrributes attrId, out uint value)
        {
            // The return code is passed through unchanged; only the value is derived from the
            // bytes.
            byte[] attrib;
            SCardFunctionReturnCodes rc = GetAttrib(hCard, attrId, out attrib);

            value = 0;
            // Byte i is placed at bits 8*i, so the bytes {0x10, 0x27} give 0x2710 = 10000. Bytes
            // past the fourth are ignored, and a null array leaves the value at 0.
            for (int i = 0; attrib != null && i < Math.Min(attrib.Length, sizeof(uint)); i++)
            {
                value |= (uint)attrib[i] << (8 * i);
            }

            return rc;
        }

        /// <summary>
        /// Reads a text attribute as ASCII, terminator included; empty on failure.
        /// </summary>
        public static SCardFunctionReturnCodes GetAttribString(IntPtr hCard, SCardAtrributes attrId, out string value)
        {
            byte[] attrib;
            SCardFunctionReturnCodes rc = GetAttrib(hCard, attrId, out attrib);

            value = (attrib != null) ? Encoding.ASCII.GetString(attrib) : string.Empty;
            return rc;
        }

        /// <summary>
        /// Reads a one-byte attribute; 0 on failure.
        /// </summary>
        public static SCardFunctionReturnCodes GetAttribByte(IntPtr hCard, SCardAtrributes attrId, out byte value)
        {
            byte[] attrib;
            SCardFunctionReturnCodes rc = GetAttrib(hCard, attrId, out attrib);

            // For a null array, attrib?.Length is null and the comparison with 0 is false, so both
            // a null and an empty array give 0.
            value = (attrib?.Length > 0) ? attrib[0] : (byte)0;
            return rc;
        }

        /// <summary>
        /// Reads an attribute's bytes, exactly as long as the reader reports; null and 0 on failure.
        /// </summary>
        public static SCardFunctionReturnCodes GetAttribArray(IntPtr hCard, SCardAtrributes attrId, out byte[] value, out uint valueSz)
        {
            // The size is taken from the array actually returned, so it always agrees with value.
            SCardFunctionReturnCodes rc = GetAttrib(hCard, attrId, out value);

            valueSz = (value != null) ? (uint)value.Length : 0;
            return rc;
        }

        /// <summary>
        /// Asks for the attribute's size, then for its bytes. The bytes are null on any failure.
        /// </summary>
        private static SCardFunctionReturnCodes GetAttrib(IntPtr hCard, SCardAtrributes attrId, out byte[] attrib)
        {
            uint attribLen = 0;
            byte[] buffer = null;

            attrib = null;

            // First call: a null buffer with length 0 makes the reader report the size it needs in
            // attribLen. Nothing is allocated unless this succeeds.
            SCardFunctionReturnCodes rc = SCardGetAttrib(hCard, (uint)attrId, null, ref attribLen);
            if (rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                buffer = new byte[attribLen];
                // Second call: attribLen is the buffer size going in and the number of bytes
                // written coming out.
                rc = SCardGetAttrib(hCard, (uint)attrId, buffer, ref attribLen);
                if (rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    // Only the written bytes are kept, in case the reader returns fewer than it
                    // announced.
                    attrib = buffer.Take((int)attribLen).ToArray();
                }
            }

            return rc;
        }

        #endregion

        #region ATR

        /// <summary>
        /// Decodes an answer-to-reset after ISO 7816-3. A malformed ATR returns SCARD_E_INVALID_ATR
        /// and a null result.
        /// </summary>
        public static SCardFunctionReturnCodes DecodeATR(byte[] atr, uint atrLen, out SCardATR outDecoded)
        {
            // Success is assumed until a check throws; every failure path below throws, so the
            // catch alone sets the failing code.
            SCardFunctionReturnCodes rc = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            SCardATR decoded = null;

            try
            {
                // TS is 0x3B (direct convention) or 0x3F (inverse convention)
                if (atr == null || atrLen < 2 || atrLen > atr.Length || (atr[0] != 0x3B && atr[0] != 0x3F))
                {
                    throw new SCardException(WinSCardAPIResources.INVALIDATR, SCardFunctionReturnCodes.SCARD_E_INVALID_ATR);
                }

                // TS and T0 are present once the checks above pass. T0's high nibble opens the
                // chain of interface bytes, and its low nibble counts the historical bytes.
                decoded = new SCardATR { TS = atr[0], T0 = atr[1] };

                int pos = 2;
                // Index 2 is where the first interface byte would be.
                int indicator = atr[1] >> 4;
                bool tckPresent = false;

                // Each indicator nibble flags TAi, TBi, TCi and TDi; TDi carries the next nibble
                // and the protocol it offers.
                while (indicator != 0)
                {
                    // Bits 0 to 3 stand for TAi, TBi, TCi and TDi, read in that order. When TDi is
                    // present, it is therefore the last byte taken in this pass.
                    for (int bit = 0; bit < 4; bit++)
                    {
                        if ((indicator & (1 << bit)) != 0)
                        {
                            // An indicator that promises more bytes than atrLen holds marks a
                            // truncated, malformed ATR.
                            if (pos >= atrLen)
                            {
                                throw new SCardException(WinSCardAPIResources.INVALIDATR, SCardFunctionReturnCodes.SCARD_E_INVALID_ATR);
                            }
                            decoded.InterfaceBytes.Add(atr[pos++]);
                        }
                    }

                    // Without TDi the chain of interface bytes ends here.
                    if ((indicator & 0x8) == 0)
                    {
                        break;
                    }

                    // TDi's low nibble is the protocol it offers, and its high nibble is the next
                    // indicator. A high nibble of 0 ends the while loop.
                    byte td = atr[pos - 1];
                    decoded.Protocols.Add((byte)(td & 0x0F));
                    // Any offered protocol other than T=0 makes the closing TCK byte mandatory.
                    tckPresent |= (td & 0x0F) != 0;
                    indicator = td >> 4;
                }

                // When no TD byte appears, the card offers only T=0.
                if (decoded.Protocols.Count == 0)
                {
                    decoded.Protocols.Add(0);
                }

                // Example: T0 = 0x80 with TD1 = 0x01 reads TD1 at index 2, records protocol 1 and
                // ends the chain with indicator 0. No historical bytes follow, TCK sits at index
                // 3, and the ATR must be exactly 4 bytes long.
                int historicalLen = atr[1] & 0x0F;
                if (pos + historicalLen > atrLen)
                {
                    throw new SCardException(WinSCardAPIResources.HISTORICALBYTESZINVALID, SCardFunctionReturnCodes.SCARD_E_INVALID_ATR);
                }

                // The historical bytes are copied out, so the result does not share the caller's
                // array.
                decoded.HistoricalBytes = atr.Skip(pos).Take(historicalLen).ToArray();
                pos += historicalLen;

                // When no TCK is expected, a byte left here stays unread, and the length check
                // below rejects it.
                if (tckPresent && pos < atrLen)
                {
                    decoded.TCK = atr[pos++];
                }

                // The structure fixes the length: a missing TCK or trailing bytes are malformed
                if (pos != atrLen || (tckPresent && decoded.TCK == null))
                {
                    // Both a missing TCK and extra trailing bytes end here with
                    // SCARD_E_INVALID_ATR.
                    throw new SCardException(WinSCardAPIResources.INVALIDATR, SCardFunctionReturnCodes.SCARD_E_INVALID_ATR);
                }
            }
            catch (Exception ex)
            {
                decoded = null;
                // Any exception other than SCardException is reported as SCARD_F_UNKNOWN_ERROR.
                // The finally block sets the out value on every path, null on failure.
                rc = (ex.GetType() == typeof(SCardException)) ? ((SCardException)ex).returnCode : SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                NLog.LogManager.GetCurrentClassLogger()?.Error("Smart Card Exception Occurred: " + ex.Message);
            }
            finally
            {
                outDecoded = decoded;
            }

            return rc;
        }

        /// <summary>
        /// Connects to the reader's card in its own context and reads the card's ATR.
        /// </summary>
        public static SCardFunctionReturnCodes GetSmartCardATR(string readerName, out byte[] outATR, out uint outATRLen)
        {
            SCardFunctionReturnCodes rc = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            IntPtr hContext = IntPtr.Zero;
            IntPtr hCard = IntPtr.Zero;
            byte[] atr = null;
            uint atrLen = 0;

            try
            {
                // An empty or null name fails before any context is opened, so nothing needs
                // releasing.
                if (string.IsNullOrEmpty(readerName))
                {
                    throw new SCardException(WinSCardAPIResources.SCARDRDRNAMEINVALID, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                // A context of its own keeps this call independent of any context the caller
                // holds.
                rc = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
                if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException(WinSCardAPIResources.SCARDESTABLISHCTXFAIL, rc);
                }

                uint activeProtocol;
                // Shared mode with T=0 or T=1 preferred lets other applications keep using the
                // card while the ATR is read.
                rc = SCardConnect(hContext, readerName, SCARD_SHARE_SHARED, (uint)(SCARD_PROTOCOLS.T0 | SCARD_PROTOCOLS.T1), out hCard, out activeProtocol);
                if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException(WinSCardAPIResources.SCARDCONNECTFAIL, rc);
                }

                // atrLen is the exact byte count, ready to pass to DecodeATR together with the
                // array.
                rc = GetAttribArray(hCard, SCardAtrributes.SCARD_ATTR_ATR_STRING, out atr, out atrLen);
                if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException(WinSCardAPIResources.GETSCARDATRFAIL, rc);
                }
            }
            catch (Exception ex)
            {
                // On failure the caller never receives a partial ATR, only null and 0.
                atr = null;
                atrLen = 0;
                rc = HandleException(ex, rc);
            }
            finally
            {
                // Handles are released in reverse order of opening. A zero handle marks a step
                // that never succeeded, so only what was opened is closed.
                if (hCard != IntPtr.Zero)
                {
                    SCardDisconnect(hCard, SCARD_LEAVE_CARD);
                }
                if (hContext != IntPtr.Zero)
                {
                    SCardReleaseContext(hContext);
                }

                outATR = atr;
                outATRLen = atrLen;
            }

            return rc;
        }

        #endregion

        #region Readers

        /// <summary>
        /// Tells whether a card is in the reader (SCARD_STATE_PRESENT), in a context of its own.
        /// </summary>
        public static SCardFunctionReturnCodes IsSmartCardPresent(string readerName, ref bool present)
        {
            SCardFunctionReturnCodes rc = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            IntPtr hContext = IntPtr.Zero;

            try
            {
                // present is cleared first, so every failure, including an invalid name, reports
                // no card.
                present = false;

                if (string.IsNullOrEmpty(readerName))
                {
                    throw new SCardException(WinSCardAPIResources.SCARDRDRNAMEINVALID, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                rc = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
                if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException(WinSCardAPIResources.SCARDESTABLISHCTXFAIL, rc);
                }

                // SCARD_STATE_UNAWARE makes the call report the current state at once. rgbAtr is
                // sized to the native 36-byte ATR field of the reader state.
                SCARD_READERSTATE[] states = new SCARD_READERSTATE[]
                {
                    new SCARD_READERSTATE { szReader = readerName, dwCurrentState = SCARD_STATE_UNAWARE, rgbAtr = new byte[36] }
                };

                // A timeout of 0 returns without waiting for a change.
                rc = SCardGetStatusChange(hContext, 0, states, (uint)states.Length);
                if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException(WinSCardAPIResources.SCARDGETSTATUSCHANGEFAIL, rc);
                }

                // dwEventState is a bit mask, and only the present bit is tested here. A card that
                // other applications are using still counts as present.
                present = (states[0].dwEventState & SCARD_STATE_PRESENT) == SCARD_STATE_PRESENT;
            }
            catch (Exception ex)
            {
                rc = HandleException(ex, rc);
            }
            finally
            {
                // The context is released on every path. Without a card handle there is nothing
                // else to close.
                if (hContext != IntPtr.Zero)
                {
                    SCardReleaseContext(hContext);
                }
            }

            return rc;
        }

        /// <summary>
        /// A TPM, NGC, UICC or embedded secure element reader is unsupported
        /// (SCARD_E_READER_UNSUPPORTED). A reader of unknown type is supported with
        /// SCARD_E_UNSUPPORTED_FEATURE, a redirected reader (no device instance) with
        /// SCARD_W_POTENTIAL_REDIRECTION_DETECTED. Any other reader is supported, and its device
        /// registry properties are returned.
        /// </summary>
        public static SCardFunctionReturnCodes IsSupportedSmartCardReader(IntPtr hContext, string readerName, ref bool supported, out Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> outProperties)
        {
            // rc keeps the last API result, so a warning or feature code set below survives to the
            // return.
            SCardFunctionReturnCodes rc = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> properties = null;

            try
            {
                // supported starts false, so every exit through the catch reports the reader as
                // unsupported.
                supported = false;

                if (hContext == IntPtr.Zero || string.IsNullOrEmpty(readerName))
                {
                    throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                uint readerType;
                rc = SCardGetDeviceTypeId(hContext, readerName, out readerType);
                // A reader that cannot report its type keeps SCARD_E_UNSUPPORTED_FEATURE as the
                // return code, with supported set and no properties.
                if (rc == SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE)
                {
                    // The type stays unknown; nothing rules the reader out
                    supported = true;
                }
                else if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException(WinSCardAPIResources.SCARDGETDEVTYPEIDFAIL, rc);
                }
                else if (_unsupportedReaderTypes.Contains((SCardReaderType)readerType))
                {
                    // The type is compared against the fixed list above. A match rejects the
                    // reader before any registry access.
                    throw new SCardException(WinSCardAPIResources.RDRSETTOUNSUPPORTED, SCardFunctionReturnCodes.SCARD_E_READER_UNSUPPORTED);
                }
                else
                {
                    // 512 bytes bound the instance id. instanceIdLen goes in as that capacity and
                    // comes back as the length written.
                    byte[] instanceId = new byte[512];
                    uint instanceIdLen = (uint)instanceId.Length;

                    rc = SCardGetReaderDeviceInstanceId(hContext, readerName, instanceId, ref instanceIdLen);
                    if (rc == SCardFunctionReturnCodes.SCARD_E_READER_UNAVAILABLE)
                    {
                        // No local device stands behind a redirected reader
                        supported = true;
                        // The warning code replaces the failure so callers can tell a redirected
                        // reader apart from a plain success; properties stay null.
                        rc = SCardFunctionReturnCodes.SCARD_W_POTENTIAL_REDIRECTION_DETECTED;
                    }
                    else if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.SCARDGETREADERDEVICEINSTIDFAILED, rc);
                    }
                    else
                    {
                        // The length counts the terminating null
                        string deviceKey = _RegBaseDeviceEnum + "\\" + Encoding.ASCII.GetString(instanceId, 0, (int)instanceIdLen - 1);

                        // A reported length of 20 decodes 19 characters, which are appended to the
                        // Enum path to form the device key. Only values found there are added, of
                        // whatever registry kind they have, so absent properties are simply
                        // missing from the dictionary.
                        properties = new Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object>();
                        foreach (KeyValuePair<HSSetupDiGetDeviceRegistryPropertyEnum, string> property in _deviceProperties)
                        {
                            object value;
                            if (RegistryUtilities.GetRegistryValue(RegistryHive.LocalMachine, deviceKey, property.Value, null, out value) == CommonReturnCode.SUCCESS)
                            {
                                properties.Add(property.Key, value);
                            }
                        }

                        supported = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the dictionary is dropped, so callers never see properties of a
                // rejected reader.
                supported = false;
                properties = null;
                rc = HandleException(ex, rc);
            }
            finally
            {
                // The out parameter is assigned in finally, so it is set even when an exception
                // occurred.
                outProperties = properties;
            }

            return rc;
        }

        #endregion

        #region Texts

        public static string WinScardErrorString(SCardFunctionReturnCodes rc)
        {
            // Codes without a text here fall to the default case, which prints the raw value as
            // eight upper-case hex digits.
            switch (rc)
            {
                case SCardFunctionReturnCodes.SCARD_S_SUCCESS: return "No error was encountered";
                case SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR: return "An internal consistency check failed";
                case SCardFunctionReturnCodes.SCARD_E_INVALID_HANDLE: return "The supplied handle was invalid";
                case SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER: return "One or more of the supplied parameters could not be interpreted";
                case SCardFunctionReturnCodes.SCARD_E_INSUFFICIENT_BUFFER: return "The buffer is too small for the returned data";
                case SCardFunctionReturnCodes.SCARD_E_UNKNOWN_READER: return "The specified reader name is not recognized";
                case SCardFunctionReturnCodes.SCARD_E_TIMEOUT: return "The timeout has expired";
                case SCardFunctionReturnCodes.SCARD_E_NO_SMARTCARD: return "No smart card is in the reader";
                case SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR: return "An internal error of unknown source was detected";
                case SCardFunctionReturnCodes.SCARD_E_INVALID_ATR: return "The answer-to-reset is not valid";
                case SCardFunctionReturnCodes.SCARD_E_READER_UNAVAILABLE: return "The specified reader is not currently available";
                case SCardFunctionReturnCodes.SCARD_E_READER_UNSUPPORTED: return "The reader is not supported";
                case SCardFunctionReturnCodes.SCARD_E_NO_SERVICE: return "The smart card resource manager is not running";
                case SCardFunctionReturnCodes.SCARD_E_UNEXPECTED: return "An unexpected card error has occurred";
                case SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE: return "The requested feature is not supported";
                case SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE: return "No smart card reader is available";
                case SCardFunctionReturnCodes.SCARD_W_POTENTIAL_REDIRECTION_DETECTED: return "The reader is reached through a redirected session";
                case SCardFunctionReturnCodes.SCARD_W_REMOVED_CARD: return "The smart card has been removed";
                default: return string.Format("Unknown smart card error (0x{0:X8})", (uint)rc);
            }
        }

        /// <summary>
        /// The reader type's name without its SCARD_READER_TYPE_ prefix, or UNKNOWN.
        /// </summary>
        public static string SCardReaderTypeToString(SCardReaderType readerType)
        {
            // Enum.IsDefined is false for values without a member, which gives UNKNOWN.
            // SCARD_READER_TYPE_TPM, for example, prints as TPM.
            return Enum.IsDefined(typeof(SCardReaderType), readerType) ? readerType.ToString().Replace("SCARD_READER_TYPE_", string.Empty) : "UNKNOWN";
        }

        #endregion

        /// <summary>
        /// Turns a caught exception into a return code and logs it: an SCardException gives its
        /// own code, any other exception keeps a failing code or gives SCARD_E_UNEXPECTED.
        /// </summary>
        protected static SCardFunctionReturnCodes HandleException(Exception ex, SCardFunctionReturnCodes rc)
        {
            string errStr;

            // The type test is exact, so a subclass of SCardException is treated like any other
            // exception.
            if (ex.GetType() == typeof(SCardException))
            {
                rc = ((SCardException)ex).returnCode;
                errStr = "Smart Card Exception Occurred: " + ex.Message + ".";
            }
            else
            {
                // A step that already failed keeps its own code. Only an exception that follows a
                // success becomes SCARD_E_UNEXPECTED.
                if (rc == SCardFunctionReturnCodes.SCARD_S_OK)
                    rc = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                errStr = "Exception Occurred: " + ex.Message + ".";
            }

            // The logger is fetched on each call, and the null-conditional skips logging when none
            // is returned.
            NLog.LogManager.GetCurrentClassLogger()?.Error(errStr);
            return rc;
        }
    }
}
