using System.IO;
using System.IO.Ports;

namespace Valtatia.Serial
{
    /// <summary>
    /// A stream over a serial port, with the port settings that can change while it is open and
    /// the counts of its two queues.
    /// </summary>
    public abstract class SerialStream : Stream
    {
        public abstract int BaudRate { get; set; }

        public abstract Parity Parity { get; set; }

        public abstract int DataBits { get; set; }

        public abstract StopBits StopBits { get; set; }

        public abstract bool DtrEnable { get; set; }

        public abstract bool RtsEnable { get; set; }

        public abstract bool XEnable { get; set; }

        public abstract int BytesToRead { get; }

        public abstract int BytesToWrite { get; }
    }
}
