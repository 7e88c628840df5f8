/*
 * Exercises both serial stream classes against the socat null-modem pair that the collection
 * fixture shares, so these tests run one after another and each opens and disposes its own ports.
 * Five cases are theories that run once with each class on the port under test; where a test needs
 * the far end, it opens that end with the other class, and the send-and-receive fact pairs the two
 * classes itself. Open passes each argument through in the constructor's order with the write
 * timeout fixed at 1000 ms, and ReadAll gathers partial reads up to a deadline.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Valtatia.Serial.Tests
{
    /// <summary>
    /// One test a job, each through both classes: one end of the null modem is opened with one
    /// class and the other end with the other.
    /// </summary>
    [Collection("null modem")]
    public class SerialStreamTests
    {
        private readonly NullModem _modem;

        public SerialStreamTests(NullModem modem)
        {
            _modem = modem;
        }

        private static SerialStream Open(bool async, string port, int readTimeout = 1000, int baudRate = 9600, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One, bool dtrEnable = false, bool rtsEnable = false, bool xEnable = false)
        {
            return async
                ? new SerialAsyncNative(port, baudRate, parity, dataBits, stopBits, readTimeout, 1000, dtrEnable, rtsEnable, xEnable)
                : new SerialSync(port, baudRate, parity, dataBits, stopBits, readTimeout, 1000, dtrEnable, rtsEnable, xEnable);
        }

        // Reads until count bytes came or ten seconds passed.
        private static byte[] ReadAll(Stream stream, int count)
        {
            var buffer = new byte[count];
            int received = 0;
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // A read that times out returns 0 and the loop just tries again, so the deadline is
            // what ends it when fewer bytes come, and the shorter result then fails the caller's
            // equality check.
            while (received < count && DateTime.UtcNow < deadline)
            {
                received += stream.Read(buffer, received, count - received);
            }
            return buffer.Take(received).ToArray();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OpenReportsSettingsAndMissingPortThrows(bool async)
        {
            // Every value here differs from Open's defaults, so a getter that only gave back the
            // default would fail.
            using (var port = Open(async, _modem.Com1, 100, 19200, Parity.Even, 7, StopBits.Two, true, true, true))
            {
                Assert.True(port.CanRead && port.CanWrite);
                Assert.Equal(19200, port.BaudRate);
                Assert.Equal(Parity.Even, port.Parity);
                Assert.Equal(7, port.DataBits);
                Assert.Equal(StopBits.Two, port.StopBits);
                Assert.True(port.DtrEnable && port.RtsEnable && port.XEnable);
            }

            // A baud rate above the port's maximum throws, and leaves the port free to open.
            Assert.Throws<ArgumentOutOfRangeException>(() => Open(async, _modem.Com1, baudRate: int.MaxValue));
            Open(async, _modem.Com1).Dispose();

            // No COM9 exists in this setup, so CreateFile fails; the asserts pin the message
            // format: the function name, the code as eight hex digits, then system text rather
            // than the fallback.
            var error = Assert.Throws<Win32Exception>(() => Open(async, "COM9"));
            Assert.Equal(2, error.NativeErrorCode);
            Assert.StartsWith("Error calling CreateFile(). Error 0x00000002. ", error.Message);
            Assert.DoesNotContain("Unknown error.", error.Message);
        }

        [Fact]
        public async Task SendAndReceiveArriveWholeAndInOrder()
        {
            // 600 bytes counting 0 to 255 and wrapping, so a dropped, doubled or reordered byte
            // changes the comparison.
            var data = Enumerable.Range(0, 600).Select(i => (byte)i).ToArray();
            // The sync end reads with a 100 ms timeout and the async end with -1, so ReadAll on
            // the async end blocks until bytes arrive instead of looping on zero-byte reads.
            using (var sync = Open(false, _modem.Com1, 100))
            using (var async = Open(true, _modem.Com2, -1))
            {
                sync.Write(data, 0, data.Length);
                Assert.Equal(data, ReadAll(async, data.Length));
                async.Write(data, 0, data.Length);
                Assert.Equal(data, ReadAll(sync, data.Length));

                // A read that waits on SerialAsyncNative does not hold up a write from it.
                var started = new ManualResetEventSlim();
                // LongRunning gives the blocking read a thread of its own, and the signal plus the
                // 200 ms sleep make it likely the read is already waiting when the write starts.
                var read = Task.Factory.StartNew(() =>
                {
                    started.Set();
                    return async.Read(new byte[1], 0, 1);
                }, TaskCreationOptions.LongRunning);
                started.Wait();
                Thread.Sleep(200);
                var write = Task.Run(() => async.Write(data, 0, 1));
                // The result is only recorded here and asserted at the end, after the sync write
                // has released the -1 read, so a failing check cannot leave that read blocked.
                var written = await Task.WhenAny(write, Task.Delay(2000)) == write;
                sync.Write(data, 0, 1);
                Assert.Equal(1, await read);
                await write;
                Assert.Equal(data.Take(1), ReadAll(sync, 1));
                Assert.True(written);

                // An XOFF from the other end stops the output, so a write times out and does not
                // go round for ever.
                async.XEnable = true;
                sync.Write(new byte[] { 0x13 }, 0, 1);
                // The sleep lets the XOFF reach the async end before its write starts.
                Thread.Sleep(200);
                var stopped = Task.Run(() => async.Write(data, 0, 1));
                SpinWait.SpinUntil(() => stopped.IsCompleted, 5000);
                // The spin above waits up to five seconds, past the one-second write timeout, so
                // the write has already failed before this XON lets output resume.
                sync.Write(new byte[] { 0x11 }, 0, 1);
                await Assert.ThrowsAsync<TimeoutException>(() => stopped);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ReadTimeoutsReturnZeroOrWaitForTheFirstByte(bool async)
        {
            var buffer = new byte[8];
            // The other end stays open across all three reads and is the only writer, and it sends
            // nothing until the last case.
            using (var other = Open(!async, _modem.Com2))
            {
                using (var port = Open(async, _modem.Com1, 0))
                {
                    // A timeout of 0 returns at once with 0 bytes when nothing is waiting.
                    Assert.Equal(0, port.Read(buffer, 0, buffer.Length));
                }
                using (var port = Open(async, _modem.Com1, 100))
                {
                    Assert.Equal(0, port.Read(buffer, 0, buffer.Length));
                }
                using (var port = Open(async, _modem.Com1, -1))
                {
                    // The read runs on a thread of its own, and the byte goes out once it began.
                    var started = new ManualResetEventSlim();
                    var read = Task.Factory.StartNew(() =>
                    {
                        started.Set();
                        return port.Read(buffer, 0, buffer.Length);
                    }, TaskCreationOptions.LongRunning);
                    started.Wait();
                    Thread.Sleep(200);
                    // With a timeout of -1 and nothing sent, the read must still be pending after
                    // 200 ms.
                    Assert.False(read.IsCompleted);
                    other.Write(new byte[] { 42 }, 0, 1);
                    // The read returns 1 although the buffer holds 8: it comes back with the first
                    // byte instead of waiting for the buffer to fill.
                    Assert.Equal(1, await read);
                    Assert.Equal(42, buffer[0]);
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SettingsChangeWhileOpenAndRefusedValuesKeepTheOld(bool async)
        {
            using (var port = Open(async, _modem.Com1))
            {
                port.BaudRate = 115200;
                port.Parity = Parity.Mark;
                port.DataBits = 7;
                // Each new value differs from the open settings, so the asserts below see a real
                // change.
                port.StopBits = StopBits.OnePointFive;
                port.DtrEnable = true;
                Assert.Equal(115200, port.BaudRate);
                Assert.Equal(Parity.Mark, port.Parity);
                Assert.Equal(7, port.DataBits);
                Assert.Equal(StopBits.OnePointFive, port.StopBits);
                Assert.True(port.DtrEnable);

                // RTS and XON/XOFF share flag 12, so each order must leave both as set.
                port.RtsEnable = true;
                port.XEnable = true;
                Assert.True(port.RtsEnable && port.XEnable);
                port.RtsEnable = false;
                Assert.False(port.RtsEnable);
                Assert.True(port.XEnable);
                port.XEnable = false;
                port.RtsEnable = true;
                port.XEnable = true;
                Assert.True(port.RtsEnable && port.XEnable);

                // int.MaxValue is refused as out of range, 12345 with a native error, and the
                // following asserts show the earlier baud rate and data bits were kept.
                Assert.Throws<ArgumentOutOfRangeException>(() => port.BaudRate = int.MaxValue);
                var error = Assert.Throws<Win32Exception>(() => port.BaudRate = 12345);
                Assert.Equal(87, error.NativeErrorCode);
                Assert.Equal(115200, port.BaudRate);
                Assert.Throws<Win32Exception>(() => port.DataBits = 9);
                Assert.Equal(7, port.DataBits);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void QueueCountsReportWaitingBytes(bool async)
        {
            using (var other = Open(!async, _modem.Com2))
            using (var port = Open(async, _modem.Com1))
            {
                other.Write(new byte[10], 0, 10);
                // The spin gives the bytes up to ten seconds to cross socat; the assert after it
                // fails if ten never showed.
                SpinWait.SpinUntil(() => port.BytesToRead == 10, 10000);
                Assert.Equal(10, port.BytesToRead);
                Assert.Equal(10, ReadAll(port, 10).Length);
                port.Write(new byte[10], 0, 10);
                // After Flush the test expects the output queue to count zero.
                port.Flush();
                Assert.Equal(0, port.BytesToWrite);
                Assert.Equal(10, ReadAll(other, 10).Length);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DisposeClosesAndSeekMembersAreNotSupported(bool async)
        {
            var port = Open(async, _modem.Com1);
            // The seek and length members throw as for any non-seekable stream.
            Assert.Throws<NotSupportedException>(() => port.Seek(0, SeekOrigin.Begin));
            Assert.Throws<NotSupportedException>(() => port.Length);
            Assert.Throws<NotSupportedException>(() => port.Position);
            Assert.Throws<NotSupportedException>(() => port.Position = 0);
            Assert.Throws<NotSupportedException>(() => port.SetLength(0));
            port.Flush();
            port.Dispose();
            // A second Dispose must not throw; after it the port reports neither read nor write,
            // and Flush throws ObjectDisposedException.
            port.Dispose();
            Assert.False(port.CanRead);
            Assert.False(port.CanWrite);
            Assert.Throws<ObjectDisposedException>(() => port.Flush());
        }
    }
}
