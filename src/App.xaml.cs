using System;
using System.Windows;

namespace ConverterFWTool
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                base.OnStartup(e);

                // English is merged first so that keys missing from a later dictionary still
                // resolve. The MainWindow built here is the only one: it shows itself (or, with
                // -check, closes the app), and StartupUri is never applied, since Startup.Main
                // runs the App without InitializeComponent.
                var langRdDefault = Application.LoadComponent(new Uri("/ConverterFWTool;component/Lang/en.xaml", UriKind.Relative)) as ResourceDictionary;
                Application.Current.Resources.MergedDictionaries.Add(langRdDefault);
                MainWindow oMainWindow = new MainWindow();
            }
            catch (Exception)
            {

            }
            // This runs even when the block above throws, so the process ends once the last window
            // closes.
            Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
        }
    }
}
