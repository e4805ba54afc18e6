/*
 * Runs the shared Port_test checks against Comm_port_FTDI, whose devices come from
 * PELREBEX_FTDI_DEVICES as the FTDI stub reads it. The tests fix how the port is named, what
 * happens with no device, that frames arriving in one read are each raised, and that sending uses
 * a 63 prefix with no checksum.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Pelrebex.Comm.Tests
{
    public sealed class Comm_port_FTDI_Tests : Port_test<Comm_port_FTDI>
    {
        public Comm_port_FTDI_Tests() : base(new Comm_port_FTDI(Comm_baud_rate_t.bps_19200))
        {
            Environment.SetEnvironmentVariable("PELREBEX_FTDI_DEVICES", terminal.Adapter_end);
        }

        [Fact]
        public void Open_takes_the_first_device_and_names_its_port_with_a_space_after_three_characters()
        {
            Assert.True(Open());

            // Insert(3, " ") puts a space after the third character, so an end named COM5 would be
            // expected as COM 5.
            Assert.Equal(new[] { "Adapter plugged-in and ON (" + terminal.Adapter_end.Insert(3, " ") + ")" }, statuses);
        }

        [Fact]
        public void Open_without_a_device_reports_the_adapter_plugged_out()
        {
            // Null removes the variable, so the stub lists no device.
            Environment.SetEnvironmentVariable("PELREBEX_FTDI_DEVICES", null);

            Assert.False(Open());

            Assert.Equal(new[] { "Adapter plugged-out " }, statuses);
        }

        [Fact]
        public void Frames_in_one_read_each_raise_their_payload()
        {
            Open();

            // Both frames check: 0x66 as in the COM tests, and 34 + 1 + 0 = 35.
            terminal.Write(85, 32, 0x34, 0x12, 0x66, 85, 34, 1, 0, 35);

            Assert.Equal(new byte[] { 32, 0x34, 0x12 }, Next_payload());
            Assert.Equal(new byte[] { 34, 1, 0 }, Next_payload());
            Assert_no_more_payloads();
        }

        [Fact]
        public void Send_data_writes_63_and_the_data_without_a_checksum()
        {
            Open();

            port.Send_data(new List<byte> { 16, 128, 128 });
            port.Send_data(new List<byte> { 6, 0, 0 });

            Assert.Equal(new byte[] { 63, 16, 128, 128, 63, 6, 0, 0 }, terminal.Read(8));
        }
    }
}
