namespace Evmeto.Surveyor
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for CircularProgressBar.xaml
    /// </summary>
    public partial class CircularProgressBar : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CircularProgressBar"/> class.
        /// </summary>
        public CircularProgressBar()
        {
            // The spinner starts rotating on Loaded through the XAML trigger and repeats forever,
            // so the code-behind never starts or stops it.
            this.InitializeComponent();
        }
    }
}
