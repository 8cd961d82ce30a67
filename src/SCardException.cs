/*
 * Exception that carries a SCardFunctionReturnCodes value with an optional message; the update
 * methods read the value back through returnCode. Message makes the stored text end with a period
 * and then appends an error description looked up from the code.
 */
using System;

namespace RentaTro
{
    /// <summary>
    /// Custom exception class to encapsulate exception details.   
    /// </summary>
    internal class SCardException : Exception
    {
        protected string _commonMessage;
        protected SCardFunctionReturnCodes _value;

        /// <summary>
        /// Without a code, the exception reports SCARD_F_UNKNOWN_ERROR.
        /// </summary>
        public SCardException(string message)
        {
            _commonMessage = message;
            _value = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
        }

        /// <summary>
        /// With an empty message, Message contains only the code's description.
        /// </summary>
        public SCardException(SCardFunctionReturnCodes value)
        {
            _commonMessage = string.Empty;
            _value = value;
        }

        public SCardException(string message, SCardFunctionReturnCodes value)
        {
            _commonMessage = message;
            _value = value;
        }

        public override string Message
        {
            get
            {
                string resMessage = string.Empty;

                if (!string.IsNullOrEmpty(_commonMessage))
                {
                    // Ensure the manditory period is present, so it can be split
                    resMessage = _commonMessage;
                    bool whitespace = false;
                    // Scans back from the last character past any trailing spaces. Reaching a
                    // period stops the scan; otherwise a period is inserted after the last other
                    // character, followed by a space if no spaces trailed. So Failed becomes
                    // "Failed. ", and index 0 is never examined.
                    for (int i = _commonMessage.Length - 1; i > 0; i--)
                    {
                        if (resMessage[i] == ' ')
                        {
                            whitespace = true;
                        }
                        else if (resMessage[i] == '.')
                        {
                            break;
                        }
                        else if (whitespace)
                        {
                            resMessage = resMessage.Insert(i + 1, ".");
                            break;
                        }
                        else
                        {
                            resMessage = resMessage.Insert(i + 1, ". ");
                            break;
                        }
                    }
                }

                // Return messages based on error type
                if ((int)_value <= unchecked((int)0x80100072))
                {
                    // The comparison is signed, so 0x80100072 acts as a negative bound: codes at
                    // or below it use WinSCard.WinScardErrorString, and all others, including zero
                    // and positive values, use Utilities.GetLastErrorMessage.
                    resMessage += WinSCard.WinScardErrorString(_value) + ".";
                }
                else
                {
                    resMessage += "Windows Error Code: " + Utilities.GetLastErrorMessage((int)_value) + ".";
                }

                return resMessage;
            }
        }

        public SCardFunctionReturnCodes returnCode
        {
            get
            {
                return _value;
            }
        }
    }
}
