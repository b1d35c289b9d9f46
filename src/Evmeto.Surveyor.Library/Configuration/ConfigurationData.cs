namespace Evmeto.Surveyor.Library.Configuration
{
    /// <summary>
    /// Configuration data used for Visio generation
    /// </summary>
    public class ConfigurationData
    {
        /// <summary>
        /// Creates a new set of surveyor settings
        /// </summary>
        public ConfigurationData()
        {
            // By default all runbooks go onto the pages of one document, which is left open in a
            // visible Visio with icons grouped to their shapes. In that mode nothing is saved.
            GroupAssets = true;
            GenerateIndividualDiagrams = false;
            OpenGeneratedDiagrams = true;
        }

        /// <summary>
        /// Gets or sets the database server
        /// </summary>
        public string DatabaseServer { get; set; }

        /// <summary>
        /// Gets or sets the database name
        /// </summary>
        public string DatabaseName { get; set; }

        /// <summary>
        /// Gets or sets the visio stencil path
        /// </summary>
        public string ExtensionsPath { get; set; }

        /// <summary>
        /// Gets or sets the visio template
        /// </summary>
        public string VisioTemplate { get; set; }

        /// <summary>
        /// Gets or sets the visio callout template
        /// </summary>
        public string CallOutTemplate { get; set; }

        /// <summary>
        /// Gets or sets the visio stencil
        /// </summary>
        public string VisioStencil { get; set; }

        /// <summary>
        /// Gets or sets the visio callout stencil
        /// </summary>
        public string VisioCallOut { get; set; }

        /// <summary>
        /// Gets or sets the visio color theme
        /// </summary>
        public string ColorTheme { get; set; }

        /// <summary>
        /// Gets or sets the directory containing the image files
        /// </summary>
        public string ImageLocation { get; set; }

        /// <summary>
        /// Gets or sets the connection from position (top, left, right, bottom)
        /// </summary>
        public string LinkFrom { get; set; }

        /// <summary>
        /// Gets or sets the connection to position (top, left, right, bottom)
        /// </summary>
        public string LinkTo { get; set; }

        /// <summary>
        /// Gets or sets the save location
        /// </summary>
        public string SaveLocationPath { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to group assets
        /// </summary>
        public bool GroupAssets { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to generate individual diagrams
        /// </summary>
        public bool GenerateIndividualDiagrams { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to open the diagrams at the end of the process
        /// </summary>
        public bool OpenGeneratedDiagrams { get; set; }

        /// <summary>
        /// Gets or sets the generate type
        /// </summary>
        public int GenerateType { get; set; }
    }
}
