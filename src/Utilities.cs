using System.ComponentModel;
using System.Linq;

namespace RentaTro
{
    internal static class Utilities
    {
        /// <summary>
        /// Two upper-case hex digits a byte, joined by the separator: "3B 8F 80".
        /// </summary>
        public static string ByteArrayToHexString(byte[] bytes, string separator)
        {
            return (bytes == null) ? string.Empty : string.Join(separator, bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// The system's text for a Win32 error code.
        /// </summary>
        public static string GetLastErrorMessage(int errorCode)
        {
            return new Win32Exception(errorCode).Message;
        }
    }
}
