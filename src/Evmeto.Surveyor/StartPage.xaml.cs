using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Navigation;
using Evmeto.Surveyor.Library.Configuration;

namespace Evmeto.Surveyor
{
    /// <summary>
    /// Interaction logic for StartPage.xaml
    /// </summary>
    public partial class StartPage
    {
        private ConfigurationData _data;

        public StartPage()
        {
            InitializeComponent();
            // Runs before the data constructor body, so a ConfigurationData passed in replaces
            // what was loaded from settings.xml.
            LoadConfigurationData();
            title.Text = "Evmeto Runbook Surveyor for Microsoft System Center Orchestrator 64-bit";
            WindowTitle = "Evmeto Runbook Surveyor for Microsoft System Center Orchestrator 64-bit";
            // The path is relative to the current directory. If the file is missing, FileStream
            // throws and the page cannot be built.
            using (var stream = new FileStream("RunbookSurveyorForOrchestrator.rtf", FileMode.Open, FileAccess.Read))
            {
                RichTextBox1.Selection.Load(stream, DataFormats.Rtf);
            }
        }

        public StartPage(ConfigurationData data):this()
        {
            _data = data;
        }

        /// <summary>
        /// Buttons the click next.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonClickNext(object sender, RoutedEventArgs e)
        {
            // The presence of a saved settings file decides whether the user skips the
            // configuration prompt.
            if (File.Exists("settings.xml"))
            {
                NavigationService.Navigate(new PolicyPage(_data));
            }
            else
            {
                NavigationService.Navigate(new NoConfigurationPage(_data));
            }
        }

        /// <summary>
        /// Buttons the click decline.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonClickDecline(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.Close();
        }

        /// <summary>
        /// Hyperlinks the request navigate.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RequestNavigateEventArgs"/> instance containing the event data.</param>
        private void HyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link in the system's default handler. Setting Handled stops the navigation
            // window from navigating to the link itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Loads the configuration data. 
        /// </summary>
        private void LoadConfigurationData()
        {
            // Uses the same relative file name that SettingsPage writes. When the file is absent,
            // all settings start empty and the settings page fills in its defaults.
            if (File.Exists("settings.xml"))
            {
                _data = ConfigurationSerializer.Deserialize("settings.xml");
            }
            else
            {
                _data = new ConfigurationData();
            }

        }
    }
}
