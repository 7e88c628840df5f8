using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Text;
using Valtatia.Serial;

namespace Echo
{
    /// <summary>
    /// Usage: Echo PORT TEXT [async]. Writes TEXT to PORT and prints what comes back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Echo PORT TEXT [async]");
                return 2;
            }
            SerialStream port;
            try
            {
                // 9600 baud, no parity, 8 data bits, one stop bit, 1000 ms read and write timeouts.
                port = args.Length > 2 && args[2] == "async"
                    ? (SerialStream)new SerialAsyncNative(args[0], 9600, Parity.None, 8, StopBits.One, 1000, 1000, false, false, false)
                    : new SerialSync(args[0], 9600, Parity.None, 8, StopBits.One, 1000, 1000, false, false, false);
            }
            catch (Win32Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            using (port)
            {
                var text = Encoding.UTF8.GetBytes(args[1]);
                port.Write(text, 0, text.Length);
                // Reads until as many bytes came back as were sent, or a read times out with 0.
                var reply = new byte[text.Length];
                int received = 0, read;
                while (received < reply.Length && (read = port.Read(reply, received, reply.Length - received)) > 0)
                {
                    received += read;
                }
                Console.WriteLine(Encoding.UTF8.GetString(reply, 0, received));
            }
            return 0;
        }
    }
}
