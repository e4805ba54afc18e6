using System.Windows;

namespace WPF_GUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Startup handler that passes initialisation to Program.Init.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Program.Init();            
        }
    }
}
