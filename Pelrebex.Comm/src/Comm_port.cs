/*
 * Runs a serial link to a device over an FTDI adapter or a COM port and turns its byte stream into
 * 3-byte messages. Open checks for the adapter, connects it and starts a background worker that
 * waits on data_reading_event. The FTDI driver or the SerialPort receive handler sets that event,
 * and the worker then calls Data_read, which hands the bytes to Data_check. There they are joined
 * to any unfinished tail from the last read, HandleData finds 5-byte frames (85, three payload
 * bytes, their byte sum), and HandlePackages raises Receive_data once per payload. Close cancels
 * and wakes the worker, then disconnects, and I/O errors reach Close through Comm_error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using FTD2XX_NET;

namespace Pelrebex.Comm
{
    /// <summary>
    /// Base for both adapters. Subclasses supply the presence check, connect, disconnect, reading
    /// and worker-completed handler, and must set data_reading_event when bytes arrive, because the
    /// reading loop runs only when it is signalled.
    /// </summary>
    public abstract class Comm_port : IDisposable
    {
        #region Variables



        protected byte data_CRC;

        protected byte[] data_rx = new byte[8];
        protected ushort data_idx = 65535;

        /// <summary>
        /// Tail of the last read that began with 85 but was too short for a 5-byte frame. It holds
        /// at most 4 bytes and Data_check puts it in front of the next read.
        /// </summary>
        private byte[] leftover = new byte[0];
        private byte[] leftoverTEST = new byte[0];
        private byte[] leftoverTEST2 = new byte[0];
        private bool init = true;
        private int[] comp1 = new int[10000];
        private int[] comp2 = new int[10000];
        private int[] inputLog = new int[10000];
        private bool _test = false;
        private int _counter = 0;
        private long lastTime = 0;
        private double pt1 = 0;
        private double pt2 = 0;
        private int pt3 = 0;
        private double pt4 = 0;
        private long _startTest;
        private double duration1 = 0;
        private double duration2 = 0;
        private double duration3 = 0;
        /// <summary>
        /// Auto-reset, so each Set lets the reading loop run Data_read once. Several Sets before
        /// the loop waits merge into one wake-up, which Data_read covers because it takes every
        /// byte waiting at that moment.
        /// </summary>
        protected AutoResetEvent data_reading_event = new AutoResetEvent(false);
        private BackgroundWorker data_reading_BW = new BackgroundWorker();

        #endregion

        #region Properties

        public Comm_baud_rate_t Baud_rate
        {
            get { return _baud_rate; }
            set
            {
                if (_baud_rate != value)
                {
                    // Captured before Close, which clears Adapter_operational.
                    bool was_open = Adapter_operational;
                    if (was_open) Close();
                    _baud_rate = value;
                    if (was_open) Open();
                }
            }
        }

        protected Comm_baud_rate_t _baud_rate;

        #endregion

        #region Constructor and destructor

        public Comm_port()
        {
            // The field starts at 0, which differs from 19200, so the setter stores the value.
            // Adapter_operational is still false here, so no Close or Open runs.
            Baud_rate = Comm_baud_rate_t.bps_19200;

            Adapter_plugged = false;
            Adapter_operational = false;

            data_reading_BW.WorkerSupportsCancellation = true;
            data_reading_BW.RunWorkerCompleted += Data_reading_stop;
            data_reading_BW.DoWork += Data_reading_loop;
        }

        public Comm_port(Comm_baud_rate_t baud_rate) : this()
        {
            // Runs after the parameterless constructor has set 19200, so this value replaces it.
            Baud_rate = baud_rate;
        }

        ~Comm_port()
        {
            // Finalizer path: Close still releases the connection, but Dispose(false) leaves the
            // event and worker undisposed.
            Dispose(false);
        }

        #endregion

        public abstract string Comm_port_name { get; protected set; }

        #region Adapter Open and Close

        /// <summary>
        /// Open Comm Port.
        /// </summary>
        /// <returns></returns>
        public virtual bool Open()
        {
            // Open returns true only when the reading loop was started here. It returns false if
            // no adapter was found or Connect failed. It also returns false while the old worker
            // is still busy, in which case Data_reading_stop starts the loop later.
            bool start_data_reading_loop = false;

            Adapter_plugged = Adapter_presence_check();
            if (!Adapter_plugged)
            {
                // No adapter, so any handle left from an earlier connection is released.
                Disconnect();
            }
            else
            {
                if (Connect())
                {
                    lastTime = Stopwatch.GetTimestamp();

                    start_data_reading_loop = Data_reading_loop_start();
                }
            }

            // Raised on every Open, whether it succeeded or not, so listeners can read
            // Adapter_status again.
            adapter_status_changed_event?.Invoke(this, EventArgs.Empty);

            if (_test == true)
                return true;

            return start_data_reading_loop;
        }

        public virtual void Close()
        {
            // Cleared first so Data_reading_stop, which runs when the worker exits, does not
            // restart the loop.
            Adapter_operational = false;
            data_reading_BW.CancelAsync();
            // Wakes the worker from WaitOne so it sees the cancellation and returns. Without this
            // it would stay blocked until more data arrived.
            data_reading_event.Set();



            // Blocks the calling thread for one second before the handle is closed. This also
            // happens when Close is reached through Comm_error on the worker thread.
            Thread.Sleep(1000);
            Disconnect();

            // Checked again after disconnecting, so Adapter_plugged and Adapter_status can tell a
            // removed adapter from one that was only closed.
            Adapter_plugged = Adapter_presence_check();

            adapter_status_changed_event?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reached from the subclasses' catch blocks. The message is not used, and every error ends
        /// the session through Close.
        /// </summary>
        protected void Comm_error(string error_msg)
        {
            Close();
        }

        #endregion

        #region Independent Reading Loop

        protected bool Data_reading_loop_start()
        {
            // Set before the busy check so that, if the old worker is still finishing,
            // Data_reading_stop sees true and starts the loop when the worker completes.
            Adapter_operational = true;

            if (!data_reading_BW.IsBusy)
            {
                data_reading_BW.RunWorkerAsync();
                return true;
            }
            return false;
        }

        private void Data_reading_loop(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                // Blocks until a subclass signals received bytes or Close signals shutdown. The
                // cancellation check must come after the wait, because Close wakes the loop only
                // through this event.
                data_reading_event.WaitOne();
                if (data_reading_BW.CancellationPending)
                    return;

                // Runs on the worker thread, so Receive_data handlers are called on that thread
                // too.
                Data_read();
            }
        }

        protected abstract void Data_reading_stop(object sender, RunWorkerCompletedEventArgs e);

        #endregion

        #region Data Manipulation and Storage
        /// <summary>
        /// Example: leftover {85, 10} and a read of {20, 30, 60} give the buffer {85, 10, 20, 30,
        /// 60}. Since 10+20+30 = 60, one payload {10, 20, 30} is raised.
        /// </summary>
        protected void Data_check(byte[] data_read_list)
        {
            if (leftover.Length != 0)
            {
                byte[] tempBuffer = new byte[data_read_list.Length + leftover.Length];
                Array.Copy(leftover, tempBuffer, leftover.Length);
                Array.Copy(data_read_list, 0, tempBuffer, leftover.Length, data_read_list.Length);
                byte[] ptr = HandleData(tempBuffer, tempBuffer.Length);

                // Cleared before HandlePackages, which sets it again only if this buffer also ends
                // in a partial frame.
                leftover = new byte[0];
                HandlePackages(ptr);
            }
            else
            {
                byte[] ptr = HandleData(data_read_list, data_read_list.Length);
                HandlePackages(ptr);

            }
        }
        private void HandlePackages(byte[] ptr)
        {
            // HandleData's layout: bytes 0 and 1 are the frame count, low byte first; byte 2 is
            // the tail length; bytes 3 to 6 hold the tail; payloads start at byte 7. For 2 frames,
            // end is 2*3+7 = 13, so i takes the values 7 and 10.
            uint end = (uint)(ptr[0] + ptr[1] * 256) * 3 + 7;
            for (int i = 7; i < end; i += 3)
            {
                byte[] packets = { ptr[i], ptr[i + 1], ptr[i + 2] };
                msg_received_event?.Invoke(packets);
            }
            // A tail length of 0 leaves leftover empty, as Data_check left it.
            if (ptr[2] != 0)
            {
                leftover = new byte[ptr[2]];
                for (int i = 0; i < ptr[2]; i++)
                {
                    leftover[i] = ptr[i + 3];
                }
            }
        }
        private void HandlePackages2(byte[] ptr, byte[] left)
        {
            uint end = (uint)(ptr[0] + ptr[1] * 256) * 3 + 7;
            for (int i = 7; i < end; i += 3)
            {
                byte j0 = ptr[i];
                byte j1 = ptr[i + 1];
                byte j2 = ptr[i + 2];
            }
            if (ptr[2] != 0)
            {
                left = new byte[ptr[2]];
                for (int i = 0; i < ptr[2]; i++)
                {
                    left[i] = ptr[i + 3];
                }
            }
        }
        private byte[] HandleDataTest(byte[] input, byte[] leftover, int length)
        {
            byte[] output = new byte[length + 7];
            int j;
            for (int i = 0; i < 7; i++) output[i] = 0;
            int counter = 7;
            int i2 = 0;

            byte[] leftovers = new byte[4];
            if (leftover != null)
            {
                for (j = 0; j < leftover.Length; j++)
                    leftovers[j] = leftover[j];
            }
            for (int i=i2;i<length; i++)
            {
                while (input[i] != 85)
                {
                    i++;
                    if (i >= length)
                        break;
                }
                if (i >= length)
                    break;
                if (i - 1 < length - 5)
                {
                    if ((byte)(input[i+1] + input[i + 2] + input[i + 3]) == input[i + 4])
                    {
                        i++;
                        output[counter++] = input[i++];
                        output[counter++] = input[i++];
                        output[counter++] = input[i];
                        if (output[0] == 255)
                        {
                            output[1]++;
                            output[0] = 0;
                        }
                        else
                        {
                            output[0]++;
                        }
                    }
                }
                else
                {
                    output[2] = (byte)(length - i);
                    for (int z = 0; z < length - i; z++)
                    {
                        output[z + 3] = input[z + i];
                    }
                }
            }
            return output;
        }
        /// <summary>
        /// Scans for 85, checks that the next three bytes sum modulo 256 to the fourth, and copies
        /// those three bytes to output. On a mismatch only the 85 is dropped and the scan resumes
        /// at the next byte, so a stray 85 does not hide a real frame after it. The output has
        /// length+7 bytes, enough for the header and every possible payload.
        /// </summary>
        private byte[] HandleData(byte[] input, int length)
        {
            byte[] output = new byte[length + 7];
            int j;
            for(int i=0;i<7;i++)
                output[i] = 0;
            int counter = 7;
            for (int i = 0; i < length; i++)
            {
                while (input[i] != 85)
                {
                    i++;
                    if (i >= length)
                        break;
                }
                if (i >= length)
                    break;
                // True while i+4 is still inside the input, so a whole frame fits. Example: with
                // length 7, an 85 at index 2 gives 1 < 2, a frame. An 85 at index 4 gives 3 < 2,
                // false, so bytes 4 to 6 become a 3-byte tail, and a tail never exceeds 4 bytes.
                if (i - 1 < length-5)
                {
                    // The cast wraps the int sum to a byte, so 200+100+0 = 300 is compared as 44.
                    if ((byte)(input[i + 1] + input[i + 2] + input[i + 3])==input[i + 4])
                    {
                        i++;
                        output[counter++] = input[i++];
                        output[counter++] = input[i++];
                        output[counter++] = input[i];
                        // A two-byte count, carried by hand from byte 0 into byte 1 every 256
                        // frames.
                        if (output[0] == 255)
                        {
                            output[1]++;
                            output[0] = 0;
                        }
                        else
                        {
                            output[0]++;
                        }
                    }
                }
                else
                {
                    //No room for a 5 byte packet, store the left over in index 2. The scan ends
                    //here, so a later 85 in the tail does not replace it with a shorter one.
                    output[2] = (byte)(length - i);
                    for (int z=0; z< length - i; z++)
                    {
                        output[z + 3] = input[z + i];
                    }
                    break;
                }
            }
                return output;
        }


        #endregion

        #region Data Transmission    
        public virtual void Send_data(List<byte> data)
        {            
        }

        /// <summary>
        /// Appends the byte-wrapped sum of every byte already in the list; for example, {200, 100}
        /// gets 44. An empty list gets 0.
        /// </summary>
        protected void Check_sum(ref List<byte> data)
        {
            byte sum = 0;
            for (int i = 0; i < data.Count(); i++)
            {
                sum += data[i];
            }
            data.Add(sum);
        }

        #endregion

        #region IDisposable Support

        bool disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Close runs on both paths, and the disposed flag turns repeated calls into no-ops. The
        /// event and the worker are disposed only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                Close();
                if (disposing)
                {
                    data_reading_event.Dispose();
                    data_reading_BW.Dispose();
                }
                disposed = true;
            }
        }

        #endregion

        #region InternalEvents

        #region msg_received

        private msg_received_event_handler msg_received_event;
        public event msg_received_event_handler Receive_data
        {
            add
            {
                msg_received_event_handler handler = msg_received_event;
                msg_received_event_handler assumed;

                // Lock-free subscribe: the combined delegate is swapped in only if the field still
                // holds the one it was built from. Otherwise the loop retries, so concurrent add
                // and remove calls do not lose handlers.
                do
                {
                    assumed = handler;
                    msg_received_event_handler desired = (msg_received_event_handler)Delegate.Combine(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref msg_received_event, desired, assumed);
                } while (handler != assumed);
            }
            remove
            {
                msg_received_event_handler handler = msg_received_event;
                msg_received_event_handler assumed;

                do
                {
                    assumed = handler;
                    msg_received_event_handler desired = (msg_received_event_handler)Delegate.Remove(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref msg_received_event, desired, assumed);
                } while (handler != assumed);
            }
        }

        #endregion

        #region adapter_status_changed
        private EventHandler adapter_status_changed_event;

        public event EventHandler Adapter_status_changed
        {
            add
            {
                EventHandler handler = adapter_status_changed_event;
                EventHandler assumed;

                // Same compare-and-swap loop as Receive_data, for status listeners.
                do
                {
                    assumed = handler;
                    EventHandler desired = (EventHandler)Delegate.Combine(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref adapter_status_changed_event, desired, assumed);
                } while (handler != assumed);
            }
            remove
            {
                EventHandler handler = adapter_status_changed_event;
                EventHandler assumed;

                do
                {
                    assumed = handler;
                    EventHandler desired = (EventHandler)Delegate.Remove(assumed, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref adapter_status_changed_event, desired, assumed);
                } while (handler != assumed);
            }
        }
        #endregion

        #endregion

        #region Adapter status

        public bool Adapter_plugged { get; private set; }

        public bool Adapter_operational
        {
            get;
            private set;
        }

        /// <summary>
        /// Example: plugged in and operational on COM5 gives "Adapter plugged-in and ON (COM5)".
        /// Unplugged gives "Adapter plugged-out " with a trailing space.
        /// </summary>
        public string Adapter_status
        {
            get
            {
                if (_test == true)
                    return "TESTMODE " + Comm_port_name;

                string status_string = (Adapter_plugged) ? "Adapter plugged-in " : "Adapter plugged-out ";
                if (Adapter_plugged)
                    status_string += (Adapter_operational) ? "and ON (" + Comm_port_name + ")" : "and OFF";
                return status_string;
            }
        }

        protected abstract bool Adapter_presence_check();

        /// <summary>
        /// Called on the worker thread each time data_reading_event is set. Both subclasses read
        /// every byte waiting and pass it to Data_check.
        /// </summary>
        protected abstract void Data_read();

        public abstract bool Connect();

        public abstract void Disconnect();

        #endregion

    }

    /// <summary>
    /// Uses the first device the FTDI driver lists. The driver itself sets data_reading_event when
    /// characters are received.
    /// </summary>
    public class Comm_port_FTDI : Comm_port
    {
        private FTDI FTDIDevice = new FTDI();

        private bool _test;

        public override string Comm_port_name
        {

            get
            {
                // Asks the driver for the COM name of the open device and inserts a space after
                // the third character, so "COM3" becomes "COM 3". The setter ignores assignments.
                FTDIDevice.GetCOMPort(out string comPort);

                return comPort.Insert(3, " ");
            }
            protected set
            {

            }
        }


        public Comm_port_FTDI() : base()
        {
        }

        public Comm_port_FTDI(Comm_baud_rate_t baud_rate) : base(baud_rate)
        {
        }


        public override bool Connect()
        {
            FTDI.FT_STATUS ftStatus;

            // Try to discover available FTDI devices and get the appropriate serial number
            UInt32 numDevices = 0;

            ftStatus = FTDIDevice.GetNumberOfDevices(ref numDevices);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return false;

            if (numDevices == 0)
                return false;

            FTDI.FT_DEVICE_INFO_NODE[] node_list = new FTDI.FT_DEVICE_INFO_NODE[numDevices];
            ftStatus = FTDIDevice.GetDeviceList(node_list);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return false;

            // Opens the first listed device even when several are attached.
            ftStatus = FTDIDevice.OpenBySerialNumber(node_list[0].SerialNumber);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)  // Open port 0
                return false;

            // Every setting made after the open closes the device again on failure, so a failed
            // Connect leaves nothing open.
            ftStatus = FTDIDevice.SetLatency(16);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Disconnect();
                return false;
            }

            // The enum value is the rate in bits per second, so bps_9600 passes 9600.
            ftStatus = FTDIDevice.SetBaudRate((UInt32)Baud_rate);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Disconnect();
                return false;
            }

            ftStatus = FTDIDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Disconnect();
                return false;
            }

            // Ties the driver's receive notification to the base class event, which is what wakes
            // the reading loop for this adapter.
            ftStatus = FTDIDevice.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR, data_reading_event);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                Disconnect();
                return false;
            }

            return true;
        }

        public override void Disconnect()
        {
            FTDIDevice.Close();
        }

        protected override void Data_read()
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
            UInt32 numBytesAvailable = 0;
            // Reads exactly what the driver reports as waiting. A wake-up with nothing waiting
            // returns without reading.
            ftStatus = FTDIDevice.GetRxBytesAvailable(ref numBytesAvailable);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return;

            if (numBytesAvailable > 0)
            {
                byte[] data_read_array = new byte[numBytesAvailable];
                uint num_of_bytes_read = 0;
                try
                {
                    ftStatus = FTDIDevice.Read(data_read_array, numBytesAvailable, ref num_of_bytes_read);
                    // Trimmed to the count actually read, so Data_check never sees unfilled zero
                    // bytes.
                    Array.Resize(ref data_read_array, (int)num_of_bytes_read);
                    if (ftStatus == FTDI.FT_STATUS.FT_OK)
                        Data_check(data_read_array);
                }
                catch (Exception e)
                {
                    Comm_error(e.Message);
                }
            }
        }

        /// <summary>
        /// Runs when the worker ends, which only a Close brings about. A port that counts as
        /// operational again was reopened before this ran, on a busy window thread, while the
        /// worker still counted as busy, so its reading loop is started now.
        /// </summary>
        protected override void Data_reading_stop(object sender, RunWorkerCompletedEventArgs e)
        {
            if (Adapter_operational) Data_reading_loop_start();
        }

        public override void Send_data(List<byte> data)
        {
            base.Send_data(data);

            // Prefixed with 63 and sent without a checksum, unlike the COM framing. The caller's
            // list is changed in place.
            data.Insert(0, 63);

            if (FTDIDevice.IsOpen)
            {
                uint bytes_to_write = (uint)data.Count();
                try
                {
                    // bytes_to_write serves as both the length and the ref count, so afterwards it
                    // holds the number of bytes written.
                    FTDIDevice.Write(data.ToArray(), (int)bytes_to_write, ref bytes_to_write);
                }
                catch (Exception e)
                {
                    Comm_error(e.Message);
                }
            }
        }

        protected override bool Adapter_presence_check()
        {
            if (_test == true)
                return true;

            FTDI.FT_STATUS ftStatus;

            uint numDevices = 0;
            ftStatus = FTDIDevice.GetNumberOfDevices(ref numDevices);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return false;

            // Only counts devices, so any FTDI device attached counts as present.
            if (numDevices == 0)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Serial link over the COM port found by device caption. SerialPort's DataReceived handler
    /// signals the reading loop.
    /// </summary>
    public class Comm_port_COM : Comm_port
    {
        private SerialPort serial_COM = null;

        private bool _test;

        public sealed override string Comm_port_name { get; protected set; }

        public Comm_port_COM() : base()
        {
            Comm_port_name = "";
        }

        public Comm_port_COM(Comm_baud_rate_t baud_rate) : base(baud_rate)
        {
        }


        public override bool Connect()
        {
            bool status = false;
            try
            {
                if(_test == true)
                {
                    if (serial_COM == null)
                    {
                        serial_COM = new SerialPort("COM1", 115200, Parity.None, 8, StopBits.One);
                        serial_COM.ReceivedBytesThreshold = 5;
                        serial_COM.WriteBufferSize = 100;
                        serial_COM.DataReceived += on_serial_data_received;
                    }

                    if (serial_COM.IsOpen == false)
                        serial_COM.Open();
                    status = true;
                }
                else
                {
                    if (serial_COM == null)
                    {
                        // Baud_rate is not applied here; the port always runs at 115200, 8 data
                        // bits, no parity, 1 stop bit. The object is created once and reused on
                        // later connects, on the port that the presence check found last.
                        serial_COM = new SerialPort(Comm_port_name, 115200, Parity.None, 8, StopBits.One);
                        // DataReceived is raised once at least 5 bytes, the size of one frame, are
                        // waiting.
                        serial_COM.ReceivedBytesThreshold = 5;
                        serial_COM.WriteBufferSize = 100;
                        serial_COM.DataReceived += on_serial_data_received;
                    }

                    if (serial_COM.IsOpen == false)
                    {
                        // Set before every open, so the name found by the latest presence check is
                        // the one opened.
                        serial_COM.PortName = Comm_port_name;
                        serial_COM.Open();
                    }
                    status = true;
                }
            }
            catch (Exception e)
            {
                // Any failure to open closes the adapter, and Connect returns false.
                Comm_error(e.Message);
            }

            return status;
        }

        public override void Disconnect()
        {
            try
            {
                // serial_COM is null before the first Connect, hence the check.
                if (serial_COM != null && serial_COM.IsOpen)
                {
                    serial_COM.Close();
                }
            }
            catch (Exception e)
            {
                Comm_error(e.Message);
            }
        }

        private void on_serial_data_received(object sender, SerialDataReceivedEventArgs e)
        {

            // Runs on a SerialPort event thread and only signals, leaving the reading to the
            // worker.
            data_reading_event.Set();
        }
        protected override void Data_read()
        {
            try
            {
                int bytesToRead = serial_COM.BytesToRead;
                if (bytesToRead > 0)
                {
                    byte[] data_read_array = new byte[bytesToRead];
                    // Read may return fewer bytes than requested, so the array is trimmed to what
                    // was read.
                    Array.Resize(ref data_read_array, serial_COM.Read(data_read_array, 0, bytesToRead));
                    Data_check(data_read_array);
                }
            }
            catch (Exception e)
            {
                Comm_error(e.Message);
            }
        }

        protected override void Data_reading_stop(object sender, RunWorkerCompletedEventArgs e)
        {
            // Same restart rule as the FTDI version: a port reopened while the old worker was
            // finishing gets its loop started here.
            if (Adapter_operational) Data_reading_loop_start();
        }

        public override void Send_data(List<byte> data)
        {
            base.Send_data(data);

            // Framed like incoming data: the byte sum is appended and 85 put in front, so {1, 2}
            // is sent as {85, 1, 2, 3}. The caller's list is changed in place.
            Check_sum(ref data);

            data.Insert(0, 85);

            try
            {
                if (serial_COM.IsOpen)
                    serial_COM.Write(data.ToArray(), 0, data.Count());
                else
                    Close();
            }
            catch (Exception e)
            {
                Comm_error(e.Message);
            }
        }

        protected override bool Adapter_presence_check()
        {
            try
            {
                // Queries every Plug and Play device through WMI and takes the first whose caption
                // starts with the searched prefix.
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity "))
                {
                    if (_test == true)
                    {
                        Comm_port_name = "COM2";
                        return true;
                    }
                    var ManObjList = searcher.Get().Cast<ManagementBaseObject>().ToList();
                    List<string> captionList = ManObjList.Select(p => (string)p["Caption"]).ToList();

                    var usbTreeSearchString = "";
                    foreach (string caption in captionList)
                        if (caption != null && caption.StartsWith("JLink CDC"))
                        {
                            usbTreeSearchString = caption;
                            break;
                        }

                    // The port name is the text between "(" and the last character, so "Device
                    // (COM5)" gives "COM5". With no match the string is empty, Substring gets
                    // length -1 and throws, and the catch returns false.
                    int ind = usbTreeSearchString.IndexOf("(");
                    Comm_port_name = usbTreeSearchString.Substring(ind + 1, usbTreeSearchString.Length - ind - 2);
                    if (Comm_port_name != "")
                        return true;
                    else
                        return false;
                }
            }
            catch (Exception)
            {
                // Any WMI or parsing failure counts as no adapter, and Comm_port_name then keeps
                // its previous value.
                return false;
            }

        }

    }
}
