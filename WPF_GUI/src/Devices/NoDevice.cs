namespace WPF_GUI.Devices
{
    /// <summary>
    /// The device until register 38 names a known one: no panels.
    /// </summary>
    public class NoDevice : Device
    {
        // Without a known board a raw count reads as one volt, on bars from 0 to 100.
        public NoDevice() : base("No device", new Meter(1, 1), 0, 100)
        {
        }
    }
}
