/*
 * Helpers for moving data between managed code and unmanaged HGLOBAL memory: allocate, free, size,
 * write, read, and turn a C array of string pointers into a list. Most methods catch every
 * exception, log it, and signal failure through a sentinel value instead of throwing: IntPtr.Zero,
 * -1, null, false, or a non-zero code. Memory from AllocateMemory is meant to be filled with
 * WriteToMemoryBlock, read with ReadMemoryBlock, and released with FreeMemory.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using NLog;

namespace RentaTro
{
    public static class UnmanagedMemoryUtils
    {
        /// <summary>
        /// Raw copy of count bytes with no bounds or null checks; the caller must guarantee both
        /// blocks are at least count bytes long.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);

        /// <summary>
        /// Returns a zero-filled HGLOBAL block of size bytes. It returns IntPtr.Zero when size is
        /// zero or negative, or when allocation or zero-filling fails.
        /// </summary>
        public static IntPtr AllocateMemory(int size)
        {
            IntPtr allocdMemory = IntPtr.Zero;

            try
            {
                if (size <= 0) throw new ArgumentException("Allocation size is less than equal to zero");

                allocdMemory = Marshal.AllocHGlobal(size);

                // Copying a fresh all-zero array is what clears the block, because AllocHGlobal
                // does not initialise memory.
                if (!WriteToMemoryBlock(allocdMemory, size, new Byte[size]))
                    throw new ApplicationException("WriteToMemoryBlock failed");
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred - " + ex.Message + ".");
                allocdMemory = IntPtr.Zero;
            }

            return allocdMemory;
        }

        /// <summary>
        /// The pointer is taken by reference and zeroed after freeing, so a second call on the same
        /// variable does nothing.
        /// </summary>
        public static void FreeMemory(ref IntPtr memoryBlock)
        {
            try
            {
                if (memoryBlock != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(memoryBlock);
                    memoryBlock = IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred - " + ex.Message + ".");
            }
        }

        /// <summary>
        /// Returns the marshalled size in bytes of structureType, or -1 when the type is null or
        /// Marshal.SizeOf rejects it.
        /// </summary>
        public static Int32 SizeOfType(Type structureType)
        {
            Int32 allocSize = 0;

            try
            {
                if (structureType == null)
                    throw new ApplicationException("StructureType argument is null");

                allocSize = Marshal.SizeOf(structureType);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred - " + ex.Message + ".");
                allocSize = -1;
            }

            return allocSize;
        }
        /// <summary>
        /// Copies content to the start of the block. A block larger than the content is allowed,
        /// and its remaining bytes are left untouched; an empty array copies nothing and returns
        /// true.
        /// </summary>
        public static bool WriteToMemoryBlock(IntPtr memoryBlock, int allocdSize, Byte[] content)
        {
            bool retVal = false;

            try
            {
                if ((memoryBlock == IntPtr.Zero) ||
                    (content == null))
                {
                    throw new ArgumentException("One or more required arguments is invalid");
                }

                // allocdSize is the caller's stated size of the block; it is the only bound
                // checked, since the block's real size is not known here.
                if (allocdSize < content.Length)
                {
                    throw new ArgumentException(string.Format("Not enough memory available for supplied content. Memory size: {0} Content size: {1}",
                        allocdSize, content.Length));
                }

                Marshal.Copy(content, 0, memoryBlock, content.Length);

                retVal = true;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred - " + ex.Message + ".");
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Marshals structure into the block after checking its marshalled size against allocdSize.
        /// </summary>
        public static bool WriteToMemoryBlock(IntPtr memoryBlock, int allocdSize, object structure)
        {
            bool retVal = false;

            try
            {
                if ((memoryBlock == IntPtr.Zero) ||
                    (structure == null))
                {
                    throw new ArgumentException("One or more required arguments is invalid");
                }
                Int32 structSize = SizeOfType(structure.GetType());
                if (allocdSize < structSize)
                {
                    throw new ArgumentException(string.Format("Not enough memory available for supplied content. Memory size: {0} Content size: {1}",
                        allocdSize, structSize));
                }
                // fDeleteOld is false, so nothing already in the block is released before it is
                // overwritten.
                Marshal.StructureToPtr(structure, memoryBlock, false);
                retVal = true;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred - " + ex.Message + ".");
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Copies size bytes out of the block into a new array. Size 0 yields an empty array; a
        /// zero pointer or negative size yields null.
        /// </summary>
        public static Byte[] ReadMemoryBlock(IntPtr memoryBlock, int size)
        {
            Byte[] buf = null;

            try
            {
                if (memoryBlock == IntPtr.Zero)
                    throw new ArgumentException("The memory block argument is invalid");
                if (size < 0)
                    throw new ArgumentException("The size argument is less than equal to zero");

                buf = new Byte[size];
                Marshal.Copy(memoryBlock, buf, 0, size);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred - " + ex.Message + ".");
                buf = null;
            }

            return buf;
        }

        /// <summary>
        /// Returns a new boxed instance of structureType built from the block, or null on any
        /// failure.
        /// </summary>
        public static object ReadMemoryBlock(IntPtr memoryBlock, Type structureType)
        {
            object retVal = null;

            try
            {
                if (memoryBlock == IntPtr.Zero)
                    throw new ApplicationException("The memoryBlock argument is invalid");
                if (structureType == null)
                    throw new ApplicationException("The strutureType argument is invalid");

                retVal = Marshal.PtrToStructure(memoryBlock, structureType);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred - " + ex.Message + ".");
                retVal = null;
            }

            return retVal;
        }

        /// <summary>
        /// Fills an existing object in place. The object must be a class with sequential or
        /// explicit layout; a boxed value type makes PtrToStructure throw, so false is returned.
        /// </summary>
        public static bool ReadMemoryBlock(IntPtr memoryBlock, object structure)
        {
            bool retVal = false;

            try
            {
                if (memoryBlock == IntPtr.Zero)
                    throw new ApplicationException("The memoryBlock argument is invalid");
                if (structure == null)
                    throw new ApplicationException("The struture argument is invalid");

                Marshal.PtrToStructure(memoryBlock, structure);
                retVal = true;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred - " + ex.Message + ".");
                retVal = false;
            }

            return retVal;
        }
        /// <summary>
        /// Reads consecutive pointer-sized entries from managedPtr, each pointing to an ANSI
        /// string. It stops at the first null entry or after ptrArraySize entries; any negative
        /// size means "until a null entry". It returns 0 with the strings, or a non-zero code with
        /// outStrings null.
        /// </summary>
        public static Int32 IntPtrOfCPtrPtrToStringArray(IntPtr managedPtr, int ptrArraySize, out List<string> outStrings)
        {
            Int32 rc = 0;
            IntPtr curStrPtr = IntPtr.Zero;
            bool complete = false;
            UInt32 curStrOffset = 0;
            string curStr = null;

            // Assign out-value
            outStrings = null;

            try
            {
                if (managedPtr == IntPtr.Zero)
                    throw new ArgumentException("The managed memory pointer is invalid");

                if (ptrArraySize == 0)
                    throw new ArgumentException("The pointer array size is unsupported. Size value is 0");

                // For example, with ptrArraySize 2 and two valid entries, offsets 0 and 1 are read
                // and the loop ends when curStrOffset reaches 2.
                do
                {
                    // Point to strings offset
                    if (Environment.Is64BitProcess)
                        curStrPtr = new IntPtr(Marshal.ReadInt64((IntPtr)(managedPtr.ToInt64() + (curStrOffset * IntPtr.Size))));
                    else 
                        curStrPtr = new IntPtr(Marshal.ReadInt32((IntPtr)(managedPtr.ToInt32() + (curStrOffset * IntPtr.Size))));
                    // Read string from pointer
                    curStr = Marshal.PtrToStringAnsi(curStrPtr);
                    // PtrToStringAnsi returns null for a zero pointer, so a null entry ends the
                    // list without being added. If the very first entry is null, outStrings stays
                    // null even though the return code is 0.
                    if (curStr != null)
                    {
                        if (outStrings == null)
                            outStrings = new List<string>();
                        outStrings.Add(curStr);
                    }
                    ++curStrOffset;
                    if ((curStr == null) ||
                        ((ptrArraySize > -1) && (curStrOffset >= (UInt32)ptrArraySize)))
                    {
                        complete = true;
                    }
                }
                while (complete == false);
            }
            catch (Exception ex)
            {
                string errStr = string.Empty;
                // Any exception yields this fixed non-zero code and a null list, so callers cannot
                // receive a partial result.
                if (rc == 0)
                    rc = unchecked((Int32)0x80090020);

                errStr = "Exception occurred - " + ex.Message + ".";

                LogManager.GetCurrentClassLogger()?.Error(errStr);
                if (outStrings != null)
                    outStrings.Clear();
                outStrings = null;
            }

            return rc;
        }
    }
}
