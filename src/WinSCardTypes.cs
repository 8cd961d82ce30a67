using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RentaTro
{
    #region Return codes

    /// <summary>
    /// The Windows smart card (SCARD_*) return codes the library uses.
    /// </summary>
    internal enum SCardFunctionReturnCodes : uint
    {
        SCARD_S_SUCCESS = 0x00000000,
        SCARD_S_OK = 0x00000000,
        SCARD_F_INTERNAL_ERROR = 0x80100001,
        SCARD_E_INVALID_HANDLE = 0x80100003,
        SCARD_E_INVALID_PARAMETER = 0x80100004,
        SCARD_E_INSUFFICIENT_BUFFER = 0x80100008,
        SCARD_E_UNKNOWN_READER = 0x80100009,
        SCARD_E_TIMEOUT = 0x8010000A,
        SCARD_E_NO_SMARTCARD = 0x8010000C,
        SCARD_F_UNKNOWN_ERROR = 0x80100014,
        SCARD_E_INVALID_ATR = 0x80100015,
        SCARD_E_READER_UNAVAILABLE = 0x80100017,
        SCARD_E_READER_UNSUPPORTED = 0x8010001A,
        SCARD_E_NO_SERVICE = 0x8010001D,
        SCARD_E_UNEXPECTED = 0x8010001F,
        SCARD_E_UNSUPPORTED_FEATURE = 0x80100022,
        SCARD_E_NO_READERS_AVAILABLE = 0x8010002E,
        /// <summary>
        /// The library's own code, in a range Windows leaves unused: the reader is reached
        /// through a redirected (remote) session.
        /// </summary>
        SCARD_W_POTENTIAL_REDIRECTION_DETECTED = 0x80100040,
        SCARD_W_REMOVED_CARD = 0x80100069
    }

    #endregion

    #region Card and reader types

    internal enum SCardType
    {
        UNKNNOWN = 0,
        GEM,
        OBERTHUR,
        PIV
    }

    [Flags]
    internal enum SCardSupportedFeatures
    {
        UNKNOWN = 0,
        SHA1 = 0x1,
        SHA256 = 0x2
    }

    /// <summary>
    /// SCARD_READER_TYPE_* values reported by SCardGetDeviceTypeId.
    /// </summary>
    internal enum SCardReaderType : uint
    {
        SCARD_READER_TYPE_SERIAL = 0x01,
        SCARD_READER_TYPE_PARALELL = 0x02,
        SCARD_READER_TYPE_KEYBOARD = 0x04,
        SCARD_READER_TYPE_SCSI = 0x08,
        SCARD_READER_TYPE_IDE = 0x10,
        SCARD_READER_TYPE_USB = 0x20,
        SCARD_READER_TYPE_PCMCIA = 0x40,
        SCARD_READER_TYPE_TPM = 0x80,
        SCARD_READER_TYPE_NFC = 0x100,
        SCARD_READER_TYPE_UICC = 0x200,
        SCARD_READER_TYPE_NGC = 0x400,
        SCARD_READER_TYPE_EMBEDDEDSE = 0x800,
        SCARD_READER_TYPE_VENDOR = 0xF0
    }

    /// <summary>
    /// SCARD_ATTR_* identifiers: (attribute class &lt;&lt; 16) | tag.
    /// </summary>
    internal enum SCardAtrributes : uint
    {
        SCARD_ATTR_VENDOR_NAME = 0x00010100,
        SCARD_ATTR_VENDOR_IFD_TYPE = 0x00010101,
        SCARD_ATTR_VENDOR_IFD_VERSION = 0x00010102,
        SCARD_ATTR_VENDOR_IFD_SERIAL_NO = 0x00010103,
        SCARD_ATTR_CHANNEL_ID = 0x00020110,
        SCARD_ATTR_PROTOCOL_TYPES = 0x00030120,
        SCARD_ATTR_DEFAULT_CLK = 0x00030121,
        SCARD_ATTR_MAX_CLK = 0x00030122,
        SCARD_ATTR_DEFAULT_DATA_RATE = 0x00030123,
        SCARD_ATTR_MAX_DATA_RATE = 0x00030124,
        SCARD_ATTR_MAX_IFSD = 0x00030125,
        SCARD_ATTR_POWER_MGMT_SUPPORT = 0x00040131,
        SCARD_ATTR_CHARACTERISTICS = 0x00060150,
        SCARD_ATTR_CURRENT_PROTOCOL_TYPE = 0x00080201,
        SCARD_ATTR_CURRENT_CLK = 0x00080202,
        SCARD_ATTR_CURRENT_F = 0x00080203,
        SCARD_ATTR_CURRENT_D = 0x00080204,
        SCARD_ATTR_CURRENT_N = 0x00080205,
        SCARD_ATTR_CURRENT_W = 0x00080206,
        SCARD_ATTR_CURRENT_IFSC = 0x00080207,
        SCARD_ATTR_CURRENT_IFSD = 0x00080208,
        SCARD_ATTR_CURRENT_BWT = 0x00080209,
        SCARD_ATTR_CURRENT_CWT = 0x0008020A,
        SCARD_ATTR_CURRENT_EBC_ENCODING = 0x0008020B,
        SCARD_ATTR_ICC_PRESENCE = 0x00090300,
        SCARD_ATTR_ICC_INTERFACE_STATUS = 0x00090301,
        SCARD_ATTR_ATR_STRING = 0x00090303,
        SCARD_ATTR_ICC_TYPE_PER_ATR = 0x00090304,
        SCARD_ATTR_DEVICE_UNIT = 0x7FFF0001,
        SCARD_ATTR_DEVICE_FRIENDLY_NAME_A = 0x7FFF0003
    }

    internal enum SCARD_PROTOCOLS : uint
    {
        UNDEFINED = 0x0,
        T0 = 0x1,
        T1 = 0x2
    }

    /// <summary>
    /// SPDRP_* identifiers of the device registry properties kept for a reader.
    /// </summary>
    internal enum HSSetupDiGetDeviceRegistryPropertyEnum : uint
    {
        SPDRP_DEVICEDESC = 0x00,
        SPDRP_HARDWAREID = 0x01,
        SPDRP_SERVICE = 0x04,
        SPDRP_MFG = 0x0B,
        SPDRP_FRIENDLYNAME = 0x0C
    }

    #endregion

    #region Structures

    [StructLayout(LayoutKind.Sequential)]
    internal struct SCARD_IO_REQUEST
    {
        public uint dwProtocol;
        public uint cbPciLength;
    }

    /// <summary>
    /// SCARD_READERSTATEA, as SCardGetStatusChangeA reads and fills it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct SCARD_READERSTATE
    {
        public string szReader;
        public IntPtr pvUserData;
        public uint dwCurrentState;
        public uint dwEventState;
        public uint cbAtr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] rgbAtr;
    }

    /// <summary>
    /// An answer-to-reset decoded after ISO 7816-3: initial character, format character,
    /// interface bytes, the protocols offered, historical bytes and check character.
    /// </summary>
    internal class SCardATR
    {
        #region Properties
        public byte TS { get; set; }

        public byte T0 { get; set; }

        /// <summary>
        /// TA1, TB1, TC1, TD1, TA2, ... in the order they appear; only those present.
        /// </summary>
        public List<byte> InterfaceBytes { get; } = new List<byte>();

        /// <summary>
        /// T=0 when no TD1 is present, else each protocol a TDi names, in order.
        /// </summary>
        public List<byte> Protocols { get; } = new List<byte>();

        public byte[] HistoricalBytes { get; set; }

        /// <summary>
        /// Present only when a protocol other than T=0 is offered.
        /// </summary>
        public byte? TCK { get; set; }

        #endregion //Properties
    }

    #endregion
}
