/*
 * Registers a logger named "ApplicationLogger" under LogType.ANL, once, when the App type is first
 * used.
 */
using evteZaWindows.Common.Logger;
using System.Windows;

namespace EMSServiceInstallation
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        static App()
        {
            LogManager lm = new LogManager();
            lm.TryAdd(LogType.ANL, "ApplicationLogger");
        }
    }
}
