/*
 * Wraps a Windows serial port, opened for blocking I/O, as a SerialStream. The constructor opens
 * the device, sets read and write timeouts, fetches properties and the current DCB, edits that
 * cache and writes it back, closing the handle if any step fails. Each property setter changes the
 * cached _dcb through a private helper, sends it with SetCommState and restores the previous field
 * on failure. Read and Write pin the caller's array and call ReadFile or WriteFile with no
 * OVERLAPPED, so each call blocks until the data moves or the comm timeouts end it. Errors are
 * raised as Win32Exception or TimeoutException.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;

namespace Valtatia.Serial
{
    public class SerialSync : SerialStream
    {
        /// <summary>
        /// Null until the constructor succeeds, and null again after a failed constructor or
        /// Dispose.
        /// </summary>
        private SafeFileHandle _handle = null;
        private NativeMethods.COMMPROP _comProps;
        private NativeMethods.COMMTIMEOUTS _comTimeouts;
        /// <summary>
        /// Cached device control block. Every setter changes it first and then sends the whole
        /// block, so it has to match the device.
        /// </summary>
        private NativeMethods.DCB _dcb;
        private NativeMethods.COMSTAT _comStat;

        /// <summary>
        /// Each setter saves the old value, updates _dcb and calls SetCommState. On failure it
        /// restores the saved value before throwing, so the cache never keeps a value the device
        /// refused.
        /// </summary>
        public override int BaudRate { get { return GetDcbBaudRate(); } set { int oldValue = GetDcbBaudRate(); SetDcbBaudRate(value); if (!NativeMethods.SetCommState(_handle, ref _dcb)) { SetDcbBaudRate(oldValue); throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling SetCommState()"); } } }

        public override Parity Parity { get { return GetDcbParity(); } set { Parity oldValue = GetDcbParity(); SetDcbParity(value); if (!NativeMethods.SetCommState(_handle, ref _dcb)) { SetDcbParity(oldValue); throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling SetCommState()"); } } }

        public override int DataBits { get { return GetDcbDataBits(); } set { int oldValue = GetDcbDataBits(); SetDcbDataBits(value); if (!NativeMethods.SetCommState(_handle, ref _dcb)) { SetDcbDataBits(oldValue); throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling SetCommState()"); } } }

        public override StopBits StopBits { get { return GetDcbStopBits(); } set { StopBits oldValue = GetDcbStopBits(); SetDcbStopBits(value); if (!NativeMethods.SetCommState(_handle, ref _dcb)) { SetDcbStopBits(oldValue); throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling SetCommState()"); } } }

        public override bool DtrEnable { get { return GetDcbDtrEnabled(); } set { bool oldValue = GetDcbDtrEnabled(); SetDcbDtrEnabled(value); if (!NativeMethods.SetCommState(_handle, ref _dcb)) { SetDcbDtrEnabled(oldValue); throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling SetCommState()"); } } }

        public override bool RtsEnable { get { return GetDcbRtsEnabled(); } set { bool oldValue = GetDcbRtsEnabled(); SetDcbRtsEnabled(value); if (!NativeMethods.SetCommState(_handle, ref _dcb)) { SetDcbRtsEnabled(oldValue); throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling SetCommState()"); } } }

        public override bool XEnable { get { return GetDcbXEnabled(); } set { bool oldValue = GetDcbXEnabled(); SetDcbXEnabled(value); if (!NativeMethods.SetCommState(_handle, ref _dcb)) { SetDcbXEnabled(oldValue); throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling SetCommState()"); } } }

        /// <summary>
        /// ClearCommError reports the driver's queued byte counts in _comStat and clears the port's
        /// error state as it does so.
        /// </summary>
        public override int BytesToRead { get { if (!NativeMethods.ClearCommError(_handle, 0, out _comStat)) { throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling ClearCommError()"); } return (int)_comStat.cbInQue; } }

        public override int BytesToWrite { get { if (!NativeMethods.ClearCommError(_handle, 0, out _comStat)) { throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling ClearCommError()"); } return (int)_comStat.cbOutQue; } }

        public override bool CanRead { get { return _handle != null && !_handle.IsClosed && !_handle.IsInvalid; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return _handle != null && !_handle.IsClosed && !_handle.IsInvalid; } }

        public override long Length { get { throw new NotSupportedException("Stream is not seekable"); } }
        public override long Position { get { throw new NotSupportedException("Stream is not seekable"); } set { throw new NotSupportedException("Stream is not seekable"); } }

        public SerialSync(string port, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool dtrEnable, bool rtsEnable, bool xEnable)
        {
            // Same open as in the overlapped class but with attribute 0x80 alone, so ReadFile and
            // WriteFile block until they finish. Only the COMMTIMEOUTS below bound each call.
            _handle = NativeMethods.CreateFile(@"\\.\" + port, 0xC0000000, 0, IntPtr.Zero, 3, 0x80, IntPtr.Zero);
            if (_handle == null || _handle.IsInvalid)
            {
                throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling CreateFile()");
            }
            // Read timeouts: 0 returns at once with whatever is queued, and -1 waits for the first
            // byte using the largest allowed constant. Any other value n returns after the first
            // byte or after n ms. Example: 250 gives constant 250, with interval and multiplier at
            // -1.
            if (readTimeout == 0)
            {
                _comTimeouts.ReadTotalTimeoutConstant = 0;
                _comTimeouts.ReadTotalTimeoutMultiplier = 0;
                _comTimeouts.ReadIntervalTimeout = -1;
            }
            else if (readTimeout == -1)
            {
                _comTimeouts.ReadTotalTimeoutConstant = -2;
                _comTimeouts.ReadTotalTimeoutMultiplier = -1;
                _comTimeouts.ReadIntervalTimeout = -1;
            }
            else
            {
                _comTimeouts.ReadTotalTimeoutConstant = readTimeout;
                _comTimeouts.ReadTotalTimeoutMultiplier = -1;
                _comTimeouts.ReadIntervalTimeout = -1;
            }
            _comTimeouts.WriteTotalTimeoutMultiplier = 0;
            // A value of -1 becomes 0, meaning no write total timeout, so a stalled write keeps
            // blocking.
            _comTimeouts.WriteTotalTimeoutConstant = writeTimeout == -1 ? 0 : writeTimeout;
            // On each failure below, the handle is closed and set to null before throwing, so
            // nothing stays open after a failed constructor.
            if (!NativeMethods.SetCommTimeouts(_handle, ref _comTimeouts))
            {
                int error = Marshal.GetLastWin32Error();
                _handle?.Close();
                _handle?.Dispose();
                _handle = null;
                throw GetWin32Exception(error, "Error calling SetCommTimeouts()");
            }

            if (!NativeMethods.GetCommProperties(_handle, ref _comProps))
            {
                int error = Marshal.GetLastWin32Error();
                _handle?.Close();
                _handle?.Dispose();
                _handle = null;
                throw GetWin32Exception(error, "Error calling GetCommProperties()");
            }

            if (!NativeMethods.GetCommState(_handle, ref _dcb))
            {
                int error = Marshal.GetLastWin32Error();
                _handle?.Close();
                _handle?.Dispose();
                _handle = null;
                throw GetWin32Exception(error, "Error calling GetCommState()");
            }
            // A baud rate above the port's maximum throws here, so the handle is closed first.
            try
            {
                SetDcbBaudRate(baudRate);
            }
            catch (ArgumentOutOfRangeException)
            {
                _handle?.Close();
                _handle?.Dispose();
                _handle = null;
                throw;
            }
            // Only the cache changes until SetCommState runs. RTS is applied before XEnable, whose
            // setter then fixes the RTS flag value.
            SetDcbParity(parity);
            SetDcbDataBits(dataBits);
            SetDcbStopBits(stopBits);
            SetDcbDtrEnabled(dtrEnable);
            SetDcbRtsEnabled(rtsEnable);
            SetDcbXEnabled(xEnable);
            _dcb.SetDcbFlag(6, 0);
            _dcb.SetDcbFlag(10, 0);
            _dcb.ErrorChar = 0;
            // Example: a 1024-byte receive queue gives XonLim 512 and XoffLim 128.
            _dcb.XonLim = (ushort)(_comProps.dwCurrentRxQueue / 2);
            _dcb.XoffLim = (ushort)(_comProps.dwCurrentRxQueue / 8);
            if (!NativeMethods.SetCommState(_handle, ref _dcb))
            {
                int error = Marshal.GetLastWin32Error();
                _handle?.Close();
                _handle?.Dispose();
                _handle = null;
                throw GetWin32Exception(error, "Error calling SetCommState()");
            }
        }

        public override void Flush()
        {
            if (_handle == null || _handle.IsInvalid || _handle.IsClosed)
            {
                throw new ObjectDisposedException("Port is not open");
            }
            NativeMethods.FlushFileBuffers(_handle);
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("Stream is not seekable");
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("Stream is not seekable");
        }

        [SuppressMessage("Design", "CA1061:Do not hide base class methods", Justification = "Matching framework implementation")]
        public override int Read(byte[] buffer, int offset, int count)
        {
            bool succeeded;
            int bytesRead = 0;
            // The array is pinned only around ReadFile, which has finished by the time it returns
            // because no OVERLAPPED is passed.
            var gcArray = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                var ptrArray = Marshal.UnsafeAddrOfPinnedArrayElement(buffer, offset);
                // A timeout is not an error here. ReadFile succeeds with the count read so far,
                // which may be 0, and Read returns that count.
                succeeded = NativeMethods.ReadFile(_handle, ptrArray, count, out bytesRead, IntPtr.Zero);
            }
            finally
            {
                gcArray.Free();
            }

            if (!succeeded)
            {
                var error = Marshal.GetLastWin32Error();
                // Error 121, the semaphore timeout, becomes TimeoutException; every other error
                // becomes Win32Exception.
                if (error == 121)
                {
                    throw new TimeoutException("Timeout reading from device");
                }
                throw GetWin32Exception(error, "Error calling ReadFile()");
            }
            return bytesRead;
        }

        [SuppressMessage("Design", "CA1061:Do not hide base class methods", Justification = "Matching framework implementation")]
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Sends chunks of at most 255 bytes. Example: a count of 300 goes out as 255 and then
            // 45.
            int bytesToWrite = count, bytesWritten;
            var gcArray = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                while (bytesToWrite > 0)
                {
                    var ptrArray = Marshal.UnsafeAddrOfPinnedArrayElement(buffer, offset);

                    bool succeeded = NativeMethods.WriteFile(_handle, ptrArray, Math.Min(bytesToWrite, 255), out bytesWritten, IntPtr.Zero);
                    // The count is applied before success is checked, so offset and the remaining
                    // count advance by whatever a failing WriteFile reported before the throw.
                    bytesToWrite -= bytesWritten;
                    offset += bytesWritten;

                    if (!succeeded)
                    {
                        var error = Marshal.GetLastWin32Error();
                        if (error == 121)
                        {
                            throw new TimeoutException("Timeout writing to device");
                        }
                        throw GetWin32Exception(error, "Error calling WriteFile()");
                    }
                    // A successful write of 0 bytes means the write timeout expired. Throwing here
                    // keeps the loop from repeating forever.
                    if (bytesWritten == 0)
                    {
                        throw new TimeoutException();
                    }
                }
            }
            finally
            {
                gcArray.Free();
            }
        }

        #region Dcb Functions
        /// <summary>
        /// A limit of 0 disables the check. A higher request throws and leaves _dcb unchanged.
        /// </summary>
        private void SetDcbBaudRate(int value)
        {
            if (_comProps.dwMaxBaud != 0 && value > _comProps.dwMaxBaud)
            {
                throw new ArgumentOutOfRangeException("baudRate");
            }
            else
            {
                _dcb.BaudRate = (uint)value;
            }
        }

        private int GetDcbBaudRate()
        {
            return (int)_dcb.BaudRate;
        }

        private void SetDcbParity(Parity value)
        {
            // The parity flag is set for anything but None, and the enum value is stored unchanged
            // as the DCB parity byte.
            _dcb.SetDcbFlag(1, value != Parity.None ? 1 : 0);
            _dcb.Parity = (byte)value;
        }

        private Parity GetDcbParity()
        {
            return (Parity)_dcb.Parity;
        }

        private void SetDcbDataBits(int value)
        {
            _dcb.ByteSize = (byte)value;
        }

        private int GetDcbDataBits()
        {
            return _dcb.ByteSize;
        }

        /// <summary>
        /// Values other than One, OnePointFive and Two leave the cached stop bits as they were.
        /// </summary>
        private void SetDcbStopBits(StopBits value)
        {
            switch (value)
            {
                case StopBits.One:
                    _dcb.StopBits = NativeMethods.STOP_BITS.ONESTOPBIT;
                    break;
                case StopBits.OnePointFive:
                    _dcb.StopBits = NativeMethods.STOP_BITS.ONE5STOPBITS;
                    break;
                case StopBits.Two:
                    _dcb.StopBits = NativeMethods.STOP_BITS.TWOSTOPBITS;
                    break;
                default:
                    break;
            }
        }

        private StopBits GetDcbStopBits()
        {
            switch (_dcb.StopBits)
            {
                case NativeMethods.STOP_BITS.ONESTOPBIT:
                    return StopBits.One;
                case NativeMethods.STOP_BITS.ONE5STOPBITS:
                    return StopBits.OnePointFive;
                case NativeMethods.STOP_BITS.TWOSTOPBITS:
                    return StopBits.Two;
                default:
                    return StopBits.One;
            }
        }

        /// <summary>
        /// Both flags get the same value. GetDcbDtrEnabled reads only flag 4.
        /// </summary>
        private void SetDcbDtrEnabled(bool value)
        {
            _dcb.SetDcbFlag(4, value ? 1 : 0);
            _dcb.SetDcbFlag(3, value ? 1 : 0);
        }

        private bool GetDcbDtrEnabled()
        {
            return _dcb.GetDcbFlag(4) != 0;
        }

        private void SetDcbRtsEnabled(bool value)
        {
            // Flag 12 becomes 0 when RTS is off. When it is on, the flag becomes 2 if XEnable is
            // already set, otherwise 1.
            _dcb.SetDcbFlag(12, value ? (GetDcbXEnabled() ? 2 : 1) : 0);
            _dcb.SetDcbFlag(2, value ? 1 : 0);
        }

        private bool GetDcbRtsEnabled()
        {
            return _dcb.GetDcbFlag(12) != 0;
        }

        /// <summary>
        /// When RTS is on, flag 12 is rewritten to 2 or 1 to follow XEnable, so the result is the
        /// same whichever of the two was set last.
        /// </summary>
        private void SetDcbXEnabled(bool value)
        {
            _dcb.SetDcbFlag(9, value ? 1 : 0);
            _dcb.SetDcbFlag(8, value ? 1 : 0);
            if (GetDcbRtsEnabled())
            {
                _dcb.SetDcbFlag(12, value ? 2 : 1);
            }
        }

        private bool GetDcbXEnabled()
        {
            return _dcb.GetDcbFlag(9) != 0;
        }
        #endregion

        /// <summary>
        /// Grows the buffer fourfold from 256 while FormatMessage reports error 122. After tries at
        /// 256 up to 65536, the next capacity, 262144, exceeds the 0x1_0400 limit and the message
        /// falls back to "Unknown error.", as it does for any other failure. The code is shown as
        /// eight hex digits, such as 0x00000079 for 121.
        /// </summary>
        private Win32Exception GetWin32Exception(int error, string message)
        {
            var sb = new StringBuilder(256);
            int msgSize;
            while (sb.Capacity <= 0x1_0400)
            {
                msgSize = NativeMethods.FormatMessage(0x32FF, IntPtr.Zero, error, 0, sb, sb.Capacity + 1, null);
                if (msgSize > 0)
                {
                    return new Win32Exception(error, string.Format("{0}. Error 0x{1:X8}. {2}", message, error, sb.ToString(0, msgSize).Trim()));
                }
                else if (Marshal.GetLastWin32Error() == 122)
                {
                    sb.Capacity *= 4;
                }
                else
                {
                    return new Win32Exception(error, string.Format("{0}. Error 0x{1:X8}. Unknown error.", message, error));
                }
            }
            return new Win32Exception(error, string.Format("{0}. Error 0x{1:X8}. Unknown error.", message, error));
        }

        /// <summary>
        /// Closes the handle if it is still open and drops it. A second call, or a call after a
        /// failed constructor, does nothing but call the base.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_handle != null)
            {
                if (!_handle.IsClosed)
                {
                    _handle.Close();
                }
                _handle.Dispose();
                _handle = null;
            }
            base.Dispose(disposing);
        }
    }
}
