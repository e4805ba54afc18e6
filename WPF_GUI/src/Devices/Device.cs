using System.Windows;
using WPF_GUI.Controls;

namespace WPF_GUI.Devices
{
    /// <summary>
    /// A board type, named by the low byte of register 38: its name, meter, voltage range, bars
    /// and panels.
    /// </summary>
    public abstract class Device
    {
        public string Name { get; }
        public Meter Meter { get; }
        public double MinVoutVoltage { get; }
        public double MaxVoutVoltage { get; }
        public VisualBar OutputVoltageBar { get; }
        public VisualBar InputVoltageBar { get; }
        public UIElement ParameterUI { get; protected set; }
        public UIElement StatusUI { get; protected set; }

        /// <summary>
        /// Both bars span the voltage range.
        /// </summary>
        protected Device(string name, Meter meter, double minVoutVoltage, double maxVoutVoltage)
        {
            Name = name;
            Meter = meter;
            MinVoutVoltage = minVoutVoltage;
            MaxVoutVoltage = maxVoutVoltage;
            OutputVoltageBar = new VisualBar { Minimum = minVoutVoltage, Maximum = maxVoutVoltage, Height = 20 };
            InputVoltageBar = new VisualBar { Minimum = minVoutVoltage, Maximum = maxVoutVoltage, Height = 20 };
        }

        /// <summary>
        /// A new device of the given type; a type that is not known gives a NoDevice.
        /// </summary>
        public static Device GetDevice(byte type, MainWindow window)
        {
            if (type == Converter.TYPE)
                return new Converter(window);
            return new NoDevice();
        }
    }

    /// <summary>
    /// The averaged voltages, and the raw counts per volt of the two measurement registers.
    /// </summary>
    public class Meter
    {
        public double metering_vo;
        public double metering_vin;
        public readonly double MET_VO_RATIO;
        public readonly double MET_VIN_RATIO;

        public Meter(double vo_ratio, double vin_ratio)
        {
            MET_VO_RATIO = vo_ratio;
            MET_VIN_RATIO = vin_ratio;
        }
    }
}
