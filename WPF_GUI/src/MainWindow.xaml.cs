/*
 * Mirrors a device's 128 16-bit registers over a serial link at 19200 bps and shows its metering.
 * Frames of three bytes, address then low and high byte, come in through Program.comm's
 * Receive_data; msg_received runs on the UI thread, stores the value in Registers and
 * _previousRegister, and handles the voltage, version and device-model addresses. Sending goes
 * through msg_transmit, which forwards to the port: the Send button writes only registers that
 * differ from _previousRegister, and Store writes address 6. A one-second receive timer, restarted
 * by each frame, disables the buttons and re-sends the {128, 0, 0} frame when the link goes quiet.
 * Program holds the port, timers, window and current device that all of these share.
 */
using Pelrebex.Comm;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using WPF_GUI.Controls;
using WPF_GUI.Devices;


namespace WPF_GUI
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Number of mirrored registers; the same value is also the address byte of the {128, 0, 0}
        /// frame that ReceiveButton_Click, ConnectButton_Click and the receive timeout transmit.
        /// </summary>
        public static readonly byte MAX_REGISTER = 128;
        public static System.Windows.Threading.Dispatcher dispatcher;
        /// <summary>
        /// Delegate list behind msg_transmit; the constructor subscribes Program.comm.Send_data, so
        /// invoking it hands a frame to the port.
        /// </summary>
        private Pelrebex.Comm.msg_send_event_handler _msgTransmit;

        private double _lastVIN = 0;
        private double _lastVOUT = 0;
        private List<double> _averageValues;
        private List<double> xs;

        private int _graphMinWidth = 100;
        private int _graphMinHeight = 200;

        /// <summary>
        /// Millisecond timestamps of the last output and input refresh; with _barRenderTime they
        /// limit label and bar updates to one per 100 ms for each bar.
        /// </summary>
        private long _timeOnBarRender1;
        private long _timeOnBarRender2;
        private double _barRenderTime = 100;


        public System.Collections.ObjectModel.ObservableCollection<Register> Registers { get; private set; }

        /// <summary>
        /// Last value known to match the device for each address, set on receive and after sending;
        /// SendButton_Click sends only addresses whose Registers value differs from it.
        /// </summary>
        private ushort[] _previousRegister = new ushort[MAX_REGISTER];

        private Plot_VOUT plot_VOUT;
        private Plot_PARAM plot_PARAM;

        public MainWindow()
        {
            InitializeComponent();
            dispatcher = this.Dispatcher;

            Registers = new ObservableCollection<Register>();
            // One Register per address 0..127, so any data[0] below MAX_REGISTER indexes the
            // collection directly.
            for (int i = 0; i < MAX_REGISTER; i++)
                Registers.Add(new Register((byte)i));

            comm_create(Comm_type_t.COM);
            Program.comm.Receive_data += msg_received;
            Program.comm.Adapter_status_changed += comm_status;
            msg_transmit += Program.comm.Send_data;

            // No frame for one second counts as a lost link; "Storing..." shows for two seconds.
            Program.receive_timer = new Timer(1000);
            // System.Timers raises Elapsed on a thread-pool thread, so both handlers marshal to
            // the UI through the Dispatcher. The receive timer is started only when a frame
            // arrives.
            Program.receive_timer.Elapsed += receive_timer_elapsed;
            Program.store_timer = new Timer(2000);
            Program.store_timer.Elapsed += store_timer_elapsed;

            // The plots read Program.Window, which Program.Init sets once this constructor returns.
            Loaded += (sender, e) =>
            {
                plot_VOUT = new Plot_VOUT(wpfPlot1, new int[] { 32, 34 }, 10, 2, _graphMinWidth, _graphMinHeight);
                plot_PARAM = new Plot_PARAM(wpfPlot2, new int[] { 2, 3, 4, 48, 49, 50 }, 20, _graphMinWidth, _graphMinHeight);
                comm_status(this, EventArgs.Empty);
            };

            HideScriptErrors(webBrowser, true);
        }

        public System.Collections.ObjectModel.ObservableCollection<Register> getReg()
        {
            return Registers;
        }

        private event Pelrebex.Comm.msg_send_event_handler msg_transmit
        {
            add
            {
                var prev = this._msgTransmit;
                Pelrebex.Comm.msg_send_event_handler comparand;
                do
                {
                    comparand = prev;
                    // Lock-free add: combine with the delegate just read and swap it in only if no
                    // other thread replaced the field meanwhile; otherwise retry with the newer
                    // value. Remove works the same way with delegate removal.
                    prev = System.Threading.Interlocked.CompareExchange(ref _msgTransmit, comparand + value, comparand);
                }
                while (prev != comparand);
            }
            remove
            {
                var prev = this._msgTransmit;
                Pelrebex.Comm.msg_send_event_handler comparand;
                do
                {
                    comparand = prev;
                    prev = System.Threading.Interlocked.CompareExchange(ref _msgTransmit, comparand - value, comparand);
                }
                while (prev != comparand);
            }
        }


        private void SendRegister(byte position)
        {
            // Address 6 is the frame StoreButton_Click sends, so it is never written as an
            // ordinary register.
            if (position == 6)
            {
                return;
            }

            ushort value = Registers[position].Value;

            // The frame is address, low byte, high byte; e.g. 0x1234 at address 20 goes out as
            // {20, 0x34, 0x12}.
            this._msgTransmit(new List<byte>() { position, (byte)value, (byte)(value >> 8) });
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Starts at 1, so address 0 is never sent.
            for (int x = 1; x < MAX_REGISTER; x++)
            {
                if (_previousRegister[x] != Registers[x].Value)
                {
                    this.SendRegister((byte)x);

                    // Records the sent value, so a second click with no edits transmits nothing.
                    _previousRegister[x] = Registers[x].Value;
                }
            }

            this.UseSend.Visibility = Visibility.Hidden;
            this.UseStore.Visibility = Visibility.Visible;
        }

        private void msg_received(byte[] data)
        {
            // All work runs on the UI thread through Dispatcher.Invoke, since it touches controls
            // and the bound Registers collection.
            Action doThis = () =>
            {
                // Stopped now and started again at the end, so the one-second timeout counts from
                // the last frame.
                Program.receive_timer.Stop();
                // Little-endian: data {32, 0x10, 0x02} gives 0x0210 = 528 for address 32.
                ushort value = (ushort)(((data[2] & 0xFF) << 8) | (data[1] & 0xFF));

                if (data[0] < MainWindow.MAX_REGISTER)
                {
                    Registers[data[0]].Value = value;
                    _previousRegister[data[0]] = value;
                }
                else
                {
                    // An address outside the register table is only logged to a console window.
                    Controls.ConsoleManager.Show();
                    Console.WriteLine("once " + data[0]);
                }

                switch (data[0])
                {
                    case 32:
                        this._lastVOUT = value / Program.Device.Meter.MET_VO_RATIO;
                        if (Program.Device != null)
                        {
                            // Moving average in which each frame weighs 1/51: an old 10 V and a
                            // new reading of 61 V give (500 + 61) / 51 = 11 V.
                            Program.Device.Meter.metering_vo = ((Program.Device.Meter.metering_vo * 50) + this._lastVOUT) / 51;
                            if (Program.Device.Meter.metering_vo < 0) Program.Device.Meter.metering_vo = 0;
                            // Labels and bar refresh at most once per _barRenderTime ms; frames in
                            // between still feed the average.
                            if (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - _timeOnBarRender1 > _barRenderTime)
                            {
                                // Register 0x30 selects the labels: 0x0101 shows each average
                                // under its own label, 0x8080 swaps them, and any other value
                                // leaves both labels unchanged while the bar still updates.
                                if (Program.GetRegisters()[0x30].Value == 0x0101)
                                {
                                    this.OutputVoltage.Content = "Output Voltage: " + string.Format("{0:0.00}", Program.Device.Meter.metering_vo) + " V";
                                }
                                else if (Program.GetRegisters()[0x30].Value == 0x8080)
                                {
                                    this.OutputVoltage.Content = "Output Voltage: " + string.Format("{0:0.00}", Program.Device.Meter.metering_vin) + " V";
                                }
                            
                                this.OutputVoltageBar.Value = Program.Device.Meter.metering_vo;
                                _timeOnBarRender1 = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                            }                         
                        }                     
                        break;
                    case 34:
                        this._lastVIN = value / Program.Device.Meter.MET_VIN_RATIO;
                        if (Program.Device != null)
                        {
                            Program.Device.Meter.metering_vin = ((Program.Device.Meter.metering_vin * 50) + this._lastVIN) / 51;
                            if (Program.Device.Meter.metering_vin < 0) Program.Device.Meter.metering_vin = 0;
                            if (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - _timeOnBarRender2 > _barRenderTime)
                            {
                                if (Program.GetRegisters()[0x30].Value == 0x0101)
                                {
                                    this.InputVoltage.Content = "Input Voltage: " + string.Format("{0:0.0}",Program.Device.Meter.metering_vin) + " V";
                                }
                                else if (Program.GetRegisters()[0x30].Value == 0x8080)
                                {
                                    this.InputVoltage.Content = "Input Voltage: " + string.Format("{0:0.0}",Program.Device.Meter.metering_vo) + " V";
                                }
                                
                                this.InputVoltageBar.Value = Program.Device.Meter.metering_vin;
                                _timeOnBarRender2 = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                            }
                        }

                        break;
                    case 37:
                        // The version shows high byte, a dot, then low byte: {37, 5, 2} reads
                        // "2.5".
                        this.SoftwareVersionLabel.Content = data[2] + "." + data[1];
                        break;
                    case 38:
                        // The low byte picks the device model; its bars and panels then replace
                        // the current ones.
                        Program.Device = Device.GetDevice(data[1], this);
                        this.InitializeConverterUI();
                        break;
                }

                // Any frame proves the link, so the buttons the timeout disabled are enabled
                // again.
                if (!this.OnButton.IsEnabled || !this.OffButton.IsEnabled || !this.SendButton.IsEnabled || !this.ReceiveButton.IsEnabled)
                {
                    this.OnButton.IsEnabled = true;
                    this.OffButton.IsEnabled = true;
                    this.SendButton.IsEnabled = true;
                    this.ReceiveButton.IsEnabled = true;
                }
                Program.receive_timer.Start();
            };

            try
            {
                // Exceptions from the update or from Invoke are dropped here instead of reaching
                // the caller of Receive_data; the other handlers below do the same.
                this.Dispatcher.Invoke(doThis);
            }
            catch
            {
            }
        }

        private void InitializeConverterUI()
        {
            // Later msg_received updates write to these fields, so after the swap they drive the
            // device's own bars.
            this.OutputVoltageBar = Program.Device.OutputVoltageBar;
            this.OutputVoltageBarBorder.Child = this.OutputVoltageBar;

            this.InputVoltageBar = Program.Device.InputVoltageBar;
            this.InputVoltageBarBorder.Child = this.InputVoltageBar;


            this.ConverterParameterPanel.Child = Program.Device.ParameterUI;
            this.ConverterStatusPanel.Child = Program.Device.StatusUI;
            this.ConverterLabel.Content = Program.Device.Name;
        }

        private void comm_create(Pelrebex.Comm.Comm_type_t comm_type)
        {
            // Only COM and FTDI are handled, both at 19200 bps; any other type leaves Program.comm
            // as it was.
            if (comm_type == Comm_type_t.COM)
            {
                Program.comm = new Pelrebex.Comm.Comm_port_COM(Comm_baud_rate_t.bps_19200);
            }

            if (comm_type == Comm_type_t.FTDI)
            {
                Program.comm = new Pelrebex.Comm.Comm_port_FTDI(Comm_baud_rate_t.bps_19200);
            }
        }

        private void comm_status(object sender, EventArgs e)
        {
            Action doThis = () =>
            {
                // Runs on adapter status changes and once from Loaded after both plots exist,
                // since both branches touch the plots.
                this.StatusLabel.Content = Program.comm.Adapter_status;

                if (Program.comm.Adapter_operational)
                {
                    this.OnButton.IsEnabled = true;
                    this.OffButton.IsEnabled = true;
                    this.SendButton.IsEnabled = true;
                    this.ReceiveButton.IsEnabled = true;
                    plot_PARAM.P.WpfPlot.Visibility=Visibility.Visible;
                    this.plot_VOUT.p.Visibility = Visibility.Visible;
                }
                else
                {
                    this.OnButton.IsEnabled = false;
                    this.OffButton.IsEnabled = false;
                    this.SendButton.IsEnabled = false;
                    this.ReceiveButton.IsEnabled = false;
                    plot_PARAM.P.WpfPlot.Visibility = Visibility.Hidden;
                    this.plot_VOUT.p.Visibility = Visibility.Hidden;
                }
            };
            try
            {
                this.Dispatcher.Invoke(doThis);
            }
            catch
            {

            }
        }

        private void receive_timer_elapsed(object sender, ElapsedEventArgs e)
        {
            Action doThis = () =>
            {
                // During the two-second Storing display a quiet link is not treated as lost.
                if (!this.Storing.IsVisible)
                {
                    this.OnButton.IsEnabled = false;
                    this.OffButton.IsEnabled = false;
                    this.SendButton.IsEnabled = false;
                    this.ReceiveButton.IsEnabled = false;


                    // Sends the same {128, 0, 0} frame as the Receive button; the timer keeps
                    // firing each second until a frame arrives and msg_received stops and restarts
                    // it.
                    if (Program.comm.Adapter_operational) this._msgTransmit(new List<byte>() { MAX_REGISTER, 0x00, 0x00 });
                }
            };
            try
            {
                this.Dispatcher.Invoke(doThis);
            }
            catch
            {

            }
        }

        private void store_timer_elapsed(object sender, ElapsedEventArgs e)
        {

            Action doThis = () =>
            {
                Storing.Visibility = Visibility.Collapsed;
                // Stopped here, so Storing is hidden once per store.
                Program.store_timer.Stop();

            };

            try
            {
                this.Dispatcher.Invoke(doThis);
            }
            catch
            {

            }
        }

        public void SetUseSend()
        {
            this.UseSend.Visibility = Visibility.Visible;
        }

        private void ReceiveButton_Click(object sender, RoutedEventArgs e)
        {
            this._msgTransmit(new List<byte>() { MAX_REGISTER, 0x00, 0x00 });
            this.UseSend.Visibility = Visibility.Hidden;
        }

        private void StoreButton_Click(object sender, RoutedEventArgs e)
        {
            this._msgTransmit(new List<byte>() { 6, 0x00, 0x00 });
            this.UseStore.Visibility = Visibility.Hidden;
            this.Storing.Visibility = Visibility.Visible;
            // Starts the two-second window that hides Storing; until then receive timeouts leave
            // the buttons alone.
            Program.store_timer.Start();
        }
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            Program.comm.Open();
            // Right after opening, the {128, 0, 0} frame goes out only if the adapter reports it
            // is operational.
            if (Program.comm.Adapter_operational) this._msgTransmit(new List<byte>() { MAX_REGISTER, 0x00, 0x00 });
        }

        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            Program.comm.Close();
        }

        private void SaveFile_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.DefaultExt = ".xml";
            dlg.Filter = "XML files|*.xml";

            if (dlg.ShowDialog() == true)
            {
                // Only the Mosfet and Board texts are passed to the stored parameter set.
                ParameterStoring paraSet = new ParameterStoring();
                paraSet.Mosfet = this.Mosfet.Text;
                paraSet.Board = this.Board.Text;
                paraSet.SaveParameters(dlg.FileName);
            }
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = ".xml";
            dlg.Filter = "XML files|*.xml";

            if (dlg.ShowDialog() == true)
            {
                ParameterStoring paraSet = new ParameterStoring();
                paraSet.LoadParameters(dlg.FileName);
                this.Mosfet.Text = paraSet.Mosfet;
                this.Board.Text = paraSet.Board;
            }
        }

        private void OnButton_Click(object sender, RoutedEventArgs e)
        {
            // Writes register 16 with low and high byte 128, i.e. 0x8080; OffButton_Click writes
            // 0x0101.
            this._msgTransmit(new List<byte>() { 16, 128, 128 });
        }
        private void OffButton_Click(object sender, RoutedEventArgs e)
        {
            this._msgTransmit(new List<byte>() { 16, 0x01, 0x01 });
        }
        public void HideScriptErrors(WebBrowser wb, bool hide)
        {
            // Reads the WPF WebBrowser's private ActiveX field by reflection; if the field is
            // absent the method does nothing.
            FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fiComWebBrowser == null)
                return;
            object objComWebBrowser = fiComWebBrowser.GetValue(wb);
            if (objComWebBrowser == null)
            {
                // The ActiveX object does not exist yet, so the call is retried once the browser
                // has loaded.
                wb.Loaded += (o, s) => HideScriptErrors(wb, hide); //In case we are to early
                return;
            }
            // Setting Silent on the ActiveX browser turns off its script error dialogs.
            objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { hide });
        }
    }


    /// <summary>
    /// Static state shared by the window, UnitTextBox and the device code: the port, both timers,
    /// the window and the current Device.
    /// </summary>
    static class Program
    {
        public static Pelrebex.Comm.Comm_port comm;
        public static Timer receive_timer;
        public static Timer store_timer;
        public static MainWindow Window;
        /// <summary>
        /// Starts as NoDevice until a frame for address 38 selects a model.
        /// </summary>
        public static Device Device = new Devices.NoDevice();

        internal static void Init()
        {
            // Window is assigned only after the constructor returns; SetUseSend and GetRegisters
            // need it set, and WindowNull lets callers check first.
            Window = new MainWindow();
            Window.Show();
        }

        internal static void SetUseSend()
        {
            Window.SetUseSend();
        }

        internal static ObservableCollection<Register> GetRegisters()
        {
            return Window.Registers;
        }

        internal static bool WindowNull()
        {
            if (Window == null) return true;
            return false;
        }
    }

}
