using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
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
}
