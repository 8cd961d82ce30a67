using System;
using System.Runtime.InteropServices;
using NLog;

namespace RentaTro {
    /// <summary>
    /// Byte-buffer helpers. Every method here throws a plain Exception on a null array, except
    /// ToStringAuto.
    /// </summary>
    internal static class ByteArrayExtension {
        /// <summary>
        /// Converts a byte buffer to text through unmanaged memory with Marshal.PtrToStringAuto.
        /// The result ends at the first null character in the copied data. Any failure, including a
        /// null array, is logged and returns an empty string, so callers cannot tell a failure from
        /// empty text.
        /// </summary>
        public static string ToStringAuto(this byte[] bytes) {
            string strValue = string.Empty;
            IntPtr pBytes = IntPtr.Zero;

            try {
                /* perform sanity checks on the input data before proceeding */
                if (bytes == null) {
                    // Thrown here but caught below, so a null array never reaches the caller as an
                    // exception.
                    throw new Exception(HSUtilsResources.INVALIDBYTEARRAYARG);
                }

                /* allocate memory to store byte array */
                pBytes = Marshal.AllocHGlobal(bytes.Length + sizeof(int));

                /* copy bytes to memory block */
                Marshal.Copy(bytes, 0, pBytes, bytes.Length);
                // Four null bytes after the data end the text for either character size, even
                // at an odd length, so the conversion never reads past the block.
                Marshal.WriteInt32(pBytes, bytes.Length, 0);

                /* convert to string */
                strValue = Marshal.PtrToStringAuto(pBytes);

            } catch (Exception exception) {
                // Reset so a partial result is never returned after a failure.
                strValue = string.Empty;
                string errorMsg = "Exception occurred - " + exception.Message + ".";
                // The null-conditional guards against a missing logger. Logging runs inside the
                // catch, so an error raised by NLog itself would escape this method.
                LogManager.GetCurrentClassLogger()?.
                           Error(errorMsg);
            } finally {
                /* free allocated memory */
                if (pBytes != IntPtr.Zero) {
                    // Runs on both success and failure. IntPtr.Zero means nothing was allocated,
                    // for example when the array was null.
                    Marshal.FreeHGlobal(pBytes);
                }
            }

            return strValue;
        }

        /// <summary>
        /// This method performs removal of specified byte pattern from
        /// the source byte array and returns the same detached object
        /// </summary>
        /// <param name="srcBytes">Source byte array to operate on</param>
        /// <param name="remove">Byte pattern array which should be removed</param>
        /// <returns>
        /// Returns byte array object with all matching pattern removed if exists
        /// </returns>
        public static byte[] FindAndRemoveAllMatchingSubArrays(this byte[] srcBytes, byte[] remove) {
            // sIndex marks where the current partial match began. eIndex is one past its last byte
            // once a full match is found.
            int sIndex = 0;
            int eIndex = 0;

            /* perform sanity checks on the input data before proceeding */
            if (srcBytes == null) {
                throw new Exception("Source byte array is invalid");
            }
            if (remove == null) {
                throw new Exception("Removal byte array is invalid");
            }

            // i walks srcBytes and j counts how many pattern bytes have matched so far.
            int i = 0, j = 0;
            while (i < srcBytes.Length) {
                if (j < remove.Length && srcBytes[i] == remove[j]) {
                    if (j == 0) {
                        sIndex = i;
                    }
                    j++;
                }
                /* reset indices if case mismatch happens in between */
                else if (j < remove.Length && srcBytes[i] != remove[j]) {
                    // Resume one past the start of the broken match, so that an occurrence
                    // starting inside it is found: {1,1,2} with pattern {1,2} gives {1}.
                    if (j > 0) {
                        i = sIndex;
                    }
                    j = 0;
                    sIndex = 0;
                    eIndex = 0;
                }

                // A full match is cut out into a new, shorter array, and the scan restarts at
                // index 0. Restarting also removes matches that only form after a cut. Example:
                // {1,2,1,2,3} with pattern {1,2} first becomes {1,2,3}, then {3}.
                if (j == remove.Length) {
                    // Step past the last matched byte so eIndex is exclusive.
                    i = i + 1;
                    eIndex = i;
                    // New length is the old length minus the match length. In the example, 5 - (2
                    // - 0) = 3.
                    var lbuf = new byte[srcBytes.Length - (eIndex - sIndex)];
                    
                    // Copy the bytes before the match, then the bytes after it.
                    Array.Copy(srcBytes, 0, lbuf, 0, sIndex);
                    Array.Copy(srcBytes, eIndex, lbuf, sIndex, lbuf.Length - sIndex);
                    // The caller's array is never modified. When no match exists, the same array
                    // reference is returned.
                    srcBytes = lbuf;

                    /* Reset Indices */
                    j = 0;
                    // Restarting from zero makes the cost grow with the number of removals times
                    // the array length.
                    i = 0;
                    sIndex = 0;
                    eIndex = 0;
                } else {
                    i++;
                }
            }
            return srcBytes;
        }

