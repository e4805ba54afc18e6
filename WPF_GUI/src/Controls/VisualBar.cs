using System.Windows.Controls;

namespace WPF_GUI.Controls
{
    /// <summary>
    /// A bar showing a measured voltage as its Value, between Minimum and Maximum.
    /// </summary>
    public class VisualBar : ProgressBar
    {
    }
}
