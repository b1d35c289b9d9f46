/*
 * Starts the application only after a license check. A failed check shows the validator's message
 * and shuts down at once. A passing one lowers the default animation frame rate, shows the main
 * window modally and shuts down once it closes.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using Evmeto.Management;
using Evmeto.Surveyor.Library.Configuration;
using Evmeto.Surveyor.Library.Visio;
using Evmeto.Surveyor.Properties;

namespace Evmeto.Surveyor
{
    public partial class App
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            if (CheckLicense())
            {

                Timeline.DesiredFrameRateProperty.OverrideMetadata(
                    typeof (Timeline),
                    new FrameworkPropertyMetadata {DefaultValue = 20});

                base.OnStartup(e);
                var mainWindow = new MainWindow();
                // ShowDialog blocks until the window closes, so Shutdown below runs only after
                // that.
                mainWindow.ShowDialog();
            }

            Shutdown();
        }

        /// <summary>
        /// Checks the license.
        /// </summary>
        /// <returns></returns>
        private bool CheckLicense()
        {
            var validator = new LicenseValidator();
            try
            {
                // Each process bitness passes its own key to the validator. Any exception from
                // Validate counts as failure.
                if (Environment.Is64BitProcess)
                {

                    validator.Validate("EF4EA97D-A2DD-4299-A801-B4EDA8C3F89F", new DateTime(2023, 2, 23));
                }
                else
                {
                    validator.Validate("16C2471B-01A0-4B19-9891-9D0B01D7D61D", new DateTime(2023, 2, 23));
                }
            }
            catch (Exception exc)
            {
                MessageBoxHelper.ShowError(exc.Message, Surveyor.Properties.Resources.Licensing);
                return false;
            }
            return true;
        }
    }
}
