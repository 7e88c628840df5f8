/*
 * Wraps a Windows serial port, opened for overlapped I/O, as a SerialStream. The constructor opens
 * the device, sets the comm timeouts, reads the port's properties and current DCB, edits the
 * cached DCB and writes it back, then builds one event and one OVERLAPPED for reads and another
 * pair for writes. Properties change the cached _dcb through the private Dcb helpers and send it
 * with SetCommState, restoring the old field if that fails. Read and Write pin the caller's array
 * and their OVERLAPPED, start the I/O, and wait on the matching event for up to the stored
 * timeout. Win32 failures are raised as Win32Exception built by GetWin32Exception.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Valtatia.Serial
{
    public class SerialAsyncNative : SerialStream
    {
        /// <summary>
        /// Null until the constructor opens the port, and again after a failed constructor or
        /// Dispose. CanRead, CanWrite and Flush all treat a null, closed or invalid handle as not
        /// open.
        /// </summary>
        private SafeFileHandle _handle = null;
        /// <summary>
        /// Filled by GetCommProperties in the constructor. Its maximum baud rate bounds
        /// SetDcbBaudRate, and its current receive queue size sets the flow control limits.
        /// </summary>
        private NativeMethods.COMMPROP _comProps;
        private NativeMethods.COMMTIMEOUTS _comTimeouts;
        /// <summary>
        /// Cached copy of the device control block. Setters change it first and then send the whole
        /// block with SetCommState, so it has to stay in step with the device.
        /// </summary>
        private NativeMethods.DCB _dcb;
        /// <summary>
        /// Refreshed on every read of BytesToRead and BytesToWrite.
        /// </summary>
        private NativeMethods.COMSTAT _comStat;
        /// <summary>
        /// Kept in milliseconds for the event waits in Read and Write. A value of -1 reaches
        /// WaitOne as an infinite wait.
        /// </summary>
        private int _readTimeout;
        private int _writeTimeout;
        /// <summary>
        /// Manual-reset, so Read resets it before each ReadFile. Without the reset, a signal left
        /// over from the previous read would end the wait at once.
        /// </summary>
        private ManualResetEvent _readEvent;
        /// <summary>
        /// Its hEvent holds the raw handle of _readEvent, so that event must stay alive while the
        /// stream is in use.
        /// </summary>
        private NativeMethods.OVERLAPPED _readOverlap;
        private ManualResetEvent _writeEvent;
        private NativeMethods.OVERLAPPED _writeOverlap;

        /// <summary>
        /// Each setter follows the same pattern. It keeps the old value, changes the cached _dcb
        /// and sends it with SetCommState. If that call fails, it puts the old value back so the
        /// cache matches the device, then throws. An out-of-range baud rate throws from
        /// SetDcbBaudRate before anything is sent.
        /// </summary>
        public override int BaudRate { get { return GetDcbBaudRate(); } set { int oldValue = GetDcbBaudRate(); SetDcbBaudRate(value); if (!NativeMethods.SetCommState(_handle, ref _dcb)) { SetDcbBaudRate(oldValue); throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling SetCommState()"); } } }

        public override Parity Parity { get { return GetDcbParity(); } set { Parity oldValue = GetDcbParity(); SetDcbParity(value); if (!NativeMethods.SetCommState(_handle, ref _dcb)) { SetDcbParity(oldValue); throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling SetCommState()"); } } }

        public override int DataBits { get { return GetDcbDataBits(); } set { int oldValue = GetDcbDataBits(); SetDcbDataBits(value); if (!NativeMethods.SetCommState(_handle, ref _dcb)) { SetDcbDataBits(oldValue); throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling SetCommState()"); } } }

        public override StopBits StopBits { get { return GetDcbStopBits(); } set { StopBits oldValue = GetDcbStopBits(); SetDcbStopBits(value); if (!NativeMethods.SetCommState(_handle, ref _dcb)) { SetDcbStopBits(oldValue); throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling SetCommState()"); } } }

        public override bool DtrEnable { get { return GetDcbDtrEnabled(); } set { bool oldValue = GetDcbDtrEnabled(); SetDcbDtrEnabled(value); if (!NativeMethods.SetCommState(_handle, ref _dcb)) { SetDcbDtrEnabled(oldValue); throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling SetCommState()"); } } }

        /// <summary>
        /// RTS and XEnable both write flag 12. Whichever of the two is set, the helpers recompute
        /// that flag from both settings, so the order of setting them does not matter.
        /// </summary>
        public override bool RtsEnable { get { return GetDcbRtsEnabled(); } set { bool oldValue = GetDcbRtsEnabled(); SetDcbRtsEnabled(value); if (!NativeMethods.SetCommState(_handle, ref _dcb)) { SetDcbRtsEnabled(oldValue); throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling SetCommState()"); } } }

        public override bool XEnable { get { return GetDcbXEnabled(); } set { bool oldValue = GetDcbXEnabled(); SetDcbXEnabled(value); if (!NativeMethods.SetCommState(_handle, ref _dcb)) { SetDcbXEnabled(oldValue); throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling SetCommState()"); } } }

        /// <summary>
        /// ClearCommError fills _comStat with the driver's queue counts. It also clears the port's
        /// error state, so every read of this property or of BytesToWrite has that side effect.
        /// </summary>
        public override int BytesToRead { get { if (!NativeMethods.ClearCommError(_handle, 0, out _comStat)) { throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling ClearCommError()"); } return (int)_comStat.cbInQue; } }

        public override int BytesToWrite { get { if (!NativeMethods.ClearCommError(_handle, 0, out _comStat)) { throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling ClearCommError()"); } return (int)_comStat.cbOutQue; } }

        public override bool CanRead { get { return _handle != null && !_handle.IsClosed && !_handle.IsInvalid; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return _handle != null && !_handle.IsClosed && !_handle.IsInvalid; } }

        /// <summary>
        /// A serial stream has no length or position. These properties, Seek and SetLength always
        /// throw.
        /// </summary>
        public override long Length { get { throw new NotSupportedException("Stream is not seekable"); } }
        public override long Position { get { throw new NotSupportedException("Stream is not seekable"); } set { throw new NotSupportedException("Stream is not seekable"); } }
        
        public SerialAsyncNative(string port, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readTimeout, int writeTimeout, bool dtrEnable, bool rtsEnable, bool xEnable)
        {
            // The timeouts go into COMMTIMEOUTS below and are also kept here, because Read and
            // Write bound their own event waits with them.
            _readTimeout = readTimeout;
            _writeTimeout = writeTimeout;

            // Opens the port by device path so that names such as COM10 and above resolve. The
            // access mask requests read and write, share mode 0 opens it exclusively, and 3 opens
            // only an existing device. 0x40000080 adds the overlapped flag to the normal attribute,
            // so Read and Write below can wait on their OVERLAPPED and a read does not hold up a
            // write.
            _handle = NativeMethods.CreateFile(@"\\.\" + port, 0xC0000000, 0, IntPtr.Zero, 3, 0x40000080, IntPtr.Zero);
            if (_handle == null || _handle.IsInvalid)
            {
                throw GetWin32Exception(Marshal.GetLastWin32Error(), "Error calling CreateFile()");
            }
            // With ReadIntervalTimeout at -1 (MAXDWORD) and both totals at 0, ReadFile returns at
            // once with whatever is already queued, which may be nothing.
            if (readTimeout == 0)
            {
                _comTimeouts.ReadTotalTimeoutConstant = 0;
                _comTimeouts.ReadTotalTimeoutMultiplier = 0;
                _comTimeouts.ReadIntervalTimeout = -1;
            }
            else if (readTimeout == -1)
            {
                // With the interval and the multiplier both at -1, ReadFile returns as soon as at
                // least one byte is queued, or when the constant in milliseconds expires. -2 is
                // the largest constant this mode allows, so the wait for a first byte is nearly
                // unbounded.
                _comTimeouts.ReadTotalTimeoutConstant = -2;
                _comTimeouts.ReadTotalTimeoutMultiplier = -1;
                _comTimeouts.ReadIntervalTimeout = -1;
            }
            else
            {
                // Example: readTimeout 500 makes ReadFile return as soon as a byte arrives, or
                // with 0 bytes after 500 ms.
                _comTimeouts.ReadTotalTimeoutConstant = readTimeout;
                _comTimeouts.ReadTotalTimeoutMultiplier = -1;
                _comTimeouts.ReadIntervalTimeout = -1;
            }
            // The write total timeout is the constant alone. A value of -1 maps to 0, which Win32
            // treats as no write total timeout.
            _comTimeouts.WriteTotalTimeoutMultiplier = 0;
            _comTimeouts.WriteTotalTimeoutConstant = writeTimeout == -1 ? 0 : writeTimeout;
            // From here on, every failure closes the handle and sets it to null before throwing. A
            // failed constructor therefore leaves no open port, and a later Dispose finds nothing
            // to close.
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
            // These calls change only the cached _dcb; nothing reaches the device until
            // SetCommState below. RTS is set before XEnable, and SetDcbXEnabled then corrects flag
            // 12 for the requested XEnable.
            SetDcbParity(parity);
            SetDcbDataBits(dataBits);
            SetDcbStopBits(stopBits);
            SetDcbDtrEnabled(dtrEnable);
            SetDcbRtsEnabled(rtsEnable);
            SetDcbXEnabled(xEnable);
            // Flags 6 and 10 and ErrorChar are cleared whatever the arguments are.
            _dcb.SetDcbFlag(6, 0);
            _dcb.SetDcbFlag(10, 0);
            _dcb.ErrorChar = 0;
            // Example: a current receive queue of 4096 bytes gives XonLim 2048 and XoffLim 512.
            _dcb.XonLim =  (ushort)(_comProps.dwCurrentRxQueue / 2);
            _dcb.XoffLim = (ushort)(_comProps.dwCurrentRxQueue / 8);
            if (!NativeMethods.SetCommState(_handle, ref _dcb))
            {
                int error = Marshal.GetLastWin32Error();
                _handle?.Close();
                _handle?.Dispose();
                _handle = null;
                throw GetWin32Exception(error, "Error calling SetCommState()");
            }
            // The events are created only after the port is fully set up, so a failed constructor
            // leaves none behind.
            _readEvent = new ManualResetEvent(false);
            _readOverlap = new NativeMethods.OVERLAPPED { hEvent = _readEvent.SafeWaitHandle.DangerousGetHandle() };
            _writeEvent = new ManualResetEvent(false);
            _writeOverlap = new NativeMethods.OVERLAPPED { hEvent = _writeEvent.SafeWaitHandle.DangerousGetHandle() };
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
            int bytesRead;
            // The caller's array and the OVERLAPPED stay pinned for the whole call, including any
            // wait, because the kernel uses their addresses until the read has ended. The finally
            // block frees both on every path.
            var gcArray = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            var gcOverlap = GCHandle.Alloc(_readOverlap, GCHandleType.Pinned);
            try
            {
                // Address of buffer[offset]. The offset and count are passed on to ReadFile as
                // given.
                var ptrArray = Marshal.UnsafeAddrOfPinnedArrayElement(buffer, offset);
                var ptrOverlap = gcOverlap.AddrOfPinnedObject();

                _readEvent.Reset();
                // A true return means the read finished at once and bytesRead is final. Control
                // then falls through to the return at the end of the method.
                if (!NativeMethods.ReadFile(_handle, ptrArray, count, out bytesRead, ptrOverlap))
                {
                    var error = Marshal.GetLastWin32Error();
                    switch (error)
                    {
                        // Error 6 is an invalid handle. Marking the SafeHandle invalid makes
                        // CanRead and CanWrite report false from then on.
                        case 6:
                            _handle.SetHandleAsInvalid();
                            throw GetWin32Exception(error, "Error calling ReadFile()");
                        // Error 997 means the read is pending. It waits up to _readTimeout ms. On
                        // timeout it cancels the I/O, waits until the cancelled read has ended, so
                        // the pins outlast it, and returns what it read instead of throwing.
                        case 997:
                            if (!_readEvent.WaitOne(_readTimeout))
                            {
                                NativeMethods.CancelIoEx(_handle, ptrOverlap);
                                NativeMethods.GetOverlappedResult(_handle, ptrOverlap, out bytesRead, true);
                                return bytesRead;
                            }
                            else
                            {
                                // Once the event signals, a non-waiting GetOverlappedResult
                                // fetches the count. Error 996 means the read is still incomplete,
                                // so it is cancelled and waited out as on a timeout, and the
                                // partial count is returned. Any other error throws.
                                if (!NativeMethods.GetOverlappedResult(_handle, ptrOverlap, out bytesRead, false))
                                {
                                    error = Marshal.GetLastWin32Error();
                                    if (error != 996)
                                    {
                                        throw GetWin32Exception(error, "Error calling ReadFile()");
                                    }
                                    NativeMethods.CancelIoEx(_handle, ptrOverlap);
                                    NativeMethods.GetOverlappedResult(_handle, ptrOverlap, out bytesRead, true);
                                    return bytesRead;
                                }
                                return bytesRead;
                            }
                        default:
                            throw GetWin32Exception(error, "Error calling ReadFile()");
                    }
                }
            }
            finally
            {
                gcOverlap.Free();
                gcArray.Free();
            }

            return bytesRead;
        }

        [SuppressMessage("Design", "CA1061:Do not hide base class methods", Justification = "Matching framework implementation")]
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Sends the data in chunks of at most 255 bytes and advances offset by what each
            // WriteFile reported. Example: a count of 600 goes out as 255, 255 and 90 bytes.
            int bytesToWrite = count;
            int bytesWritten;
            var gcArray = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            var gcOverlap = GCHandle.Alloc(_writeOverlap, GCHandleType.Pinned);
            try
            {
                while (bytesToWrite > 0)
                {
                    IntPtr ptrArray = Marshal.UnsafeAddrOfPinnedArrayElement(buffer, offset);

                    var ptrOverlap = gcOverlap.AddrOfPinnedObject();

                    // Reset so that only this chunk's completion can signal the manual-reset
                    // event.
                    _writeEvent.Reset();
                    if (!NativeMethods.WriteFile(_handle, ptrArray, Math.Min(bytesToWrite, 255), out bytesWritten, ptrOverlap))
                    {
                        int error = Marshal.GetLastWin32Error();
                        switch (error)
                        {
                            case 6:
                                _handle.SetHandleAsInvalid();
                                throw GetWin32Exception(error, "Error calling WriteFile()");
                            case 997:
                                // On timeout, the pending write is cancelled and awaited with
                                // bWait true, so the pinned array and OVERLAPPED outlast it.
                                // TimeoutException is then thrown, without reporting the bytes
                                // already sent.
                                if (!_writeEvent.WaitOne(_writeTimeout))
                                {

                                    NativeMethods.CancelIoEx(_handle, ptrOverlap);
                                    NativeMethods.GetOverlappedResult(_handle, ptrOverlap, out bytesWritten, true);
                                    throw new TimeoutException("Timed out writing to device");
                                }
                                // The write completed within the timeout. bytesWritten now holds
                                // the chunk's count, and control leaves the switch for the zero
                                // check below.
                                if (!NativeMethods.GetOverlappedResult(_handle, ptrOverlap, out bytesWritten, false))
                                {
                                    throw GetWin32Exception(error, "Error calling WriteFile()");
                                }
                                break;
                            // Error 121 is the Win32 semaphore timeout, raised here as
                            // TimeoutException.
                            case 121:
                                throw new TimeoutException("Timed out writing to device");
                            default:
                                throw GetWin32Exception(error, "Error calling WriteFile()");
                        }
                    }
                    // A write that ends with 0 bytes means the write timeout expired. It is thrown
                    // here so the loop cannot spin forever.
                    if (bytesWritten == 0)
                    {
                        throw new TimeoutException("Timed out writing to device");
                    }
                    bytesToWrite -= bytesWritten;
                    offset += bytesWritten;
                }
            }
            finally
            {
                gcOverlap.Free();
                gcArray.Free();
            }
        }

        #region Dcb Functions
        /// <summary>
        /// A dwMaxBaud of 0 skips the check. Otherwise a higher value throws before the cache is
        /// touched, so a rejected baud rate leaves _dcb unchanged.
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

        /// <summary>
        /// Flag 1 is set for any parity except None. The enum's numeric value is stored as the DCB
        /// parity byte, and GetDcbParity casts it back.
        /// </summary>
        private void SetDcbParity(Parity value)
        {
            _dcb.SetDcbFlag(1, value != Parity.None ? 1 : 0);
            _dcb.Parity = (byte)value;
        }

        private Parity GetDcbParity()
        {
            return (Parity)_dcb.Parity;
        }

        /// <summary>
        /// Narrowed to a byte, with no range check in this class. Example: 8 is stored as 8.
        /// </summary>
        private void SetDcbDataBits(int value)
        {
            _dcb.ByteSize = (byte)value;
        }

        private int GetDcbDataBits()
        {
            return _dcb.ByteSize;
        }

        /// <summary>
        /// StopBits.None, or any value not listed, leaves the cached setting unchanged.
        /// GetDcbStopBits likewise reports One for any stored value it does not recognise.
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
        /// Writes the same value to flags 4 and 3. The getter reads back only flag 4.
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

        /// <summary>
        /// Flag 12 is 0 when RTS is off. When RTS is on, it is 2 if XEnable is already set in the
        /// cache, otherwise 1. Because it reads the cached XEnable, the result depends on call
        /// order, which SetDcbXEnabled corrects.
        /// </summary>
        private void SetDcbRtsEnabled(bool value)
        {
            _dcb.SetDcbFlag(12, value ? (GetDcbXEnabled() ? 2 : 1) : 0);
            _dcb.SetDcbFlag(2, value ? 1 : 0);
        }

        private bool GetDcbRtsEnabled()
        {
            return _dcb.GetDcbFlag(12) != 0;
        }

        /// <summary>
        /// Sets flags 9 and 8 together. If RTS is on (flag 12 non-zero), it rewrites flag 12 to 2
        /// or 1 to match, giving the value SetDcbRtsEnabled would have chosen.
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
        /// Asks FormatMessage for the system text of the error and grows the buffer fourfold while
        /// it reports error 122, an insufficient buffer. The capacities tried are 256, 1024, 4096,
        /// 16384 and 65536. The next one, 262144, passes the 0x1_0400 limit and ends the loop with
        /// "Unknown error."; any other failure gives that text at once. Example result: "Error
        /// calling ReadFile(). Error 0x00000079." followed by the trimmed system text.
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
        /// The handle is closed only if it is still open, and is set to null so that repeated
        /// Dispose calls do nothing. The read and write events are disposed with it.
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
            // The null-conditional calls cover a constructor that threw before the events were
            // created.
            _readEvent?.Dispose();
            _writeEvent?.Dispose();
            base.Dispose(disposing);
        }
    }
}
