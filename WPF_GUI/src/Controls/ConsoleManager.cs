using System;
using System.Runtime.InteropServices;

namespace WPF_GUI.Controls
{
    /// <summary>
    /// Gives the windowed process a console, so that Console.WriteLine is seen.
    /// </summary>
    public static class ConsoleManager
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        /// <summary>
        /// Opens a console window unless the process has one already.
        /// </summary>
        public static void Show()
        {
            if (GetConsoleWindow() == IntPtr.Zero)
                AllocConsole();
        }
    }
}
