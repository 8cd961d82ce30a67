using System;
using System.Threading;

namespace RentaTro
{
    /// <summary>
    /// Smart card context management shared by the reader operations.
    /// </summary>
    internal static class SmartCardUtils
    {
        /// <summary>
        /// Keeps a non-zero context that SCardIsValidContext accepts. Otherwise releases the stale
        /// one and establishes a user-scope context, up to `retries` tries, waiting timeoutMs
        /// between failed tries while the power-safe guard is set.
        /// </summary>
        public static SCardFunctionReturnCodes SCardManageContextValidityAndEstablishment(ref IntPtr hContext, ref bool applyPowerSafeGuard, int retries, uint timeoutMs)
        {
            SCardFunctionReturnCodes rc = SCardFunctionReturnCodes.SCARD_E_INVALID_HANDLE;

            try
            {
                if (hContext != IntPtr.Zero)
                {
                    rc = WinSCard.SCardIsValidContext(hContext);
                    if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        WinSCard.SCardReleaseContext(hContext);
                        hContext = IntPtr.Zero;
                    }
                }

                for (int attempt = 1; hContext == IntPtr.Zero && attempt <= retries; attempt++)
                {
                    rc = WinSCard.SCardEstablishContext(WinSCard.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
                    if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        hContext = IntPtr.Zero;
                        NLog.LogManager.GetCurrentClassLogger()?.Warn(WinSCardAPIResources.SCARDESTABLISHCTXFAIL + " " + WinSCard.WinScardErrorString(rc));

                        if (applyPowerSafeGuard && attempt < retries)
                        {
                            Thread.Sleep((int)timeoutMs);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    rc = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                NLog.LogManager.GetCurrentClassLogger()?.Error("Exception Occurred: " + ex.Message + ".");
            }

            return rc;
        }
    }
}
