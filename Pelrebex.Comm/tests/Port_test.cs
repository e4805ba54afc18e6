using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace Pelrebex.Comm.Tests
{
    /// <summary>
    /// A port on a fresh pseudo-terminal, with the statuses and payloads it raises, and the tests
    /// that both ports pass alike.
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

        [Fact]
        public void Close_stops_receiving_and_reports_the_adapter_off()
        {
            Open();

            port.Close();
            terminal.Write(85, 1, 2, 3, 6);

            Assert.False(port.Adapter_operational);
            Assert.Equal("Adapter plugged-in and OFF", statuses[statuses.Count - 1]);
            Assert_no_more_payloads();
        }

        [Fact]
        public void Dispose_on_a_window_thread_lets_the_reading_loop_end_there()
        {
            Window_context window = new Window_context();
            SynchronizationContext.SetSynchronizationContext(window);
            port.Open();

            port.Dispose();
            window.Run_posted();

            Assert.Equal("Adapter plugged-in and OFF", statuses[statuses.Count - 1]);
        }

        public void Dispose()
        {
            port.Dispose();
            terminal.Dispose();
        }
    }

    /// <summary>
    /// A window thread's context: what is posted to it waits until the thread is free, here until
    /// Run_posted.
    /// </summary>
    public sealed class Window_context : SynchronizationContext
    {
        private readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();

        public override void Post(SendOrPostCallback callback, object state)
        {
            posted.Enqueue(() => callback(state));
        }

        public void Run_posted()
        {
            while (posted.TryDequeue(out Action action))
                action();
        }
    }
}
