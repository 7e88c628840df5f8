using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Valtatia.Serial.Tests
{
    /// <summary>
    /// The device for the tests: a virtual null-modem cable from socat, whose two ends are the
    /// links COM1 and COM2 in a temporary folder.
    /// </summary>
    public sealed class NullModem : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("valtatia-serial-").FullName;
        private readonly Process _socat;

        public string Com1 => Path.Combine(_folder, "COM1");
        public string Com2 => Path.Combine(_folder, "COM2");

        public NullModem()
        {
            _socat = Process.Start("socat", $"pty,rawer,link={Com1} pty,rawer,link={Com2}");
            // Waits at most ten seconds for socat to make both links.
            if (!SpinWait.SpinUntil(() => File.Exists(Com1) && File.Exists(Com2), 10000))
            {
                Dispose();
                throw new InvalidOperationException("socat made no null-modem pair");
            }
        }

        public void Dispose()
        {
            _socat.Kill();
            _socat.WaitForExit();
            _socat.Dispose();
            Directory.Delete(_folder, true);
        }
    }

    [CollectionDefinition("null modem")]
    public class NullModemCollection : ICollectionFixture<NullModem>
    {
    }
}