        /// <summary>
        /// This method performs removal of specified element
        /// available in the source buffer with matching arguments
        /// </summary>
        /// <param name="srcBytes">Source byte array to operate on</param>
        /// <param name="element">The element value to remove</param>
        /// <returns>Returns byte array with all matching elements removed if exists</returns>
        public static byte[] FindAndRemoveAllMatchingSubElements(this byte[] srcBytes, byte element) {
            // Removes every byte equal to element, one byte at a time. Example: {0,5,0} with
            // element 0 becomes {5,0}, then {5}.
            int sIndex = 0;
            int eIndex = 0;

            /* perform sanity checks on the input data before proceeding */
            if (srcBytes == null) {
                throw new Exception("Source byte array is invalid");
            }

            int index = 0;
            while (index < srcBytes.Length) {
                if (srcBytes[index] == element) {
                    sIndex = index;
                    eIndex = index + 1;
                    // One byte shorter per removal; the copy below skips position sIndex.
                    var lbuf = new byte[srcBytes.Length - 1];

                    Array.Copy(srcBytes, 0, lbuf, 0, sIndex);
                    Array.Copy(srcBytes, eIndex, lbuf, sIndex, lbuf.Length - sIndex);
                    // Each removal allocates a new array. The input array is left unchanged, and
                    // it is returned as-is when no byte matches.
                    srcBytes = lbuf;

                    /* Reset Indices */
                    index = 0;
                    sIndex = 0;
                    eIndex = 0;
                } else {
                    sIndex = 0;
                    eIndex = 0;
                    index++;
                }
            }

            return srcBytes;
        }

        /// <summary>
        /// This method searches for the specified byte array pattern in the 
        /// source byte array and returns the start index where the pattern
        /// occurs
        /// </summary>
        /// <param name="srcBytes">Source byte array to search</param>
        /// <param name="pattern">Byte pattern array to be searched for</param>
        /// <returns>Returns the start index if found else returns -1</returns>
        public static int ByteArraySearch(this byte[] srcBytes, byte[] pattern) {
            /* validated for invalid arguments */
            if (srcBytes == null) {
                throw new Exception("srcBytes argument is invalid");
            }

            if (pattern == null) {
                throw new Exception("pattern argument is invalid");
            }

            // The number of possible start positions. Example: source length 5 and pattern length
            // 2 give starts 0 through 3. If the pattern is longer than the source, this is zero or
            // below and the method returns -1.
            int maxLastPosition = srcBytes.Length - pattern.Length + 1;
            int count = 0;

            for (int i = 0; i < maxLastPosition; i++) {
                // The first byte is checked here; the inner loop then compares from the last byte
                // down to index 1.
                if (srcBytes[i] == pattern[0]) {
                    // The loop stops at the first mismatch. count reaches 0 only when bytes 1
                    // through the last all match.
                    for (count = pattern.Length - 1;
                         count >= 1 && srcBytes[i + count] == pattern[count];
                         count--) {

                    }
                    if (count == 0) {
                        // Returns the first occurrence only.
                        return i;
                    }
                }
            }
            return -1;
        }
    }
}
