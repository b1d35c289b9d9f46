/*
 * Loads a tree of runbook folders and runbooks from the database named in the shared
 * configuration, and lets the user pick a node and an output kind. For that node it generates a
 * Visio diagram, a Word document or both on a background worker. Load fills the tree when the page
 * is built with data and again on F5, and BuildTree walks the folders recursively. The Next click
 * writes the chosen output kind and possibly a save location into the configuration, shows a
 * progress overlay and starts the worker; the completion handler hides the overlay and reports any
 * error the worker recorded. The same configuration object is handed on to the Start and Settings
 * pages when navigating.
 */
namespace Evmeto.Surveyor
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Evmeto.Surveyor.Library.Configuration;
    using Evmeto.Surveyor.Library.Opalis;
    using Evmeto.Surveyor.Library.Tree;
    using Evmeto.Surveyor.Library.Visio;
    using Evmeto.Surveyor.Library.Word;
    using Forms = System.Windows.Forms;

    /// <summary>
    /// Interaction logic for PolicyPage.xaml
    /// </summary>
    public partial class PolicyPage : Page
    {
        /// <summary>
        /// Configuration settings
        /// </summary>
        private readonly ConfigurationData _data;

        /// <summary>
        /// BackgroundWorker for generating diagram on the tree node selected
        /// </summary>
        private readonly Worker _backgroundWorker;

        /// <summary>
        /// Initializes a new instance of the <see cref="PolicyPage"/> class.
        /// </summary>
        public PolicyPage()
        {
            // The worker is created first because the readonly field can only be assigned in a
            // constructor and must exist before handlers are attached. The parameterless
            // constructor leaves _data null and does not call Load.
            this._backgroundWorker = new Worker();
            this.InitializeComponent();
            this.InitializeBackgroundWorker();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PolicyPage"/> class.
        /// </summary>
        /// <param name="data">Config data</param>
        public PolicyPage(ConfigurationData data) : this()
        {
            // _data must be set before Load, which reads DatabaseServer and DatabaseName from it.
            this._data = data;
            this.Load();
        }

        /// <summary>
        /// Initialize the background worker
        /// </summary>
        private void InitializeBackgroundWorker()
        {
            this._backgroundWorker.DoWork += this.BackgroundWorkerDoWork;
            this._backgroundWorker.RunWorkerCompleted += this.BackgroundWorkerRunWorkerCompleted;
        }

        /// <summary>
        /// Background worker DoWork - this does the actual work on the worker thread
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event argument</param>
        private void BackgroundWorkerDoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // The exception is caught below and not rethrown, so the completion handler learns of
            // failures only through ErrorOccurred and ErrorMessage set on this worker.
            Worker worker = sender as Worker;

            try
            {
                Item item = (Item)e.Argument;
                // GenerateType holds the combo box SelectedIndex stored in ButtonClickNext, so the
                // combo box item order must match the GenerateType enum order. Any other value
                // falls through every branch and produces nothing, with no error reported.
                if (this._data.GenerateType == (int)GenerateType.VisioAndWordDocument)
                {
                    // In the combined case the diagram is generated and its generator disposed
                    // before the document generator is created. If the diagram fails, no document
                    // is produced.
                    using (var diagram = new DiagramGenerator(this._data))
                    {
                        diagram.Generate(item);
                    }

                    using (var document = new DocumentGenerator(this._data))
                    {
                        document.Generate(item);
                    }
                }
                else if (this._data.GenerateType == (int)GenerateType.Visio)
                {
                    using (var diagram = new DiagramGenerator(this._data))
                    {
                        diagram.Generate(item);
                    }
                }
                else if (this._data.GenerateType == (int)GenerateType.Word)
                {
                    using (var document = new DocumentGenerator(this._data))
                    {
                        document.Generate(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the top-level message reaches the user. The full exception and one level of
                // inner exception go to the trace listeners.
                worker.ErrorOccurred = true;
                worker.ErrorMessage = ex.Message;

                Trace.TraceError(string.Format("RunBook Surveyor Exception: {0}", ex.ToString()));

                if (ex.InnerException != null)
                {
                    Trace.TraceError(string.Format("RunBook Surveyor Inner Exception: {0}", ex.InnerException.ToString()));
                }
            }
        }

        /// <summary>
        /// BackgroundWorker RunWorkerCompleted event occurs on the main thread. Any exceptions during the worker DoWork that got
        /// handled will be thrown here on the main thread.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        private void BackgroundWorkerRunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Remove progress indicator
            this.DisplayGeneratingProgress(false);
            // The overlay is removed before the error check, so the controls are re-enabled
            // whether or not generation failed.
            Worker worker = sender as Worker;

            if (worker.ErrorOccurred)
            {
                MessageBoxHelper.ShowError(string.Format("An error occurred generating documents. Details: {0}", worker.ErrorMessage), "Error");
            }
        }

        /// <summary>
        /// F5 rebuilds the tree from the database. Load also resets the output kind to
        /// VisioAndWordDocument.
        /// </summary>
        private void KeyUpEventHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                this.treeView.Items.Clear();
                this.Load();
            }
        }

        private void ButtonClickBack(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new StartPage(this._data));
        }

        private void ButtonClickNext(object sender, RoutedEventArgs e)
        {
            if (!this.Verify())
            {
                return;
            }

            // The output kind is stored before the selection checks, so it is written to the
            // shared configuration even if the method returns early.
            this._data.GenerateType = this.generateType.SelectedIndex;
            // The tree holds TreeViewItem objects directly, so SelectedValue is the TreeViewItem
            // itself. With nothing selected the click does nothing.
            TreeViewItem selectedItem = (TreeViewItem)this.treeView.SelectedValue;

            if (selectedItem != null)
            {
                // Tag carries the Item set in Load or BuildTree. The server node has no Tag, so
                // item is null there, and the header check below skips it.
                Item item = (Item)selectedItem.Tag;

                if (item is Folder && !(item as Folder).ContainsPolicies())
                {
                    MessageBoxHelper.ShowInformation("The selected folder(s) contain no policies", "Information");
                    return;
                }

                // The server root node is recognised by its header matching DatabaseServer.
                // Selecting it starts no work.
                if ((selectedItem.Header as string) != this._data.DatabaseServer)
                {
                    if (this.generateType.SelectedIndex == (int)GenerateType.VisioAndWordDocument ||
                        this.generateType.SelectedIndex == (int)GenerateType.Visio)
                    {
                        // A save location is asked for only when diagrams are requested and not
                        // opened directly. Cancelling the dialog aborts before any work starts.
                        if (!this._data.OpenGeneratedDiagrams)
                        {
                            if (!this.GetSaveDiagramPath())
                            {
                                return;
                            }
                        }
                    }

                    // A click while generation is running is ignored. The buttons are also
                    // disabled by the progress overlay during a run.
                    if (!this._backgroundWorker.IsBusy)
                    {
                        //// Show a progress indicator to indicate work is being done
                        this.DisplayGeneratingProgress(true);

                        //// Set up async work on selected nodes
                        this._backgroundWorker.RunWorkerAsync(item);
                    }
                }
            }
        }

        /// <summary>
        /// Display a visual indicator while generating documents
        /// </summary>
        /// <param name="state">True does work</param>
        private void DisplayGeneratingProgress(bool state)
        {
            //// Show a progress indicator to indicate work is being done
            this.progress.Visibility = state ? Visibility.Visible : Visibility.Hidden;
            // Hidden rather than Collapsed keeps the layout stable. Disabling the tree, navigation
            // and settings stops the selection and configuration from changing while the worker
            // reads them.
            this.generatingRectangle.Visibility = state ? Visibility.Visible : Visibility.Hidden;
            this.generatingLabel.Visibility = state ? Visibility.Visible : Visibility.Hidden;
            this.treeView.Opacity = state ? 0.2 : 1;
            this.treeView.IsEnabled = !state;
            this.backButton.IsEnabled = !state;
            this.nextButton.IsEnabled = !state;
            this.settings.IsEnabled = !state;
        }

        private bool Verify()
        {
            return true;
        }

        private bool GetSaveDiagramPath()
        {
            // With individual diagrams a folder is chosen; otherwise a single .vsd file path is
            // chosen. Both go into SaveLocationPath, and false is returned whenever the dialog is
            // not confirmed with OK.
            if (this._data.GenerateIndividualDiagrams)
            {
                var dialog = new Forms.FolderBrowserDialog();
                dialog.Description = "Select the directory save location.";

                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    this._data.SaveLocationPath = dialog.SelectedPath;
                    return true;
                }
            }
            else
            {
                var dialog = new Forms.SaveFileDialog();

                dialog.Filter = "vsd files (*.vsd)|*.vsd|All files (*.*)|*.*";
                dialog.FilterIndex = 1;
                dialog.RestoreDirectory = true;
                dialog.CreatePrompt = false;
                // With OverwritePrompt off, picking an existing file gives no confirmation.
                dialog.OverwritePrompt = false;

                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    this._data.SaveLocationPath = dialog.FileName;
                    return true;
                }
            }

            return false;
        }

        private void Load()
        {
            //// Add options
            this.selectfolder.Text = "Select the folder or runbook to document";
            // Each load resets the output kind to Visio plus Word.
            this.generateType.SelectedIndex = (int)GenerateType.VisioAndWordDocument;

            //// Build tree of Opalis objects and populate
            Item rootFolder = null;

            // Only SqlException is handled here: the message is shown and the tree is left empty.
            // Any other exception propagates to the caller.
            try
            {
                var controller = new OpalisController();
                Trace.TraceInformation("Get root folder data");
                rootFolder = controller.GetRootFolder(this._data.DatabaseServer, this._data.DatabaseName);
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBoxHelper.ShowError(ex.Message, "Error");
                return;
            }

            // The tree is structured as a server node, then a "Runbooks" node tagged with the root
            // folder, then the folder contents. Header templates are looked up by key from the
            // tree view's resources.
            var serverItem = new TreeViewItem { Header = this._data.DatabaseServer };
            serverItem.IsExpanded = true;
            serverItem.HeaderTemplate = (DataTemplate)this.treeView.Resources["Server"];

            this.treeView.Items.Add(serverItem);

            var folderItem = new TreeViewItem { Header = "Runbooks" };
            folderItem.IsExpanded = true;
            folderItem.HeaderTemplate = (DataTemplate)this.treeView.Resources["PolicyFolder"];
            folderItem.Tag = rootFolder;
            serverItem.Items.Add(folderItem);

            Trace.TraceInformation("Build tree");
            this.BuildTree(rootFolder as Folder, folderItem);

            // The cursor is reset to the arrow once the tree is built. On the SqlException path
            // this line is not reached.
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// BuildTree recurses depth first: each child folder's node is filled completely before it
        /// is added to its parent. Children keep the folder's enumeration order, and items that are
        /// neither Folder nor Policy are skipped.
        /// </summary>
        private void BuildTree(Folder folder, TreeViewItem tree)
        {
            // Add FOLDER array
            foreach (Item child in folder)
            {
                if (child is Folder)
                {
                    Trace.TraceInformation(string.Format(CultureInfo.InvariantCulture, "Adding folder: {0}", child.Name));

                    var item = new TreeViewItem();
                    item.HeaderTemplate = (DataTemplate)this.treeView.Resources["Folder"];
                    item.Header = child.Name;
                    this.BuildTree(child as Folder, item);
                    item.Tag = child;
                    tree.Items.Add(item);
                }

                // Policies are leaves. They get their own template and a Tag, but no recursion.
                if (child is Policy)
                {
                    Trace.TraceInformation(string.Format(CultureInfo.InvariantCulture, "Adding runbook: {0}", child.Name));

                    var item = new TreeViewItem();
                    item.HeaderTemplate = (DataTemplate)this.treeView.Resources["Policy"];
                    item.Header = child.Name;
                    item.Tag = child;
                    tree.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Settings receives the same configuration object, so changes made there are visible here
        /// after navigating back.
        /// </summary>
        private void settings_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new SettingsPage(this._data));
        }

        private void generateType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
