namespace WPF_GUI.Devices
{
    /// <summary>
    /// The converter's register addresses. The parameters are saved to and loaded from files;
    /// commands and measurements are marked NoXMLOutput.
    /// </summary>
    public static class ConverterCommands
    {
        /// <summary>Dead times count 16 ns steps.</summary>
        public static readonly byte BUCK_OFF_DEADTIME = 2;
        public static readonly byte BUCK_ON_DEADTIME = 3;
        /// <summary>With bit 0 set the parameter plot draws a symmetric cycle.</summary>
        public static readonly byte CONFIGURATION = 4;
        [NoXMLOutput] public static readonly byte STORE = 6;
        /// <summary>0x8080 on, 0x0101 off.</summary>
        [NoXMLOutput] public static readonly byte ON_OFF = 16;
        [NoXMLOutput] public static readonly byte OUTPUT_VOLTAGE = 32;
        [NoXMLOutput] public static readonly byte INPUT_VOLTAGE = 34;
        [NoXMLOutput] public static readonly byte SOFTWARE_VERSION = 37;
        [NoXMLOutput] public static readonly byte DEVICE_TYPE = 38;
        /// <summary>0x0101 buck, 0x8080 boost.</summary>
        [XMLName("BUCK_BOOST_MODE")] public static readonly byte MODE = 48;
        public static readonly byte BOOST_OFF_DEADTIME = 49;
        public static readonly byte BOOST_ON_DEADTIME = 50;
    }
}
