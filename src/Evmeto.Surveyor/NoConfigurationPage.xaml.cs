namespace Evmeto.Surveyor
{
    using System.Windows;
    using System.Windows.Controls;
    using Evmeto.Surveyor.Library.Configuration;

    /// <summary>
    /// Interaction logic for NoConfigurationPage.xaml
    /// </summary>
    public partial class NoConfigurationPage : Page
    {
        /// <summary>
        /// Configuration data
        /// </summary>
        private readonly ConfigurationData _data;

        /// <summary>
        /// Initializes a new instance of the <see cref="NoConfigurationPage"/> class.
        /// </summary>
        public NoConfigurationPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NoConfigurationPage"/> class.
        /// </summary>
        /// <param name="data">Config data</param>
        public NoConfigurationPage(ConfigurationData data) : this()
        {
            // This page only passes _data on to the next page. When the parameterless constructor
            // is used, _data stays null and null is what gets passed on.
            this._data = data;
        }

        private void ButtonClickNext(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new SettingsPage(this._data));
        }

        private void ButtonClickBack(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new StartPage(this._data));
        }
    }
}
