/*
 * Declares the Win32 serial-port calls and the structures they read or fill, with their memory
 * layouts, so the serial streams can open a port handle, get and set its line settings and
 * timeouts, query its limits and queue counts, move data and wait on or cancel overlapped
 * transfers. Every import sets the last-error value, so after a false return (or an invalid
 * handle) a caller can read the native code with Marshal.GetLastWin32Error and turn it into text
 * through FormatMessage. DCB also packs its one- and two-bit line-control settings into one word,
 * read and written through its flag methods.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Valtatia.Serial
{
    /// <summary>
    /// The kernel32 functions and structures that the serial streams call.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// CharSet.Auto binds the path string to the platform's Unicode or ANSI entry point; a
        /// failed open still returns a SafeFileHandle object, whose IsInvalid is then true.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetCommTimeouts(SafeFileHandle hFile, ref COMMTIMEOUTS lpCommTimeouts);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetCommProperties(SafeFileHandle hFile, ref COMMPROP lpCommProp);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetCommState(SafeFileHandle hFile, ref DCB lpDCB);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetCommState(SafeFileHandle hFile, ref DCB lpDCB);

        // The error word is passed by value; the callers pass 0, so no error word comes back.
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ClearCommError(SafeFileHandle hFile, uint lpErrors, out COMSTAT lpStat);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FlushFileBuffers(SafeFileHandle hFile);

        /// <summary>
        /// Buffer and overlapped go in as raw pointers, so the caller must keep both fixed in
        /// memory until the transfer has completed, not only until this call returns.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadFile(SafeFileHandle hFile, IntPtr lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool WriteFile(SafeFileHandle hFile, IntPtr lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, IntPtr lpOverlapped);

        /// <summary>
        /// With bWait true this blocks until the overlapped transfer ends; with false it returns at
        /// once, failing while the transfer is still pending.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetOverlappedResult(SafeFileHandle hFile, IntPtr lpOverlapped, out int lpNumberOfBytesTransferred, bool bWait);

        /// <summary>
        /// IntPtr.Zero as the overlapped cancels every pending transfer this process has on the
        /// handle, not just one.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CancelIoEx(SafeFileHandle hFile, IntPtr lpOverlapped);

        /// <summary>
        /// nSize is the StringBuilder's capacity in characters; the return value is the count
        /// written, 0 when no text was found.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int FormatMessage(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr[] arguments);

        /// <summary>
        /// Values 0, 1 and 2 follow declaration order, and the enum is one byte wide so it fills
        /// exactly the byte that DCB.StopBits takes.
        /// </summary>
        internal enum STOP_BITS : byte
        {
            ONESTOPBIT,
            ONE5STOPBITS,
            TWOSTOPBITS
        }

        /// <summary>
        /// Native code reads this struct by offset, so reordering, adding or resizing a field
        /// shifts every field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DCB
        {
            public uint DCBlength;
            public uint BaudRate;
            public uint Flags;
            public ushort wReserved;
            public ushort XonLim;
            public ushort XoffLim;
            public byte ByteSize;
            public byte Parity;
            public STOP_BITS StopBits;
            public byte XonChar;
            public byte XoffChar;
            public byte ErrorChar;
            public byte EofChar;
            public byte EvtChar;
            public ushort wReserved1;

            /// <summary>
            /// Writes setting into the flag that starts at bit whichFlag, clearing it first.
            /// </summary>
            public void SetDcbFlag(int whichFlag, int setting)
            {
                // Example with Flags = 0x30 and SetDcbFlag(4, 1): the mask is 3, so bits 4 and 5
                // are cleared to 0 and then 1 << 4 gives 0x10.
                uint mask = FlagMask(whichFlag);
                Flags &= ~(mask << whichFlag);
                // Bits of setting wider than the flag are dropped, so SetDcbFlag(0, 2) writes 0
                // rather than spilling into bit 1.
                Flags |= ((uint)setting & mask) << whichFlag;
            }

            public int GetDcbFlag(int whichFlag)
            {
                // Example with Flags = 0x2010: GetDcbFlag(4) gives 0x201 & 3 = 1 and
                // GetDcbFlag(12) gives 0x2 & 3 = 2.
                return (int)((Flags >> whichFlag) & FlagMask(whichFlag));
            }

            // fDtrControl (bit 4) and fRtsControl (bit 12) are two bits wide, the rest one bit.
            private static uint FlagMask(int whichFlag)
            {
                return whichFlag == 4 || whichFlag == 12 ? 3u : 1u;
            }
        }

        /// <summary>
        /// CharSet.Unicode makes wcProvChar marshal as a two-byte character, which keeps the
        /// struct's size and the offsets after it right.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct COMMPROP
        {
            public ushort wPacketLength;
            public ushort wPacketVersion;
            public uint dwServiceMask;
            public uint dwReserved1;
            public uint dwMaxTxQueue;
            public uint dwMaxRxQueue;
            public uint dwMaxBaud;
            public uint dwProvSubType;
            public uint dwProvCapabilities;
            public uint dwSettableParams;
            public uint dwSettableBaud;
            public ushort wSettableData;
            public ushort wSettableStopParity;
            public uint dwCurrentTxQueue;
            public uint dwCurrentRxQueue;
            public uint dwProvSpec1;
            public uint dwProvSpec2;
            public char wcProvChar;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct COMMTIMEOUTS
        {
            public int ReadIntervalTimeout;
            public int ReadTotalTimeoutMultiplier;
            public int ReadTotalTimeoutConstant;
            public int WriteTotalTimeoutMultiplier;
            public int WriteTotalTimeoutConstant;
        }

        /// <summary>
        /// cbInQue and cbOutQue are the byte counts waiting in the input and output queues; the
        /// other status bits are packed in Flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct COMSTAT
        {
            public uint Flags;
            public uint cbInQue;
            public uint cbOutQue;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct OVERLAPPED
        {
            /// <summary>
            /// The IntPtr fields make the size depend on the process: 20 bytes in a 32-bit process,
            /// 32 in a 64-bit one.
            /// </summary>
            public IntPtr Internal;
            public IntPtr InternalHigh;
            public uint Offset;
            public uint OffsetHigh;
            public IntPtr hEvent;
        }
    }
}
