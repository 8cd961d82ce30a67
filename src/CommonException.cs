using System;


namespace RentaTro {
    /// <summary>
    /// Exception that pairs an optional message with a CommonReturnCode. The base Exception is
    /// built without a message, so all text comes from the Message override.
    /// </summary>
    internal class CommonException : System.Exception {
        protected string _commonMessage;
        protected CommonReturnCode _value;

        /// <summary>
        /// CommonException constructor that takes a exception message 
        /// </summary>
        /// <param name="message">Exception message</param>
        public CommonException(string message) {
            _commonMessage = message;
            // Marks a message-only exception. The code is still appended to the text by Message.
            _value = CommonReturnCode.RETURN_CODE_NOT_SET;
        }

        /// <summary>
        /// CommonException constructor that takes a CommonReturnCode value
        /// </summary>
        /// <param name="value">CommonReturnCode return code</param>
        public CommonException(CommonReturnCode value) {
            // An empty message makes Message print only the error code line.
            _commonMessage = string.Empty;
            _value = value;
        }

        /// <summary>
        /// CommonException constructor that takes both exception message
        /// and return code value
        /// </summary>
        /// <param name="message">Parameter to store message in the object</param>
        /// <param name="value">Parameter to store value in the object</param>
        public CommonException(string message, 
                               CommonReturnCode value) {
            _commonMessage = message;
            _value = value;
        }

        /// <summary>
        /// Overridden function to get the exception message
        /// </summary>
        public override string Message {
            // Builds the text each time it is read: the message, a separating period, then "Common
            // Error Code: (0xXXXXXXXX) Name.".
            get {
                string messageTx = string.Empty;
                var code = _value;
                
                /* Pass the input message as-is if available */
                if (!string.IsNullOrEmpty(_commonMessage)) {
                    messageTx = _commonMessage;
                    bool lastCharacterOfMsgIsWhitespace = false;

                    /* Add adjoining dot '.' to last valid char in input message */
                    for (int i = _commonMessage.Length - 1; i > 0; i--) {
                        if (messageTx[i] == ' ') {
                            lastCharacterOfMsgIsWhitespace = true;
                        } else if (messageTx[i] == '.') {
                            break;
                        } else if (lastCharacterOfMsgIsWhitespace) {
                            // Trailing spaces already exist, so only "." is inserted before them.
                            // "Failed " becomes "Failed. ".
                            messageTx = messageTx.Insert(i + 1, ".");
                            break;
                        } else {
                            // No trailing space, so ". " is inserted to keep the code line apart.
                            // "Failed" becomes "Failed. ".
                            messageTx = messageTx.Insert(i + 1, ". ");
                            break;
                        }
                    }
                }

                /* append common error code info */
                if (code < 0) {
                    // Negative codes are printed using their absolute value. Example: -5 is
                    // printed as 0x00000005 with the name of code 5.
                    code = ((CommonReturnCode)(Math.Abs((int)code)));
                }

                /* Limit to the last valid enumeration value */
                if ((int)code <= 57) {
                    messageTx += string.Format("Common Error Code: (0x{0}) {1}.",
                                                ((Int32)(code)).ToString("X8"),
                                                code);
                }
                else {
                    // The hex part still shows the real value, while the name shows UNSUPPORTED.
                    // Example: 58 prints "(0x0000003A) UNSUPPORTED.".
                    messageTx += string.Format("Common Error Code: (0x{0}) {1}.",
                                            ((Int32)(code)).ToString("X8"),
                                            CommonReturnCode.UNSUPPORTED);
                }
                return messageTx;
            }
        }

        /// <summary>
        /// Function to return the CommonReturnCode available inside the CommonException
        /// object.
        /// </summary>
        public CommonReturnCode returnCode {
            get {
                // Returns the stored value, including its sign. Message alone prints the absolute
                // value.
                return _value;
            }
        }
    }
}
