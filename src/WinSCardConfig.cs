using Microsoft.Win32;

namespace RentaTro
{
    /// <summary>
    /// Machine settings of the smart card layer, read from HKLM: the policy key first, then the
    /// software key.
    /// </summary>
    internal static class WinSCardConfig
    {
        /// <summary>
        /// True when the SkipDevInfoChks DWORD is non-zero; false when it is absent.
        /// </summary>
        public static bool DisableUpdateDeviceInfoChecks
        {
            get
            {
                int value;
                string valueName = Unquote(WinSCardAPIResources.REG_VALUE_SKIPDEVINFOCHKS);

                if (RegistryUtilities.GetRegistryDWORDValue(RegistryHive.LocalMachine, Unquote(WinSCardAPIResources.REG_POLICYKEY), valueName, 0, out value) != CommonReturnCode.SUCCESS)
                {
                    RegistryUtilities.GetRegistryDWORDValue(RegistryHive.LocalMachine, Unquote(WinSCardAPIResources.REG_SOFTWAREKEY), valueName, 0, out value);
                }

                return value != 0;
            }
        }

        /// <summary>
        /// The resource texts carry C# verbatim quoting (@'...'); strips it.
        /// </summary>
        private static string Unquote(string text)
        {
            return text.TrimStart('@').Trim('\'');
        }
    }
}
