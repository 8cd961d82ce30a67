/*
 * Exercises the byte-array extension helpers and UnmanagedMemoryUtils on small hand-built inputs,
 * checking both normal results and the exceptions or sentinel values given for bad arguments. The
 * memory tests allocate their own unmanaged blocks and free them in finally blocks, so each block
 * is released even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace RentaTro.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Two ints and a long in sequential layout come to 4 + 4 + 8 = 16 bytes, and the long is
        /// already aligned at offset 8. The memory tests rely on this size matching their 16-byte
        /// blocks.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Sample
        {
            public int Number;
            public int Count;
            public long Wide;
        }

        [Fact]
        public void ByteArrayHelpersRemoveAndSearch()
        {
            // Every occurrence is removed, not just the first: {1,2,1,2,3} loses both {1,2} pairs
            // and leaves {3}.
            Assert.Equal(new byte[] { 3 }, new byte[] { 1, 2, 1, 2, 3 }.FindAndRemoveAllMatchingSubArrays(new byte[] { 1, 2 }));
            Assert.Equal(new byte[] { 5 }, new byte[] { 0, 5, 0 }.FindAndRemoveAllMatchingSubElements(0));
            // The first match wins: {2,3} occurs at indexes 2 and 4, so 2 is returned, while a
            // trailing partial match gives -1.
            Assert.Equal(2, new byte[] { 9, 1, 2, 3, 2, 3 }.ByteArraySearch(new byte[] { 2, 3 }));
            Assert.Equal(-1, new byte[] { 9, 1, 2 }.ByteArraySearch(new byte[] { 2, 3 }));
            // The trailing NUL ends the text, so it is not part of the result.
            Assert.Equal("RentaTro", Encoding.ASCII.GetBytes("RentaTro\0").ToStringAuto());
            // Without a terminator the text still ends with the array
            Assert.Equal("RentaTro smart-card library", Encoding.ASCII.GetBytes("RentaTro smart-card library").ToStringAuto());
        }

        [Fact]
        public void ByteArrayHelpersGuardTheirArguments()
        {
            // Bad arguments raise a plain Exception whose message names the argument, so the tests
            // pin the exact text.
            Assert.Equal("Source byte array is invalid", Assert.Throws<Exception>(() => ((byte[])null).FindAndRemoveAllMatchingSubArrays(new byte[] { 1 })).Message);
            Assert.Equal("Removal byte array is invalid", Assert.Throws<Exception>(() => new byte[] { 1 }.FindAndRemoveAllMatchingSubArrays(null)).Message);
            Assert.Equal("Source byte array is invalid", Assert.Throws<Exception>(() => ((byte[])null).FindAndRemoveAllMatchingSubElements(1)).Message);
            Assert.Equal("pattern argument is invalid", Assert.Throws<Exception>(() => new byte[] { 1 }.ByteArraySearch(null)).Message);
            // A match that starts inside a broken one is still removed; a pattern longer than the source is not found
            Assert.Equal(new byte[] { 1 }, new byte[] { 1, 1, 2 }.FindAndRemoveAllMatchingSubArrays(new byte[] { 1, 2 }));
            Assert.Equal(-1, new byte[] { 1 }.ByteArraySearch(new byte[] { 1, 2 }));

            // A null array is logged with the resource text and gives empty text
            Assert.Equal("Array value is incorrectly set.", HSUtilsResources.INVALIDBYTEARRAYARG);
            Assert.Equal(string.Empty, ((byte[])null).ToStringAuto());
        }

        [Fact]
        public void UnmanagedMemoryIsAllocatedWrittenReadAndCopied()
        {
            // Both blocks come back zero-filled, which the first assertion checks before anything
            // is written.
            IntPtr block = UnmanagedMemoryUtils.AllocateMemory(16);
            IntPtr copy = UnmanagedMemoryUtils.AllocateMemory(16);
            try
            {
                Assert.Equal(new byte[16], UnmanagedMemoryUtils.ReadMemoryBlock(block, 16));

                var sample = new Sample { Number = 7, Count = -3, Wide = long.MaxValue };
                // The write succeeds only because the struct's 16 bytes fit the 16-byte block, and
                // reading by type marshals the same bytes back into an equal struct.
                Assert.Equal(16, UnmanagedMemoryUtils.SizeOfType(typeof(Sample)));
                Assert.True(UnmanagedMemoryUtils.WriteToMemoryBlock(block, 16, sample));
                Assert.Equal(sample, (Sample)UnmanagedMemoryUtils.ReadMemoryBlock(block, typeof(Sample)));

                UnmanagedMemoryUtils.CopyMemory(copy, block, 16);
                Assert.Equal(UnmanagedMemoryUtils.ReadMemoryBlock(block, 16), UnmanagedMemoryUtils.ReadMemoryBlock(copy, 16));
            }
            finally
            {
                // FreeMemory takes the pointer by ref and resets it to IntPtr.Zero, which the
                // check after the finally block confirms.
                UnmanagedMemoryUtils.FreeMemory(ref block);
                UnmanagedMemoryUtils.FreeMemory(ref copy);
            }

            Assert.Equal(IntPtr.Zero, block);
        }

        [Fact]
        public void UnmanagedMemoryHelpersReturnSentinelsOnBadArguments()
        {
            IntPtr block = UnmanagedMemoryUtils.AllocateMemory(4);
            try
            {
                // Each helper answers a bad argument with a sentinel instead of throwing: a zero
                // pointer for a zero-size allocation, -1 for a null type, and false when the data
                // (5 bytes, or the 16-byte struct) is larger than the 4-byte block. Reads give
                // null for a zero pointer or a negative length, and an empty array for length
                // zero.
                Assert.Equal(IntPtr.Zero, UnmanagedMemoryUtils.AllocateMemory(0));
                Assert.Equal(-1, UnmanagedMemoryUtils.SizeOfType(null));
                Assert.False(UnmanagedMemoryUtils.WriteToMemoryBlock(block, 4, new byte[5]));
                Assert.False(UnmanagedMemoryUtils.WriteToMemoryBlock(block, 4, new Sample()));
                Assert.Null(UnmanagedMemoryUtils.ReadMemoryBlock(IntPtr.Zero, 4));
                Assert.Null(UnmanagedMemoryUtils.ReadMemoryBlock(block, -1));
                Assert.Empty(UnmanagedMemoryUtils.ReadMemoryBlock(block, 0));
            }
            finally
            {
                UnmanagedMemoryUtils.FreeMemory(ref block);
            }
        }

        [Fact]
        public void StringPointerArrayIsReadToItsNullOrSizeLimit()
        {
            // This is a C-style array of ANSI string pointers ended by a null pointer. Only the
            // two string pointers are freed later, since the terminator needs no freeing.
            IntPtr[] strings = { Marshal.StringToHGlobalAnsi("one"), Marshal.StringToHGlobalAnsi("two"), IntPtr.Zero };
            IntPtr array = Marshal.AllocHGlobal(IntPtr.Size * strings.Length);
            try
            {
                Marshal.Copy(strings, 0, array, strings.Length);
                List<string> read;

                // A limit of -1 reads up to the null terminator and 1 stops after one string, with
                // 0 returned on success. A limit of 0 is refused with the error code the test
                // expects and a null list.
                Assert.Equal(0, UnmanagedMemoryUtils.IntPtrOfCPtrPtrToStringArray(array, -1, out read));
                Assert.Equal(new[] { "one", "two" }, read);
                Assert.Equal(0, UnmanagedMemoryUtils.IntPtrOfCPtrPtrToStringArray(array, 1, out read));
                Assert.Equal(new[] { "one" }, read);
                Assert.Equal(unchecked((int)0x80090020), UnmanagedMemoryUtils.IntPtrOfCPtrPtrToStringArray(array, 0, out read));
                Assert.Null(read);
            }
            finally
            {
                Marshal.FreeHGlobal(strings[0]);
                Marshal.FreeHGlobal(strings[1]);
                Marshal.FreeHGlobal(array);
            }
        }
    }
}
