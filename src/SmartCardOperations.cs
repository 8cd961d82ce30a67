/*
 * Enumerates the PC/SC smart card readers attached to the machine, keeps the ones that pass a
 * per-reader support check, and classifies the card in a reader by its ATR (the card's
 * answer-to-reset bytes). GetListOfSmartCardReaders establishes a context, passes it to
 * GetListOfAttachedSmartCardReaders, and that method calls IsSupportedSmartCardReader on each new
 * name to sort it into the active or ignored list. The context handle is passed by reference down
 * this chain, so the handle released at the end is whatever the calls leave behind. The static
 * constructor runs middleware detection once, and GetSupportedSCardDetails reads that result to
 * decide whether SHA256 is offered for one card family.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using BOOL = System.Boolean;
using BYTE = System.Byte;
using DWORD = System.UInt32;
using INT = System.Int32;
using LONG = System.Int32;
using LPCVOID = System.IntPtr;
using LPCWSTR = System.String;
using LPSTR = System.String;
using LPVOID = System.IntPtr;
using LPWSTR = System.String;
using ULONG = System.UInt32;
using HANDLE = System.IntPtr;

namespace RentaTro
{
    #region smart card operations

    internal static class SmartCardOperations
    {
        #region Member declarations

        /// <summary>
        /// Lock object; within this class it is only taken by the static constructor.
        /// </summary>
        public static object _guard = new object();
        /// <summary>
        /// Assigned once, through the out parameter in the static constructor. If detection leaves
        /// it null, GetSupportedSCardDetails treats the middleware as absent.
        /// </summary>
        public static readonly DetectedSCardMiddlewares _detectedMiddlewares = null;
        /// <summary>
        /// ATRs compared against a card's full ATR by exact byte-for-byte equality, so a prefix or
        /// a longer ATR does not match. A match classifies the card as GEM with SHA1 only. The list
        /// is public and mutable, so entries added at runtime also take part.
        /// </summary>
        public static List<byte[]> GemATRs = new List<byte[]>()
        {
            new byte []{0x3B, 0x7D, 0x94, 0x00, 0x00, 0x80, 0x31, 0x80, 0x65, 0xB0, 0x83, 0x01, 0x01, 0x90, 0x83, 0x00, 0x90, 0x00},
            new byte []{0x3B, 0x6D, 0x00, 0x00, 0x80, 0x31, 0x80, 0x65, 0xB0, 0x83, 0x01, 0x01, 0x90, 0x83, 0x00, 0x90, 0x00},
            new byte []{0x3B, 0x7D, 0x94, 0x00, 0x00, 0x80, 0x31, 0x80, 0x65, 0xB0, 0x83, 0x01, 0x02, 0x90, 0x83, 0x00, 0x90, 0x00},
            new byte []{0x3B, 0x7D, 0x96, 0x00, 0x00, 0x80, 0x31, 0x80, 0x65, 0xB0, 0x83, 0x11, 0x48, 0xC8, 0x83, 0x00, 0x90, 0x00},
            new byte []{0x3B, 0x6A, 0x00, 0xFF, 0x4A, 0x43, 0x4F, 0x50, 0x34, 0x31, 0x56, 0x32, 0x32, 0x31},
            new byte []{0x3B, 0x8A, 0x80, 0x01,0x4A, 0x43, 0x4F, 0x50,  0x34, 0x31, 0x56, 0x32, 0x32, 0x31, 0x7F}
        };
        /// <summary>
        /// Second ATR list, checked only when no GemATRs entry matched. A match classifies the card
        /// as OBERTHUR.
        /// </summary>
        public static List<byte[]> OTATRs = new List<byte[]>()
        {
            new byte []{ 0x3B, 0xF9, 0x18, 0x00, 0x00, 0x81, 0x31, 0xFE, 0x45, 0x4A, 0x43, 0x4F, 0x50, 0x34, 0x31, 0x56, 0x32, 0x32, 0xAF},
            new byte []{ 0x3B, 0xED, 0x00, 0x00, 0x81, 0x31, 0x20, 0x43, 0x80, 0x31, 0x80, 0x65, 0xB0, 0x83, 0x00, 0x00, 0x00, 0x83, 0x00, 0x90, 0x00, 0x4A},
            new byte []{ 0x3B, 0x89, 0x80, 0x01, 0x4A, 0x43, 0x4F, 0x50, 0x34, 0x31, 0x56, 0x32, 0x32, 0x4D}
        };
        #endregion

        #region Constructors

        /// <summary>
        /// Runs once, before the first access to any static member. Any failure in detection is
        /// only logged, and the class stays usable.
        /// </summary>
        static SmartCardOperations()
        {
            lock (_guard)
            {
                if (_detectedMiddlewares == null)
                {
                    CommonReturnCode mwRc = SCardMWDetection.SupportedMiddlewareDetection(out _detectedMiddlewares);
                    // Any code other than the enum's default value counts as a detection problem.
                    if (mwRc != default(CommonReturnCode))
                    {
                        NLog.LogManager.GetCurrentClassLogger().Warn(string.Format("Problem encountered whilst detecting Smart Card Middleware. Error Code: {0}", mwRc));
                    }
                }
            }
        }

        #endregion

        #region Properties
        public static DetectedSCardMiddlewares DetectedMiddleware { get { return _detectedMiddlewares; } }

        #endregion

        #region Public methods

        /// <summary>
        /// Returns the reader lists through three out parameters, which hold either all three lists
        /// or, after any exception, three nulls. The returned code is the first failure met, and
        /// the default context is released in every case. When withCardInserted is true, the active
        /// list is narrowed to readers that report a card present.
        /// </summary>
        public static SCardFunctionReturnCodes GetListOfSmartCardReaders(bool withCardInserted,
                                                        out List<string> outActiveReaders,
                                                        out List<string> outDetectedReaders,
                                                        out List<string> outIgnoredReaders)
        {
            BOOL bCardInserted = false;
            HANDLE hContextDefault = IntPtr.Zero;
            BOOL bApplyCrdPowerSafeGuard = true;
            SCardFunctionReturnCodes rc = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            List<string> readerNames = null;
            List<string> detectedCrdRdrsCompat = null;
            List<string> incompatReaders = null;

            try
            {
                // Establish new Default Smart card context
                rc = SmartCardUtils.SCardManageContextValidityAndEstablishment(ref hContextDefault, ref bApplyCrdPowerSafeGuard, 3, 500u);

                if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException("SCardManageContextValidityAndEstablishment failed", rc);

                // Retrieve attached readers (W.r.t. default context)
                rc = GetListOfAttachedSmartCardReaders(ref hContextDefault, ref readerNames, ref detectedCrdRdrsCompat, ref incompatReaders);

                if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException("GetListOfAttachedSmartCardReaders failed", rc);

                if (withCardInserted)
                {
                    // NOTE: Any readers that do not have a card inserted will need removal from the list
                    int i = 0;
                    while (i < readerNames.Count)
                    {
                        bCardInserted = false;
                        // A failed presence query is treated the same as "no card", so that reader
                        // is dropped rather than failing the whole call.
                        if ((WinSCard.IsSmartCardPresent(readerNames[i], ref bCardInserted) != SCardFunctionReturnCodes.SCARD_S_SUCCESS) ||
                            (bCardInserted == false))
                        {
                            // i is not advanced after a removal because RemoveAt shifts the next
                            // name into slot i. For example, with [A,B] and no card in A, A is
                            // removed and B is then checked at index 0.
                            readerNames.RemoveAt(i);
                        }
                        else
                            ++i;
                    }
                }
            }
            catch (Exception ex)
            {
                string errStr = string.Empty;

                // Discards partial results so that callers never receive half-built lists together
                // with an error code.
                readerNames = null;
                detectedCrdRdrsCompat = null;
                incompatReaders = null;

                if (ex.GetType() == typeof(SCardException))
                {
                    rc = ((SCardException)ex).returnCode;
                    errStr = "Smart Card Exception Occurred: " + ex.Message + ".";
                }
                else
                {
                    // A non-SCard exception that occurs while rc still reads as OK is reported as
                    // SCARD_E_UNEXPECTED, so the caller never sees success after an exception.
                    if (rc == SCardFunctionReturnCodes.SCARD_S_OK)
                        rc = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                    errStr = "Exception Occurred: " + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error("Smart Card Exception occurred: " + errStr);
            }
            finally
            {
                // Assign out (names) readers list
                outActiveReaders = readerNames;
                // Done in finally so the out parameters are assigned on every path, including
                // after exceptions.
                outDetectedReaders = detectedCrdRdrsCompat;
                outIgnoredReaders = incompatReaders;

                // Release default context and free memory
                if (hContextDefault != IntPtr.Zero)
                    WinSCard.SCardReleaseContext(hContextDefault);
                // Zeroing the local makes the release happen at most once for this handle.
                hContextDefault = IntPtr.Zero;
            }

            return rc;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Parses the multi-string that SCardListReaders returns into individual reader names. Each
        /// name not seen before is checked with IsSupportedSmartCardReader and placed in the active
        /// or ignored list. Every processed name is also appended to detectedReaderNames.
        /// </summary>
        static SCardFunctionReturnCodes GetListOfAttachedSmartCardReaders(ref HANDLE hContext,
                                                         ref List<string> activeReaderNames,
                                                         ref List<string> detectedReaderNames,
                                                         ref List<string> ignoredReaderNames)
        {
            SCardFunctionReturnCodes rc = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            string readerName = string.Empty;
            IntPtr pMultiStr = IntPtr.Zero;
            string scRdrsNames = null;
            DWORD dwListLen = 0;
            SCardFunctionReturnCodes readerFailure = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                if (hContext == IntPtr.Zero)
                    throw new SCardException("Smart Card context is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                // Start off with 'SCARD_AUTOALLOCATE'

                // Prime the pump
                dwListLen = WinSCard.SCARD_AUTOALLOCATE;

                // Only the detected list is reset on each call; the active and ignored lists keep
                // their contents, and those contents drive the skip and duplicate checks below.
                if (detectedReaderNames != null)
                {
                    detectedReaderNames.Clear();
                }
                else
                    detectedReaderNames = new List<string>();

                // With the length primed to SCARD_AUTOALLOCATE WinSCard allocates
                // the buffer itself, which is why the finally frees it with SCardFreeMemory rather
                // than Marshal.
                rc = WinSCard.SCardListReaders(hContext, null, ref pMultiStr, ref dwListLen);

                // When listing fails, that code is returned unchanged and the lists are left as
                // they were apart from the cleared detected list.
                if (rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    // Need to extract the list of reader's names
                    scRdrsNames = Marshal.PtrToStringAuto(pMultiStr, (int)dwListLen);
                    // Save length including components, strings and delimiters
                    Int32 slen = (Int32)dwListLen;

                    // Active Reader names
                    if (activeReaderNames == null)
                        activeReaderNames = new List<string>();

                    readerName = null;
                    // Stops at the empty string that closes the multi-string. In the example,
                    // after "A" and "BC" are taken, the remaining text is "\0".
                    while (scRdrsNames[0] != '\0')
                    {
                        int index = scRdrsNames.IndexOf('\0');
                        readerName = scRdrsNames.Substring(0, index);
                        slen -= readerName.Length + 1;
                        // Names already in the ignored list are not re-checked and not added to
                        // detectedReaderNames.
                        if (!(ignoredReaderNames?.Count > 0 && ignoredReaderNames.Contains(readerName)))
                        {
                            // A name already active is not re-validated, but it is still recorded
                            // as detected below.
                            if (!activeReaderNames.Contains(readerName))
                            {
                                NLog.LogManager.GetCurrentClassLogger()?.Info("Detected presence of Smart Card Reader '" + readerName + "'.");
                                try
                                {
                                    // The context is passed by reference, so any handle the check
                                    // leaves behind is the one this loop and the caller keep
                                    // using.
                                    rc = IsSupportedSmartCardReader(ref hContext, readerName);

                                    if (rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                                    {
                                        // Perform activation
                                        activeReaderNames.Add(readerName);
                                    }
                                    else if (rc == SCardFunctionReturnCodes.SCARD_E_READER_UNSUPPORTED)
                                    {
                                        if (ignoredReaderNames == null)
                                            ignoredReaderNames = new List<string>();

                                        // An unsupported reader is not an error for the listing as
                                        // a whole, which is why rc is reset to success afterwards.
                                        ignoredReaderNames.Add(readerName);
                                        // Reset to success
                                        rc = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                                    }
                                    else
                                    {
                                        // Kept apart so that a later reader's success does not
                                        // overwrite it.
                                        readerFailure = rc;
                                    }
                                } // try
                                catch (Exception ex)
                                {
                                    // An exception for one reader is logged and the loop
                                    // continues; that reader is still recorded as detected but not
                                    // as active.
                                    NLog.LogManager.GetCurrentClassLogger()?.Error("Exception occurred when executing OnAddedCardReader event: " + ex.Message);
                                }
                            } // if (!activeReaderNames.Contains(readerName))

                            // Finally, save detected reader
                            detectedReaderNames.Add(readerName);
                            // Drops the parsed name and its terminator. In the example, after "A"
                            // slen is 6-2=4 and Substring(2,4) gives "BC\0\0"; after "BC" slen is
                            // 4-3=1, leaving "\0".
                            scRdrsNames = scRdrsNames.Substring(index + 1, slen);
                        }
                    } // while

                    // Applied after the loop so a failure seen for any reader decides the result,
                    // even if later readers succeeded.
                    if (readerFailure != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        rc = readerFailure;
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(SCardException))
                {
                    rc = ((SCardException)ex).returnCode;
                }
                else if (rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    // Non-SCard exceptions become SCARD_F_INTERNAL_ERROR unless a failure code was
                    // already recorded.
                    rc = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error("Exception occurred: " + ex.Message);
            }
            finally
            {
                // The buffer was allocated by WinSCard, so it is freed through the same context
                // whenever both the context and the pointer are set.
                if (hContext != IntPtr.Zero && (pMultiStr != IntPtr.Zero))
                {
                    SCardFunctionReturnCodes frc = WinSCard.SCardFreeMemory(hContext, pMultiStr);
                    if (frc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        NLog.LogManager.GetCurrentClassLogger()?.Error("Failed during SCardFreeMemory - " + WinSCard.WinScardErrorString(frc));
                        // A free failure is reported only when nothing earlier failed, so it never
                        // hides the first error.
                        if (rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                            rc = frc; // Use this return code
                    }
                }
            }

            return rc;
        }

        /// <summary>
        /// Returns SCARD_S_SUCCESS for a supported reader and SCARD_E_READER_UNSUPPORTED for one to
        /// ignore. Any other code means the check itself could not run, for example a null name or
        /// a context that could not be established.
        /// </summary>
        static SCardFunctionReturnCodes IsSupportedSmartCardReader(ref HANDLE hSCardContext, string crdRdrName)
        {
            SCardFunctionReturnCodes rc = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            SCardAttribs crdRdrAttribs = null;
            BOOL isSCardReaderSupported = false, applyCrdRdrPowerSafeGuard = false;
            Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> regProperties = null;

            try
            {
                // Validate arguments
                if (crdRdrName == null)
                    throw new SCardException("Card Reader Name argument is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);

                // The power safeguard flag is false here, while the caller's own context uses
                // true.
                rc = SmartCardUtils.SCardManageContextValidityAndEstablishment(ref hSCardContext, ref applyCrdRdrPowerSafeGuard, 3, 10000u);
                if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    throw new SCardException("Failed to perform context validataion and establishment", rc);

                crdRdrAttribs = new SCardAttribs();

                crdRdrAttribs.CardReaderName = crdRdrName; // Assign reader-name

                // Fills the type ID and device instance ID used in the log lines that follow.
                crdRdrAttribs.UpdateDeviceInfo(hSCardContext);

                NLog.LogManager.GetCurrentClassLogger()?.Info(string.Format("Reader Type : {0} ({1}).", WinSCard.SCardReaderTypeToString((SCardReaderType)crdRdrAttribs.CrdRdrTypeID), crdRdrAttribs.CrdRdrTypeID));
                NLog.LogManager.GetCurrentClassLogger()?.Info("Reader Device Inst ID : " + crdRdrAttribs.StrDevInstID);

                // Now check if the reader supports 'winscard.dll'

                rc = WinSCard.IsSupportedSmartCardReader(hSCardContext, crdRdrAttribs.CardReaderName, ref isSCardReaderSupported, out regProperties);

                // These four codes count as usable only when the reader was also reported
                // supported. For example, SCARD_S_SUCCESS with isSCardReaderSupported false falls
                // through to the next branch.
                if ((rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS ||
                     rc == SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE ||
                     rc == SCardFunctionReturnCodes.SCARD_E_READER_UNAVAILABLE ||
                     rc == SCardFunctionReturnCodes.SCARD_W_POTENTIAL_REDIRECTION_DETECTED) &&
                    (isSCardReaderSupported == true))
                {
                    rc = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                }
                else if (rc != SCardFunctionReturnCodes.SCARD_E_READER_UNSUPPORTED)
                {
                    // Every other outcome is logged and collapsed to SCARD_E_READER_UNSUPPORTED,
                    // so the caller ignores the reader instead of failing.
                    NLog.LogManager.GetCurrentClassLogger()?.Warn(string.Format(WinSCardAPIResources.RDRSETTOUNSUPPORTED, WinSCard.WinScardErrorString(rc), crdRdrAttribs.CardReaderName));
                    rc = SCardFunctionReturnCodes.SCARD_E_READER_UNSUPPORTED;
                }
            }
            catch (Exception ex)
            {
                string errStr = string.Empty;

                if (ex.GetType() == typeof(SCardException))
                {
                    rc = ((SCardException)ex).returnCode;
                    errStr = "Smart Card Exception Occurred: " + ex.Message + ".";
                }
                else
                {
                    if (rc == SCardFunctionReturnCodes.SCARD_S_OK)
                        rc = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                    errStr = "Exception Occurred: " + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(errStr);
            }

            return rc;
        }

        #endregion

        #region SSO Token specific methods

        /// <summary>
        /// Classifies the card in readerName by exact ATR match and reports the hash features it
        /// supports. If the ATR read fails, outFeatures still holds UNKNNOWN and UNKNOWN, and the
        /// read's code is returned.
        /// </summary>
        public static SCardFunctionReturnCodes GetSupportedSCardDetails(string readerName, out SupportedSCardDetails outFeatures)
        {
            BYTE[] atr = null;
            SCardType cardType = SCardType.UNKNNOWN;
            SCardSupportedFeatures features = SCardSupportedFeatures.UNKNOWN;
            DWORD retATRLen = 0;

            SCardFunctionReturnCodes rc = WinSCard.GetSmartCardATR(readerName, out atr, out retATRLen);

            if (rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                // GemATRs is checked first, so an ATR present in both lists is classified as GEM.
                if (GemATRs.FirstOrDefault((ent) => ent.SequenceEqual(atr) == true) != null)
                {
                    cardType = SCardType.GEM;
                    features |= SCardSupportedFeatures.SHA1;
                }
                else if (OTATRs.FirstOrDefault((ent) => ent.SequenceEqual(atr) == true) != null)
                {
                    cardType = SCardType.OBERTHUR;
                    // SHA256 is added only when detection ran and the Series08 middleware is both
                    // installed and enabled; SHA1 is always added.
                    if ((_detectedMiddlewares != null) &&
                        _detectedMiddlewares.IsSeries08MiddlewareInstalled &&
                        _detectedMiddlewares.IsSeries08MiddlewareEnabled)
                    {
                        features |= SCardSupportedFeatures.SHA256;
                    }
                    features |= SCardSupportedFeatures.SHA1;
                }
                else
                {
                    // Any ATR in neither list defaults to PIV with both SHA1 and SHA256.
                    cardType = SCardType.PIV;
                    features |= (SCardSupportedFeatures.SHA1 | SCardSupportedFeatures.SHA256);
                }
            }

            outFeatures = new SupportedSCardDetails { Type = cardType, Features = features };
            return rc;
        }
        #endregion
    }
    #endregion
}
