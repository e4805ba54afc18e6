/*
 * Exercises Comm_port_COM through the Port_test base against a pseudo-terminal: each test opens
 * the port, writes raw bytes from the terminal side, and checks the payloads raised, the bytes
 * sent and the adapter status strings. The frames used here are a start byte 85, three data bytes
 * and a checksum equal to their sum modulo 256. The port is found from device captions in
 * PELREBEX_PNP_CAPTIONS, one per line, and the expected status names the end given in brackets
 * after a JLink CDC UART Port caption. Because that variable is process-wide, the constructor
 * resets it before any test overrides it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Pelrebex.Comm.Tests
{
    public sealed class Comm_port_COM_Tests : Port_test<Comm_port_COM>
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the captions are reset before each one;
        /// the non-JLink first line makes the search pass over a caption that does not match.
        /// </summary>
        public Comm_port_COM_Tests() : base(new Comm_port_COM(Comm_baud_rate_t.bps_19200))
        {
            Environment.SetEnvironmentVariable("PELREBEX_PNP_CAPTIONS",
                "USB Input Device\nJLink CDC UART Port (" + terminal.Adapter_end + ")");
        }

        [Fact]
        public void Open_finds_the_JLink_port_and_reports_it_on()
        {
            Assert.True(Open());

            Assert.Equal(new[] { "Adapter plugged-in and ON (" + terminal.Adapter_end + ")" }, statuses);
        }

        [Fact]
        public void Open_without_a_JLink_caption_reports_the_adapter_plugged_out()
        {
            // A JLink caption without the CDC UART Port text does not count, so Open fails even
            // though a port is named; the trailing space in the expected status is part of the
            // checked string.
            Environment.SetEnvironmentVariable("PELREBEX_PNP_CAPTIONS", "USB Input Device\nJLink OB (COM3)");

            Assert.False(Open());

            Assert.Equal(new[] { "Adapter plugged-out " }, statuses);
        }

        [Fact]
        public void A_frame_raises_its_payload_once()
        {
            Open();

            // Checksum traced: 32 + 0x34 + 0x12 = 32 + 52 + 18 = 102 = 0x66, so the frame is valid
            // and only the three middle bytes come out.
            terminal.Write(85, 32, 0x34, 0x12, 0x66);

            Assert.Equal(new byte[] { 32, 0x34, 0x12 }, Next_payload());
            Assert_no_more_payloads();
        }

        [Fact]
        public void A_frame_split_across_two_reads_is_joined()
        {
            Open();

            // The first five bytes form a valid frame (1 + 2 + 3 = 6); the trailing 85, 32 must
            // wait for the next write to complete it with 0x34, 0x12 and checksum 0x66, after
            // which 0, 0 are noise.
            terminal.Write(85, 1, 2, 3, 6, 85, 32);
            // DataReceived waits for five bytes, so the rest comes with two more.
            terminal.Write(0x34, 0x12, 0x66, 0, 0);
            // The kept tail starts at its first 85, though a second 85 follows it.
            terminal.Write(85, 1, 2, 3, 6, 85, 85, 1, 2);
            // This completes the tail 85, 85, 1, 2 as data 85, 1, 2 with checksum 85 + 1 + 2 = 88,
            // so a byte equal to the start value can also be data; the four zeros after it raise
            // nothing.
            terminal.Write(88, 0, 0, 0, 0);

            Assert.Equal(new byte[] { 1, 2, 3 }, Next_payload());
            Assert.Equal(new byte[] { 32, 0x34, 0x12 }, Next_payload());
            Assert.Equal(new byte[] { 1, 2, 3 }, Next_payload());
            Assert.Equal(new byte[] { 85, 1, 2 }, Next_payload());
            Assert_no_more_payloads();
        }

        [Fact]
        public void Noise_and_a_bad_checksum_are_skipped_and_the_scan_resyncs_at_the_next_start_byte()
        {
            Open();

            // Trace: 7, 9 come before any start byte; 85, 1, 2, 3, 7 fails because 1 + 2 + 3 = 6;
            // scanning resumes at the next 85 and finds 4, 5, 6 with 15, then 37, 1, 2 with 40.
            terminal.Write(7, 9, 85, 1, 2, 3, 7, 85, 4, 5, 6, 15, 85, 37, 1, 2, 40);

            Assert.Equal(new byte[] { 4, 5, 6 }, Next_payload());
            Assert.Equal(new byte[] { 37, 1, 2 }, Next_payload());
            Assert_no_more_payloads();
        }

        [Fact]
        public void The_checksum_wraps_at_256_both_ways()
        {
            Open();

            // 0x90 + 0x80 + 0x05 = 277, which wraps to 21 = 0x15 in a byte, both for the checksum
            // sent and for the one checked on receipt.
            port.Send_data(new List<byte> { 0x90, 0x80, 0x05 });
            terminal.Write(85, 0x90, 0x80, 0x05, 0x15);

            Assert.Equal(new byte[] { 85, 0x90, 0x80, 0x05, 0x15 }, terminal.Read(5));
            Assert.Equal(new byte[] { 0x90, 0x80, 0x05 }, Next_payload());
        }

        [Fact]
        public void Send_data_writes_the_start_byte_the_data_and_their_sum()
        {
            Open();

            // 128 + 0 + 0 = 128, so here the checksum equals the first data byte.
            port.Send_data(new List<byte> { 128, 0, 0 });

            Assert.Equal(new byte[] { 85, 128, 0, 0, 128 }, terminal.Read(5));
        }

        [Fact]
        public void Changing_the_baud_rate_of_an_open_port_reopens_it()
        {
            Open();

            port.Baud_rate = Comm_baud_rate_t.bps_9600;
            // The pause lets the old reading worker end before bytes arrive, so if its end closed
            // the reopened port, the payload below would be missing.
            Thread.Sleep(1500);
            terminal.Write(85, 1, 2, 3, 6);

            string on = "Adapter plugged-in and ON (" + terminal.Adapter_end + ")";
            Assert.Equal(Comm_baud_rate_t.bps_9600, port.Baud_rate);
            // The worker's end must not close the reopened port a second time.
            Assert.Equal(new[] { on, "Adapter plugged-in and OFF", on }, statuses);
            // Adapter_status must match the last status raised, the ON of the reopened port.
            Assert.Equal(on, port.Adapter_status);
            Assert.Equal(new byte[] { 1, 2, 3 }, Next_payload());
        }

        [Fact]
        public void Changing_the_baud_rate_of_an_open_port_on_a_window_thread_keeps_it_reading()
        {
            Window_context window = new Window_context();
            // From here the test thread's current context is the window one, so work the port
            // posts to it waits until Run_posted; the expected statuses match the threaded test,
            // so that delay must not change the outcome.
            SynchronizationContext.SetSynchronizationContext(window);
            port.Open();

            port.Baud_rate = Comm_baud_rate_t.bps_9600;
            // The old loop's end reaches the window only after the port has been reopened.
            window.Run_posted();
            terminal.Write(85, 1, 2, 3, 6);

            string on = "Adapter plugged-in and ON (" + terminal.Adapter_end + ")";
            Assert.Equal(new[] { on, "Adapter plugged-in and OFF", on }, statuses);
            Assert.Equal(new byte[] { 1, 2, 3 }, Next_payload());
        }

        [Fact]
        public void Open_after_the_adapter_comes_back_on_another_port_opens_that_port()
        {
            Open();
            port.Close();

            using (PseudoTerminal replugged = new PseudoTerminal())
            {
                // The captions now name only the new terminal, so the one port Open can find is
                // the replugged one; the using block disposes it when the test ends.
                Environment.SetEnvironmentVariable("PELREBEX_PNP_CAPTIONS", "JLink CDC UART Port (" + replugged.Adapter_end + ")");
                Assert.True(Open());
                replugged.Write(85, 1, 2, 3, 6);

                // The status must name the new end, not the one from the first Open.
                Assert.Equal("Adapter plugged-in and ON (" + replugged.Adapter_end + ")", port.Adapter_status);
                Assert.Equal(new byte[] { 1, 2, 3 }, Next_payload());
            }
        }
    }
}
