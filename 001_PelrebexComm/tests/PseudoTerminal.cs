using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Pelrebex.Comm;
using Xunit;

// The stand-ins' settings are process-wide environment variables, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelrebex.Comm.Tests
{
    /// <summary>
    /// A pseudo-terminal pair made by socat: the library opens Adapter_end, the test plays the
    /// board on the other end.
    /// </summary>
    public sealed class PseudoTerminal : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("pelrebex").FullName;
        private readonly Process socat;
        private readonly SerialPort board;

        public string Adapter_end => Path.Combine(folder, "adapter");

        public PseudoTerminal()
        {
            string board_end = Path.Combine(folder, "board");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={Adapter_end} pty,raw,echo=0,link={board_end}");
            Stopwatch waited = Stopwatch.StartNew();
            while (!(File.Exists(Adapter_end) && File.Exists(board_end)) && waited.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            board = new SerialPort(board_end, 115200) { ReadTimeout = 3000 };
            board.Open();
        }

        public void Write(params byte[] bytes)
        {
            board.Write(bytes, 0, bytes.Length);
            Thread.Sleep(200);
        }

        public byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            for (int read = 0; read < count;)
                read += board.Read(bytes, read, count - read);
            return bytes;
        }

        public void Dispose()
        {
            board.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// A port on a fresh pseudo-terminal, with the statuses and payloads it raises.
    /// </summary>
    public abstract class Port_test<T> : IDisposable where T : Comm_port
    {
        protected readonly PseudoTerminal terminal = new PseudoTerminal();
        protected readonly T port;
        protected readonly List<string> statuses = new List<string>();
        private readonly BlockingCollection<byte[]> payloads = new BlockingCollection<byte[]>();

        protected Port_test(T port)
        {
            this.port = port;
            port.Adapter_status_changed += (sender, e) => statuses.Add(port.Adapter_status);
            port.Receive_data += payloads.Add;
        }

        /// <summary>
        /// Opened outside xunit's synchronisation context, where the reading loop's
        /// BackgroundWorker would count as the test's pending work until the port closes.
        /// </summary>
        protected bool Open()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            return port.Open();
        }

        protected byte[] Next_payload()
        {
            Assert.True(payloads.TryTake(out byte[] payload, 3000), "no payload received");
            return payload;
        }

        protected void Assert_no_more_payloads()
        {
            Thread.Sleep(300);
            Assert.Empty(payloads.Select(payload => string.Join(" ", payload)));
        }

        public void Dispose()
        {
            port.Dispose();
            terminal.Dispose();
        }
    }
}
