namespace Evmeto.Surveyor
{
    using System.Windows;
    using System.Windows.Resources;

    /// <summary>
    /// MessageBox Helper
    /// </summary>
    public static class MessageBoxHelper
    {
        /// <summary>
        /// Show an Error message box
        /// </summary>
        /// <param name="message">Message Content</param>
        /// <param name="caption">Caption</param>
        public static void ShowError(string message, string caption)
        {
            // MessageBoxImage.Hand is the same icon value as Error and Stop. MessageBoxResult.None
            // is the default result.
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
        }

        /// <summary>
        /// Show an Information message box
        /// </summary>
        /// <param name="message">Message Content</param>
        /// <param name="caption">Caption</param>
        public static void ShowInformation(string message, string caption)
        {
            // MessageBoxImage.Asterisk is the same icon value as Information.
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
        }
    }
}
