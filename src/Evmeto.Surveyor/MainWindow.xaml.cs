/*
 * Hosts the navigation window with the built-in navigation bar hidden; its Loaded handler does
 * nothing.
 */
using System.Windows;

namespace Evmeto.Surveyor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            ShowsNavigationUI = false;
        }

        private void NavigationWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
