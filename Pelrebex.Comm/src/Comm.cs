/*
 * Shared types for the serial links: baud rates in bits per second, the adapter kind, and
 * callbacks for received and sent data.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using FTD2XX_NET;

namespace Pelrebex.Comm
{
    public enum Comm_baud_rate_t
    {
        bps_19200 = 19200,
        bps_14400 = 14400,
        bps_9600 = 9600,
        bps_4800 = 4800,
        bps_2400 = 2400,
        bps_1200 = 1200,
        bps_600 = 600,
        bps_300 = 300
    }

    public enum Comm_type_t { FTDI, COM }

    /// <summary>
    /// Called by Receive_data with one 3-byte payload per frame.
    /// </summary>
    public delegate void msg_received_event_handler(byte[] data);

    public delegate void msg_send_event_handler(List<byte> data);




}
