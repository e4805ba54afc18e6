using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using WPF_GUI.Controls;

namespace WPF_GUI.Devices
{
    /// <summary>
    /// The buck-boost converter board, type 1 in register 38.
    /// </summary>
    public class Converter : Device
    {
        public const byte TYPE = 1;

        private readonly ObservableCollection<Register> registers;
        private readonly Label state = new Label();
        private readonly Label mode = new Label();

        // Registers 32 and 34 count 100 per volt (10 mV steps); the converter works from 0 to 60 V.
        public Converter(MainWindow window) : base("Buck-Boost Converter", new Meter(100, 100), 0, 60)
        {
            registers = window.getReg();

            StackPanel parameters = new StackPanel { Background = Brushes.Transparent };
            AddParameter(parameters, "Buck on dead time", ConverterCommands.BUCK_ON_DEADTIME);
            AddParameter(parameters, "Buck off dead time", ConverterCommands.BUCK_OFF_DEADTIME);
            AddParameter(parameters, "Boost on dead time", ConverterCommands.BOOST_ON_DEADTIME);
            AddParameter(parameters, "Boost off dead time", ConverterCommands.BOOST_OFF_DEADTIME);
            AddParameter(parameters, "Configuration", ConverterCommands.CONFIGURATION);
            AddParameter(parameters, "Mode (0x0101 buck, 0x8080 boost)", ConverterCommands.MODE);
            // A click beside the boxes takes the focus, so the box being edited commits its entry.
            new ClearFocusOnClickBehavior().Attach(parameters);
            ParameterUI = parameters;

            StackPanel status = new StackPanel();
            status.Children.Add(state);
            status.Children.Add(mode);
            registers[ConverterCommands.ON_OFF].PropertyChanged += (sender, e) => ShowStatus();
            registers[ConverterCommands.MODE].PropertyChanged += (sender, e) => ShowStatus();
            ShowStatus();
            StatusUI = status;
        }

        /// <summary>
        /// A labelled box bound both ways to the register.
        /// </summary>
        private void AddParameter(Panel panel, string label, byte register)
        {
            RegisterTextBox box = new RegisterTextBox { Width = 80 };
            box.SetBinding(RegisterTextBox.ValueProperty, new Binding("Value") { Source = registers[register], Mode = BindingMode.TwoWay });

            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new Label { Content = label, Width = 210 });
            row.Children.Add(box);
            panel.Children.Add(row);
        }

        /// <summary>
        /// Register 16 holds the values that the On and Off buttons write.
        /// </summary>
        private void ShowStatus()
        {
            ushort on_off = registers[ConverterCommands.ON_OFF].Value;
            state.Content = on_off == 0x8080 ? "Converter on" : on_off == 0x0101 ? "Converter off" : "Converter on/off unknown";

            ushort buck_boost = registers[ConverterCommands.MODE].Value;
            mode.Content = buck_boost == 0x0101 ? "Buck mode" : buck_boost == 0x8080 ? "Boost mode" : "Mode unknown";
        }
    }
}
