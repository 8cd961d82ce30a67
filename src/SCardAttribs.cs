/*
 * Caches attributes of one smart card reader and the card in it. Three update methods fill the
 * cache by calling helpers inherited from WinSCard, and properties expose the results.
 * UpdateDeviceInfo takes a reader context and uses CardReaderName to look up a device type ID and
 * an instance ID. UpdateATRAndSCardInfo and UpdateAttribs take a card handle, read the ATR and the
 * remaining attributes, and split packed values into separate fields. Every property accessor and
 * update method locks the same _guard object, so a read waits until a running update finishes. The
 * update methods catch exceptions, log them through NLog and report the outcome as a
 * SCardFunctionReturnCodes value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NLog;

namespace RentaTro
{
    /// <summary>
    /// Management class to store information obtained via SCardGetAttrib function.
    /// SCardGetAttrib retrieves current reader attributes.
    /// </summary>
    internal class SCardAttribs : WinSCard
    {
        #region Fields

        /// <summary>
        /// Lock object for all state here. Each getter and setter locks it for a single field,
        /// while each update method holds it for its whole run, so a property read either finishes
        /// before an update starts or waits until the update ends.
        /// </summary>
        private object _guard = new object();
        /// <summary>
        /// Request header returned by Proto; it starts with protocol UNDEFINED and a zero
        /// cbPciLength, and no member of this class assigns it afterwards.
        /// </summary>
        private SCARD_IO_REQUEST _proto = new SCARD_IO_REQUEST
                                  {
                                      dwProtocol = (uint)SCARD_PROTOCOLS.UNDEFINED, 
                                      cbPciLength = 0
                                  };

        /// <summary>
        /// Reader name that UpdateDeviceInfo passes to both native lookups and appends to its
        /// fallback instance strings; set it through CardReaderName before calling that method.
        /// </summary>
        private string _cardReaderName;
        //SCARD_ATTR_DEVICE_INSTANCE_ID
        private uint _crdRdrTypeID;
        /// <summary>
        /// Receives the device instance ID bytes; UpdateDeviceInfo replaces it with a fresh zeroed
        /// 512-byte buffer on each run and sets it to null when the instance lookup fails or any
        /// exception is caught.
        /// </summary>
        private byte[] _devInstID;
        /// <summary>
        /// Byte count paired with _devInstID and passed by ref: 512, the buffer capacity, going in,
        /// the length reported by the lookup coming back, and 0 after a failure.
        /// </summary>
        private uint _devInstIDSz;
        /// <summary>
        /// Instance ID as text, either decoded from _devInstID or one of the fallback strings
        /// chosen in UpdateDeviceInfo.
        /// </summary>
        private string _strDevInstID;        

        // SCARD_ATTR_CHANNEL_ID
        private uint _channelID;
        /// <summary>
        /// Both values come from _channelID in UpdateAttribs: _dataChannel holds its upper 16 bits
        /// shifted down and _channelNumber its lower 16 bits.
        /// </summary>
        private uint _dataChannel;
        private uint _channelNumber;
        // SCARD_ATTR_CHARACTERISTICS
        private uint _mechCharacteristics;
        // SCARD_ATTR_CURRENT_BWT
        private uint _blockWaitingTime;
        // SCARD_ATTR_CURRENT_CLK
        private uint _curClockRate;
        // SCARD_ATTR_CURRENT_CWT
        private uint _curCharWaitTime;
        // SCARD_ATTR_CURRENT_D
        private uint _curBitRateConvFactor;
        // SCARD_ATTR_CURRENT_EBC_ENCODING
        private uint _curEBCEnc;
        // SCARD_ATTR_CURRENT_F
        private uint _curClockConvFactor;
        // SCARD_ATTR_CURRENT_IFSC
        private uint _curByteSzInfoCardSz;
        // SCARD_ATTR_CURRENT_IFSD
        private uint _curByteSzInfoDeviceSz;
        // SCARD_ATTR_CURRENT_N
        private uint _curGuardTime;
        // SCARD_ATTR_CURRENT_PROTOCOL_TYPE
        private uint _curProtocolType;
        // SCARD_ATTR_CURRENT_W
        private uint _curWorkWaitTime;
        // SCARD_ATTR_DEFAULT_CLK
        private uint _defaultClockRate;
        // SCARD_ATTR_DEFAULT_DATA_RATE
        private uint _defaultDataRate;
        // SCARD_ATTR_DEVICE_FRIENDLY_NAME_A
        private string _crdRdrFriendlyName;
        // SCARD_ATTR_DEVICE_UNIT
        private uint _deviceUnitIndex;
        // SCARD_ATTR_ICC_INTERFACE_STATUS
        private byte _interfaceStatus;
        // SCARD_ATTR_ICC_PRESENCE
        private byte _cardPresence;
        // SCARD_ATTR_ICC_TYPE_PER_ATR
        private byte _cardType;
        // SCARD_ATTR_MAX_CLK
        private uint _maxClockRate;
        // SCARD_ATTR_MAX_DATA_RATE
        private uint _maxDataRate;
        // SCARD_ATTR_MAX_IFSD
        private uint _maxByteSzInfoDeviceSz;
        // SCARD_ATTR_POWER_MGMT_SUPPORT
        private uint _powerMngmntSupport;
        // SCARD_ATTR_PROTOCOL_TYPES
        private uint _supportedProtocolTypes;
        // SCARD_ATTR_VENDOR_IFD_SERIAL_NO
        private string _vendorIFDSerialNo;
        // SCARD_ATTR_VENDOR_IFD_TYPE
        private string _vendorIFDType;
        // SCARD_ATTR_VENDOR_IFD_VERSION
        private uint _vendorIFDVersion;
        /// <summary>
        /// Dotted text built from _vendorIFDVersion in UpdateAttribs by splitting it into a top
        /// byte, a second byte and a low 16-bit part.
        /// </summary>
        private string _vendorIFDVersionString;
        // SCARD_ATTR_VENDOR_NAME
        private string _vendorName;
        // SCARD_ATTR_ATR_STRING
        private byte[] _rawCardATR;
        /// <summary>
        /// Length reported with _rawCardATR by GetAttribArray; both are cleared together before
        /// each ATR fetch and handed together to DecodeATR.
        /// </summary>
        private uint _rawCardATRSz;
        /// <summary>
        /// Text form of the ATR, produced by Utilities.ByteArrayToHexString after a successful
        /// fetch.
        /// </summary>
        private string _ATRString;
        /// <summary>
        /// Decoded ATR written by DecodeATR; reset to null at the start of UpdateATRAndSCardInfo
        /// and assigned only after the raw ATR has been fetched successfully.
        /// </summary>
        private SCardATR _decodedCardATR;

        /// <summary>
        /// Bits 20 to 31 of _supportedProtocolTypes (mask 0xFFF00000) are kept here unshifted, so
        /// the T0 and T1 flags below are tested against the low 20 bits only.
        /// </summary>
        private uint _supportedRFU;
        private bool _supportedProtocolTypeT0;
        private bool _supportedProtocolTypeT1;
        /// <summary>
        /// Same split as the supported set, applied to _curProtocolType.
        /// </summary>
        private uint _currentRFU;
        private bool _currentProtocolTypeT0;
        private bool _currentProtocolTypeT1;

        /// <summary>
        /// Map of hardware registry properties, assigned only through HardwareProperties; nothing
        /// in this class fills it, so it stays null until a caller sets it.
        /// </summary>
        private Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> _hwProperties;
        #endregion //Fields

        #region Properties

        /// <summary>
        /// UpdateDeviceInfo reads this name while it holds _guard, so a rename made through this
        /// setter waits and takes effect on the next update rather than partway through one.
        /// </summary>
        public string CardReaderName
        {
            get
            {
                lock (_guard)
                {
                    return _cardReaderName;
                }
            }

            set
            {
                lock (_guard)
                {
                    _cardReaderName = value;
                }
            }
        }

        /// <summary>
        /// Device type ID from UpdateDeviceInfo. It is 0 after a failed lookup or any caught
        /// exception, and it keeps its previous value when
        /// WinSCardConfig.DisableUpdateDeviceInfoChecks skips the lookup.
        /// </summary>
        public uint CrdRdrTypeID
        {
            get
            {
                lock (_guard)
                {
                    return _crdRdrTypeID;
                }
            }
        }

        /// <summary>
        /// Null after a failed instance lookup or a caught exception; otherwise the 512-byte
        /// buffer, of which StrDevInstID decodes the first DevInstIDSz - 1 bytes.
        /// </summary>
        public byte[] DevInstID
        {
            get
            {
                lock (_guard)
                {
                    return _devInstID;
                }
            }
        }

        public uint DevInstIDSz
        {
            get
            {
                lock (_guard)
                {
                    return _devInstIDSz;
                }
            }
        }

        /// <summary>
        /// A value set here lasts until the next UpdateDeviceInfo run, which overwrites it on every
        /// path except when an exception ends the update before a string is chosen.
        /// </summary>
        public string StrDevInstID
        {
            get
            {
                lock (_guard)
                {
                    return _strDevInstID;
                }
            }
            set
            {
                lock (_guard)
                {
                    _strDevInstID = value;
                }
            }
        }

        public SCARD_IO_REQUEST Proto
        {
            get
            {
                lock (_guard)
                {
                    return _proto;
                }
            }

        }

        /// <summary>
        /// Packed channel value from UpdateAttribs; DataChannel and ChannelNumber expose its two
        /// 16-bit halves.
        /// </summary>
        public uint ChannelID
        {
            get
            {
                lock (_guard)
                {
                    return _channelID;
                }
            }
        }

        /// <summary>
        /// For example, a ChannelID of 0x00200001 gives a DataChannel of 0x0020 (32) and a
        /// ChannelNumber of 1.
        /// </summary>
        public uint DataChannel
        {
            get
            {
                lock (_guard)
                {
                    return _dataChannel;
                }
            }
        }

        public uint ChannelNumber
        {
            get
            {
                lock (_guard)
                {
                    return _channelNumber;
                }
            }
        }

        public uint MechCharacteristics
        {
            get
            {
                lock (_guard)
                {
                    return _mechCharacteristics;
                }
            }
        }

        public uint BlockWaitingTime
        {
            get
            {
                lock (_guard)
                {
                    return _blockWaitingTime;
                }
            }
        }

        /// <summary>
        /// The clock, rate and timing values are stored exactly as GetAttribDWORD returns them;
        /// this class applies no unit conversion.
        /// </summary>
        public uint CurClockRate
        {
            get
            {
                lock (_guard)
                {
                    return _curClockRate;
                }
            }
        }

        public uint CurCharWaitTime
        {
            get
            {
                lock (_guard)
                {
                    return _curCharWaitTime;
                }
            }
        }

        public uint CurBitRateConvFactor
        {
            get
            {
                lock (_guard)
                {
                    return _curBitRateConvFactor;
                }
            }
        }

        public uint CurEBCEnc
        {
            get
            {
                lock (_guard)
                {
                    return _curEBCEnc;
                }
            }
        }

        public uint CurClockConvFactor
        {
            get
            {
                lock (_guard)
                {
                    return _curClockConvFactor;
                }
            }
        }

        public uint CurByteSzInfoCardSz
        {
            get
            {
                lock (_guard)
                {
                    return _curByteSzInfoCardSz;
                }
            }
        }

        public uint CurByteSzInfoDeviceSz
        {
            get
            {
                lock (_guard)
                {
                    return _curByteSzInfoDeviceSz;
                }
            }
        }

        public uint CurGuardTime
        {
            get
            {
                lock (_guard)
                {
                    return _curGuardTime;
                }
            }
        }

        /// <summary>
        /// Raw current-protocol mask; CurrentRFU, CurrentProtocolTypeT0 and CurrentProtocolTypeT1
        /// are derived from it in the same UpdateAttribs run.
        /// </summary>
        public uint CurProtocolType
        {
            get
            {
                lock (_guard)
                {
                    return _curProtocolType;
                }
            }
        }

        public uint CurWorkWaitTime
        {
            get
            {
                lock (_guard)
                {
                    return _curWorkWaitTime;
                }
            }
        }

        public uint DefaultClockRate
        {
            get
            {
                lock (_guard)
                {
                    return _defaultClockRate;
                }
            }
        }

        public uint DefaultDataRate
        {
            get
            {
                lock (_guard)
                {
                    return _defaultDataRate;
                }
            }
        }

        /// <summary>
        /// Text read from SCARD_ATTR_DEVICE_FRIENDLY_NAME_A with NUL characters trimmed from both
        /// ends; the vendor serial number, type and name strings are trimmed the same way.
        /// </summary>
        public string CrdRdrFriendlyName
        {
            get
            {
                lock (_guard)
                {
                    return _crdRdrFriendlyName;
                }
            }
        }

        public uint DeviceUnitIndex
        {
            get
            {
                lock (_guard)
                {
                    return _deviceUnitIndex;
                }
            }
        }

        /// <summary>
        /// Interface status, presence and type are stored as the single bytes returned by
        /// GetAttribByte, with no further decoding.
        /// </summary>
        public byte InterfaceStatus
        {
            get
            {
                lock (_guard)
                {
                    return _interfaceStatus;
                }
            }
        }

        public byte CardPresence
        {
            get
            {
                lock (_guard)
                {
                    return _cardPresence;
                }
            }
        }

        public byte CardType
        {
            get
            {
                lock (_guard)
                {
                    return _cardType;
                }
            }
        }

        public uint MaxClockRate
        {
            get
            {
                lock (_guard)
                {
                    return _maxClockRate;
                }
            }
        }

        public uint MaxDataRate
        {
            get
            {
                lock (_guard)
                {
                    return _maxDataRate;
                }
            }
        }

        public uint MaxByteSzInfoDeviceSz
        {
            get
            {
                lock (_guard)
                {
                    return _maxByteSzInfoDeviceSz;
                }
            }
        }

        public uint PowerMngmntSupport
        {
            get
            {
                lock (_guard)
                {
                    return _powerMngmntSupport;
                }
            }
        }

        /// <summary>
        /// Raw supported-protocol mask; SupportedRFU, SupportedProtocolTypeT0 and
        /// SupportedProtocolTypeT1 are derived from it.
        /// </summary>
        public uint SupportedProtocolTypes
        {
            get
            {
                lock (_guard)
                {
                    return _supportedProtocolTypes;
                }
            }
        }

        public string VendorIFDSerialNo
        {
            get
            {
                lock (_guard)
                {
                    return _vendorIFDSerialNo;
                }
            }
        }

        public string VendorIFDType
        {
            get
            {
                lock (_guard)
                {
                    return _vendorIFDType;
                }
            }
        }

        /// <summary>
        /// Raw packed version number; VendorIFDVersionString gives its dotted form.
        /// </summary>
        public uint VendorIFDVersion
        {
            get
            {
                lock (_guard)
                {
                    return _vendorIFDVersion;
                }
            }
        }

        public string VendorIFDVersionString
        {
            get
            {
                lock (_guard)
                {
                    return _vendorIFDVersionString;
                }
            }
        }

        public string VendorName
        {
            get
            {
                lock (_guard)
                {
                    return _vendorName;
                }
            }
        }

        /// <summary>
        /// Cleared to null at the start of each UpdateATRAndSCardInfo run and then set by
        /// GetAttribArray; RawCardATRSz gives the length that the fetch reported.
        /// </summary>
        public byte[] RawCardATR
        {
            get
            {
                lock (_guard)
                {
                    return _rawCardATR;
                }
            }
        }

        public uint RawCardATRSz
        {
            get
            {
                lock (_guard)
                {
                    return _rawCardATRSz;
                }
            }
        }

        /// <summary>
        /// Unlike the raw and decoded ATR, this value is not cleared at the start of
        /// UpdateATRAndSCardInfo, so it changes only when a fetch succeeds.
        /// </summary>
        public string ATRString
        {
            get
            {
                lock (_guard)
                {
                    return _ATRString;
                }
            }
        }

        public SCardATR DecodedCardATR
        {
            get
            {
                lock (_guard)
                {
                    return _decodedCardATR;
                }
            }
        }

        /// <summary>
        /// For example, a supported mask of 0x80000002 gives a SupportedRFU of 0x80000000, while
        /// the T0 and T1 flags are tested only against 0x00000002.
        /// </summary>
        public uint SupportedRFU
        {
            get
            {
                lock (_guard)
                {
                    return _supportedRFU;
                }
            }
        }

        /// <summary>
        /// True only when every bit of SCARD_PROTOCOLS.T0 is set in the low 20 bits of
        /// SupportedProtocolTypes; SupportedProtocolTypeT1 tests SCARD_PROTOCOLS.T1 the same way,
        /// and both flags can be true at once.
        /// </summary>
        public bool SupportedProtocolTypeT0
        {
            get
            {
                lock (_guard)
                {
                    return _supportedProtocolTypeT0;
                }
            }
        }

        public bool SupportedProtocolTypeT1
        {
            get
            {
                lock (_guard)
                {
                    return _supportedProtocolTypeT1;
                }
            }
        }

        /// <summary>
        /// The value is not shifted: a current protocol value of 0x80000003 gives a CurrentRFU of
        /// 0x80000000, not 0x800.
        /// </summary>
        public uint CurrentRFU
        {
            get
            {
                lock (_guard)
                {
                    return _currentRFU;
                }
            }
        }

        public bool CurrentProtocolTypeT0
        {
            get
            {
                lock (_guard)
                {
                    return _currentProtocolTypeT0;
                }
            }
        }

        public bool CurrentProtocolTypeT1
        {
            get
            {
                lock (_guard)
                {
                    return _currentProtocolTypeT1;
                }
            }
        }

        /// <summary>
        /// The setter replaces the whole map reference while holding the lock.
        /// </summary>
        public Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> HardwareProperties
        {
            get
            {
                lock (_guard)
                {
                    return _hwProperties;
                }
            }

            set
            {
                lock (_guard)
                {
                    _hwProperties = value;
                }
            }
        }

        #endregion //Properties

        #region Methods

        /// <summary>
        /// Refreshes the reader type ID and device instance ID for CardReaderName using the given
        /// reader context. It holds _guard throughout and returns SCARD_S_SUCCESS or the failing
        /// code. An unexpected exception is reported as SCARD_F_UNKNOWN_ERROR, and the method does
        /// not throw to its caller.
        /// </summary>
        public SCardFunctionReturnCodes UpdateDeviceInfo(IntPtr hReaderContext)
        {
            lock (_guard)
            {
                SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                try
                {
                    // A zero handle goes straight to the catch block, which clears the type ID and
                    // the instance buffer and returns SCARD_E_INVALID_PARAMETER.
                    if (hReaderContext == IntPtr.Zero)
                    {
                        throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                    }

                    // A new zeroed 512-byte buffer is allocated on each run, because an earlier
                    // failure leaves _devInstID null and an earlier success leaves _devInstIDSz at
                    // the shorter reported length.
                    _devInstID = Enumerable.Repeat((byte)0, 512).ToArray();
                    _devInstIDSz = 512;

                    // When the config switch is set, both native lookups are skipped and the
                    // instance string is built from the reader name instead.
                    if (!WinSCardConfig.DisableUpdateDeviceInfoChecks)
                    {
                        // The type ID is required: a failure zeroes it and throws, which also
                        // skips the instance lookup.
                        retVal = SCardGetDeviceTypeId(hReaderContext, this._cardReaderName, out _crdRdrTypeID);
                        if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        {
                            _crdRdrTypeID = 0;
                            throw new SCardException(WinSCardAPIResources.SCARDGETDEVICETYPEIDFAILED, retVal);
                        }

                        retVal = SCardGetReaderDeviceInstanceId(hReaderContext, this._cardReaderName, _devInstID, ref _devInstIDSz);
                        // A failed instance lookup does not throw. A fallback string is stored and
                        // retVal keeps the failure code, so the caller receives that code even
                        // though StrDevInstID has been set.
                        if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        {
                            // An unavailable reader gets a fixed prefix joined to the reader name;
                            // any other failure code gets the literal UNSUPPORTED.
                            if (retVal == SCardFunctionReturnCodes.SCARD_E_READER_UNAVAILABLE)
                            {
                                _devInstID = null;
                                _devInstIDSz = 0;
                                _strDevInstID = "PRD_SCRDR\\" + this._cardReaderName;
                            }
                            else
                            {
                                _strDevInstID = "UNSUPPORTED";
                                _devInstID = null;
                                _devInstIDSz = 0;
                            }
                        }
                        else
                        {
                            // Decodes every reported byte except the last, treating the count as
                            // including a closing terminator; a reported size of 20 yields a
                            // 19-character string.
                            _strDevInstID = Encoding.ASCII.GetString(_devInstID, 0, (int)_devInstIDSz - 1);
                        }
                    }
                    else
                    {
                        // On this path _devInstID stays as 512 zero bytes with _devInstIDSz at
                        // 512, and _crdRdrTypeID keeps whatever value it already had.
                        _strDevInstID = "JALRAVIK_RDU\\" + this._cardReaderName;
                    }
                }
                catch (Exception e)
                {
                    string exceptionString = string.Empty;
                    // Every caught failure clears the type ID and the instance buffer;
                    // _strDevInstID is left as it was.
                    _crdRdrTypeID = 0;
                    _devInstID = null;
                    _devInstIDSz = 0;

                    // Only the exact SCardException type supplies its own code; any other
                    // exception, including a subclass of SCardException, falls to the else branch.
                    if (e.GetType() == typeof(SCardException))
                    {
                        retVal = (e as SCardException).returnCode;
                        exceptionString = "Smart Card exception occurred: " + e.Message + ".";
                    }
                    else
                    {
                        // A failure code already held in retVal is kept; SCARD_F_UNKNOWN_ERROR is
                        // substituted only while retVal still reports success.
                        if (retVal == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        {
                            retVal = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                        }

                        exceptionString = "Exception occurred: " + e.Message + ".";
                    }

                    // The failure is logged and not rethrown, so the return code is the caller's
                    // only signal.
                    var logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error(exceptionString);
                }
                return retVal;
            }
        }

        /// <summary>
        /// Fetches the ATR through the card handle, stores its raw bytes, length and text form, and
        /// decodes it. Failures are caught, logged and returned as a code, as in UpdateDeviceInfo.
        /// </summary>
        public SCardFunctionReturnCodes UpdateATRAndSCardInfo(IntPtr hCardContext)
        {
            SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            lock (_guard)
            {
                try
                {
                    // This check runs before the reset below, so a zero handle returns
                    // SCARD_E_INVALID_PARAMETER and leaves the earlier ATR fields untouched.
                    if (hCardContext == IntPtr.Zero)
                    {
                        throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                    }

                    // Obtain the ATR
                    var logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Debug(WinSCardAPIResources.UPDATINGCARDINFO);
                    // Clearing these first means that if GetAttribArray throws, the fields hold
                    // null and zero rather than the previous card's ATR.
                    this._rawCardATR = null;
                    this._rawCardATRSz = 0;
                    this._decodedCardATR = null;

                    retVal = GetAttribArray(hCardContext, SCardAtrributes.SCARD_ATTR_ATR_STRING, out this._rawCardATR, out this._rawCardATRSz);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBARRAYFAILED, retVal);
                    }

                    // The properties read here lock _guard again; the lock is re-entrant on the
                    // same thread, so this does not block.
                    this._ATRString = Utilities.ByteArrayToHexString(this.RawCardATR, " ");
                    // DecodeATR receives the raw bytes and the reported length and writes its
                    // result directly into _decodedCardATR.
                    DecodeATR(this.RawCardATR, this.RawCardATRSz, out this._decodedCardATR);
                    logger?.Debug(WinSCardAPIResources.UPDATEDCARDINFO);
                }
                catch (Exception e)
                {
                    string exceptionString = string.Empty;

                    // Exceptions map to return codes as in UpdateDeviceInfo, but no fields are
                    // reset here.
                    if (e.GetType() == typeof(SCardException))
                    {
                        retVal = (e as SCardException).returnCode;
                        exceptionString = "Smart Card exception occurred: " + e.Message + ".";
                    }
                    else
                    {
                        if (retVal == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        {
                            retVal = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                        }

                        exceptionString = "Exception occurred: " + e.Message + ".";
                    }

                    var logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error(exceptionString);
                }

                return retVal;
            }
        }

        /// <summary>
        /// Reads the remaining reader and card attributes through the card handle in a fixed order
        /// and stops at the first failure. Fields read before the failure hold new values while
        /// later ones keep their previous values. The catch block resets none of them, so after a
        /// failed call the properties can mix results from two updates.
        /// </summary>
        public SCardFunctionReturnCodes UpdateAttribs(IntPtr hCardContext)
        {
            lock (_guard)
            {
                SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                try
                {
                    // A zero handle returns SCARD_E_INVALID_PARAMETER before any field changes.
                    if (hCardContext == IntPtr.Zero)
                    {
                        throw new SCardException(WinSCardAPIResources.INVALIDARGS, SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                    }

                    // decode the individual bits and get char values (if any)
                    // SCARD_ATTR_CHANNEL_ID
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CHANNEL_ID, out this._channelID);
                    // Each fetch below follows this pattern: a non-success code becomes an
                    // SCardException carrying that code, which ends the sequence and is returned
                    // from the catch block.
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // The channel value packs two 16-bit parts; for example, 0x00010003 splits
                    // into a data channel of 1 and a channel number of 3.
                    _dataChannel = (this._channelID & 0xFFFF0000) >> 16;
                    _channelNumber = this._channelID & 0x0000FFFF;

                    // SCARD_ATTR_CHARACTERISTICS
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CHARACTERISTICS, out this._mechCharacteristics);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_CURRENT_BWT
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_BWT, out this._blockWaitingTime);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_CURRENT_CLK
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_CLK, out this._curClockRate);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_CURRENT_CWT
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_CWT, out this._curCharWaitTime);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_CURRENT_D
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_D, out this._curBitRateConvFactor);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_CURRENT_EBC_ENCODING
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_EBC_ENCODING, out this._curEBCEnc);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_CURRENT_F
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_F, out this._curClockConvFactor);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_CURRENT_IFSC
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_IFSC, out this._curByteSzInfoCardSz);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_CURRENT_IFSD
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_IFSD, out this._curByteSzInfoDeviceSz);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_CURRENT_N
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_N, out this._curGuardTime);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_CURRENT_PROTOCOL_TYPE
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_PROTOCOL_TYPE, out this._curProtocolType);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // The top 12 bits are kept unshifted, and each protocol flag requires all bits
                    // of its enum value within the low 20 bits; for example, 0x80000003 gives a
                    // CurrentRFU of 0x80000000 and tests the flags against 0x00000003.
                    _currentRFU = (this._curProtocolType & 0xFFF00000);
                    _currentProtocolTypeT0 = (((this._curProtocolType & 0x000FFFFF) & (uint)SCARD_PROTOCOLS.T0) == (uint)SCARD_PROTOCOLS.T0);
                    _currentProtocolTypeT1 = (((this._curProtocolType & 0x000FFFFF) & (uint)SCARD_PROTOCOLS.T1) == (uint)SCARD_PROTOCOLS.T1);

                    // SCARD_ATTR_CURRENT_W
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_CURRENT_W, out this._curWorkWaitTime);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_DEFAULT_CLK
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_DEFAULT_CLK, out this._defaultClockRate);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_DEFAULT_DATA_RATE
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_DEFAULT_DATA_RATE, out this._defaultDataRate);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_DEVICE_FRIENDLY_NAME_A
                    retVal = GetAttribString(hCardContext, SCardAtrributes.SCARD_ATTR_DEVICE_FRIENDLY_NAME_A, out this._crdRdrFriendlyName);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBSTRINGFAILED, retVal);
                    }

                    // The string returned by GetAttribString can carry NUL characters; Trim
                    // removes them only from the two ends, so a NUL inside the text stays.
                    _crdRdrFriendlyName = _crdRdrFriendlyName.Trim('\0');

                    // SCARD_ATTR_DEVICE_UNIT
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_DEVICE_UNIT, out this._deviceUnitIndex);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_ICC_INTERFACE_STATUS
                    retVal = GetAttribByte(hCardContext, SCardAtrributes.SCARD_ATTR_ICC_INTERFACE_STATUS, out this._interfaceStatus);
                    // This and the two following ICC attributes are read as single bytes through
                    // GetAttribByte and stored as returned.
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBBYTEFAILED, retVal);
                    }

                    // SCARD_ATTR_ICC_PRESENCE
                    retVal = GetAttribByte(hCardContext, SCardAtrributes.SCARD_ATTR_ICC_PRESENCE, out this._cardPresence);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBBYTEFAILED, retVal);
                    }

                    // SCARD_ATTR_ICC_TYPE_PER_ATR
                    retVal = GetAttribByte(hCardContext, SCardAtrributes.SCARD_ATTR_ICC_TYPE_PER_ATR, out this._cardType);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBBYTEFAILED, retVal);
                    }

                    // SCARD_ATTR_MAX_CLK
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_MAX_CLK, out this._maxClockRate);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_MAX_DATA_RATE
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_MAX_DATA_RATE, out this._maxDataRate);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_MAX_IFSD
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_MAX_IFSD, out this._maxByteSzInfoDeviceSz);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_POWER_MGMT_SUPPORT
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_POWER_MGMT_SUPPORT, out this._powerMngmntSupport);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // SCARD_ATTR_PROTOCOL_TYPES
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_PROTOCOL_TYPES, out this._supportedProtocolTypes);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // The supported mask gets the same split as the current protocol: the top 12
                    // bits are kept unshifted as _supportedRFU, and T0 and T1 are tested in the
                    // low 20 bits.
                    _supportedRFU = (this._supportedProtocolTypes & 0xFFF00000);
                    _supportedProtocolTypeT0 = (((this._supportedProtocolTypes & 0x000FFFFF) & (uint)SCARD_PROTOCOLS.T0) == (uint)SCARD_PROTOCOLS.T0);
                    _supportedProtocolTypeT1 = (((this._supportedProtocolTypes & 0x000FFFFF) & (uint)SCARD_PROTOCOLS.T1) == (uint)SCARD_PROTOCOLS.T1);

                    // SCARD_ATTR_VENDOR_IFD_SERIAL_NO
                    retVal = GetAttribString(hCardContext, SCardAtrributes.SCARD_ATTR_VENDOR_IFD_SERIAL_NO, out this._vendorIFDSerialNo);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBSTRINGFAILED, retVal);
                    }

                    _vendorIFDSerialNo = _vendorIFDSerialNo.Trim('\0');

                    // SCARD_ATTR_VENDOR_IFD_TYPE
                    retVal = GetAttribString(hCardContext, SCardAtrributes.SCARD_ATTR_VENDOR_IFD_TYPE, out this._vendorIFDType);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBSTRINGFAILED, retVal);
                    }

                    _vendorIFDType = _vendorIFDType.Trim('\0');

                    // SCARD_ATTR_VENDOR_IFD_VERSION
                    retVal = GetAttribDWORD(hCardContext, SCardAtrributes.SCARD_ATTR_VENDOR_IFD_VERSION, out this._vendorIFDVersion);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBDWORDFAILED, retVal);
                    }

                    // The top byte, the second byte and the low 16 bits become the three dotted
                    // parts; for example, 0x01020304 gives 1.2.772.
                    _vendorIFDVersionString = string.Format("{0}.{1}.{2}", (_vendorIFDVersion & 0xFF000000) >> 24, (_vendorIFDVersion & 0x00FF0000) >> 16, _vendorIFDVersion & 0x0000FFFF);

                    // SCARD_ATTR_VENDOR_NAME
                    retVal = GetAttribString(hCardContext, SCardAtrributes.SCARD_ATTR_VENDOR_NAME, out this._vendorName);
                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException(WinSCardAPIResources.GETATTRIBSTRINGFAILED, retVal);
                    }

                    _vendorName = _vendorName.Trim('\0');
                }
                catch (Exception e)
                {
                    string exceptionString = string.Empty;

                    // Exceptions map to return codes as in the other two update methods, and no
                    // fields are rolled back.
                    if (e.GetType() == typeof(SCardException))
                    {
                        retVal = (e as SCardException).returnCode;
                        exceptionString = "Smart Card exception occurred: " + e.Message + ".";
                    }
                    else
                    {
                        if (retVal == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        {
                            retVal = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
                        }

                        exceptionString = "Exception occurred: " + e.Message + ".";
                    }

                    var logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error(exceptionString);
                }

                // The method returns SCARD_S_SUCCESS only when every attribute above was read.
                return retVal;
            }
        }
        #endregion //Methods

    }
}
