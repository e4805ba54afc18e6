using System;

namespace WPF_GUI.Devices
{
    /// <summary>
    /// Leaves this register field out of the files ParameterStoring writes and reads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    class NoXMLOutput : Attribute
    {
    }
}
