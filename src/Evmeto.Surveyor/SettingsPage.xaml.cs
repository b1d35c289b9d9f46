/*
 * Edits the Orchestrator database and Visio settings held in a shared ConfigurationData. The data
 * constructor runs Load, which fills in default template paths, fills the database, stencil,
 * callout and theme lists, and copies stored values or defaults into the controls. Leaving the
 * server or template box with changed text reloads the matching lists. The database names are
 * fetched on a pool thread and marshalled back through the Dispatcher. Save copies the controls
 * back into the object, writes settings.xml and exports activity images, and the same object is
 * then handed to PolicyPage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Evmeto.Surveyor.Library.Configuration;
using Evmeto.Surveyor.Library.Opalis;
using Evmeto.Surveyor.Library.Visio;
using Evmeto.Surveyor.Properties;

namespace Evmeto.Surveyor
{
    public partial class SettingsPage
    {
        /// <summary>
        /// Set only by the data constructor and passed on to PolicyPage after saving; the
        /// parameterless constructor leaves it null and does not run Load.
        /// </summary>
        private readonly ConfigurationData _data;

        public SettingsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chaining to the parameterless constructor makes the controls exist before Load writes
        /// into them.
        /// </summary>
        public SettingsPage(ConfigurationData data) : this()
        {
            _data = data;
            Load();
        }

        private void ButtonSaveClick(object sender, RoutedEventArgs e)
        {
            // A failed check has already shown its own message; the page stays and nothing is
            // written.
            if (!Verify())
            {
                return;
            }

            // Navigation happens even if image export inside Save failed, because ExportImages
            // reports its error itself and does not rethrow.
            Save();
            NavigationService.Navigate(new PolicyPage(_data));
        }


        private void ButtonCancelClick(object sender, RoutedEventArgs e)
        {
            // With no back entry the button does nothing. Control edits are dropped, but values
            // the LostFocus handlers already stored in _data, such as a new server or template
            // path, remain on the shared object.
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Verifies the required parameters.
        /// </summary>
        /// <returns></returns>
        private bool Verify()
        {
            // Checks run in a fixed order and stop at the first failure, so only one message
            // appears per click. Stencil, callout, theme and anchor fields are not checked.
            if (string.IsNullOrEmpty(databaseServer.Text))
            {
                MessageBoxHelper.ShowError(Properties.Resources.SpecifyDatabaseServer, Properties.Resources.EmptyField);
                return false;
            }

            if (string.IsNullOrEmpty(databaseName.Text))
            {
                MessageBoxHelper.ShowError(Properties.Resources.SpecifyDatabaseName, Properties.Resources.EmptyField);
                return false;
            }

            if (string.IsNullOrEmpty(extensionsPath.Text))
            {
                MessageBoxHelper.ShowError(Properties.Resources.SpecifyExtensionsPath, Properties.Resources.EmptyField);
                return false;
            }

            // The suffix test is ordinal and case-sensitive with no trailing separator allowed:
            // C:\Opalis\Extensions passes, while C:\Opalis\extensions and C:\Opalis\Extensions\
            // fail.
            if (!extensionsPath.Text.EndsWith("\\Extensions", StringComparison.Ordinal))
            {
                MessageBoxHelper.ShowError(Properties.Resources.InvalidExtensionsPath, Properties.Resources.InvalidField);
                return false;
            }

            if (string.IsNullOrEmpty(visioTemplatePath.Text))
            {
                MessageBoxHelper.ShowError(Properties.Resources.SpecifyVisioTemplatePath, Properties.Resources.EmptyField);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves the selected parameters.
        /// </summary>
        private void Save()
        {
            // The wait cursor is turned back to the arrow by the finally block in ExportImages,
            // which runs at the end of this method.
            Mouse.OverrideCursor = Cursors.Wait;
            _data.DatabaseServer = databaseServer.Text;
            _data.DatabaseName = databaseName.Text;
            _data.ExtensionsPath = extensionsPath.Text;
            _data.VisioTemplate = visioTemplatePath.Text;
            _data.VisioStencil = activityStencil.Text;
            _data.VisioCallOut = descriptionCallout.Text;
            // The image folder is always set to the application's base directory, whatever was
            // stored before.
            _data.ImageLocation = AppDomain.CurrentDomain.BaseDirectory;
            _data.LinkFrom = linkFromAnchor.Text;
            _data.LinkTo = linkToAnchor.Text;
            // IsChecked is a nullable bool, so an indeterminate box is saved as false.
            _data.GroupAssets = groupAssets.IsChecked == true;
            _data.GenerateIndividualDiagrams = individualDiagrams.IsChecked == true;
            _data.ColorTheme = colorTheme.Text;

            // The settings file is written before the export, so the configuration is kept even if
            // exporting images fails. The relative name resolves against the current working
            // directory, where StartPage also looks for it.
            ConfigurationSerializer.Serialize(_data, "settings.xml");
            ExportImages();
        }

        /// <summary>
        /// Loads the configuration and settings data.
        /// </summary>
        private void Load()
        {
            settingsDescription.Text = "Orchestrator and Visio settings"; 
            runbookserver.Header = "Orchestrator Settings"; 

            try
            {
                // Empty paths are replaced by what VisioDataRetriever returns and stored back into
                // _data, so the list loaders and the callout default below use them.
                _data.VisioTemplate = string.IsNullOrEmpty(_data.VisioTemplate) ? VisioDataRetriever.GetVisioTemplateFile() : _data.VisioTemplate;
                _data.CallOutTemplate = string.IsNullOrEmpty(_data.CallOutTemplate) ? VisioDataRetriever.GetCallOutTemplateFile() : _data.CallOutTemplate;

                // The database list is not filled here: LoadDatabaseNames only queues the update,
                // which the Dispatcher runs after Load returns.
                LoadDatabaseNames(_data.DatabaseServer);
                LoadActivityStencils(_data.VisioTemplate);
                LoadDescriptionCallouts(_data.VisioTemplate);
                LoadColorThemes(_data.VisioTemplate);

                databaseServer.Text = _data.DatabaseServer;
                // The selection is set before the queued update has filled the list;
                // UpdateDatabaseNamesUI applies the same choice again once the names are there.
                databaseName.SelectedItem = string.IsNullOrEmpty(_data.DatabaseName) ? "Orchestrator" : _data.DatabaseName;
                extensionsPath.Text = _data.ExtensionsPath;
                visioTemplatePath.Text = _data.VisioTemplate;
                activityStencil.Text = string.IsNullOrEmpty(_data.VisioStencil) ? "Process" : _data.VisioStencil;
                // Contains is case-sensitive: a callout template path ending in SDCALL_U.VSS gives
                // "Text Callout", one ending in sdcall_u.vss gives "Word Box". A stored
                // VisioCallOut overrides either default.
                var defaultDescriptionCallOut = _data.CallOutTemplate.Contains("SDCALL_U.VSS") ? "Text Callout" : "Word Box";
                descriptionCallout.Text = string.IsNullOrEmpty(_data.VisioCallOut) ? defaultDescriptionCallOut : _data.VisioCallOut;
                colorTheme.Text = string.IsNullOrEmpty(_data.ColorTheme) ? "None" : _data.ColorTheme;
                linkFromAnchor.Text = string.IsNullOrEmpty(_data.LinkFrom) ? "Bottom" : _data.LinkFrom;
                linkToAnchor.Text = string.IsNullOrEmpty(_data.LinkTo) ? "Top" : _data.LinkTo;
                groupAssets.IsChecked = _data.GroupAssets;
                individualDiagrams.IsChecked = _data.GenerateIndividualDiagrams;

                Mouse.OverrideCursor = Cursors.Arrow;
            }
            catch (Exception exc)
            {
                // Clearing the template path means a later LostFocus on the template box with any
                // non-empty text differs from the stored value and reloads the lists.
                _data.VisioTemplate = string.Empty;
                MessageBoxHelper.ShowError(exc.Message, "Error");
                Trace.TraceError($"RunBook Surveyor Exception: {exc}");
                if (exc.InnerException != null)
                    Trace.TraceError($"RunBook Surveyor Inner Exception: {exc.InnerException}");
            }
        }

        /// <summary>
        /// Loads the database names.
        /// </summary>
        /// <param name="databaseServer">The database server.</param>
        private void LoadDatabaseNames(string databaseServer)
        {
            // Runs on the UI thread when called from Load and on a pool thread when started from
            // DatabaseServerLostFocus. The result always reaches the controls through
            // Dispatcher.BeginInvoke, so the list is never touched from the pool thread. An empty
            // server name skips the lookup and leaves the list as it is.
            try
            {
                if (!string.IsNullOrEmpty(databaseServer))
                {
                    var controller = new OpalisController();
                    var databaseNames = controller.GetDatabaseNames(databaseServer);

                    // Background priority queues the update behind pending input and rendering
                    // work; the update also resets the cursor set in DatabaseServerLostFocus.
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new UpdateDatabaseNamesUIDelegate(UpdateDatabaseNamesUI), databaseNames);
                }
            }
            catch (Exception exc)
            {
                // Clearing the stored server makes the LostFocus comparison differ next time, so
                // leaving the box with the same text retries the lookup. From a pool thread it is
                // cleared on the UI thread, after any Save and navigation, and only while this page
                // is still shown, so the server saved for the next page stays.
                if (Dispatcher.CheckAccess())
                    _data.DatabaseServer = string.Empty;
                else
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { if (IsLoaded) _data.DatabaseServer = string.Empty; }));
                Trace.TraceError($"RunBook Surveyor Exception: {exc}");
                if (exc.InnerException != null)
                    Trace.TraceError($"RunBook Surveyor Inner Exception: {exc.InnerException}");

                // The message is queued at Normal priority, so it runs before the
                // Background-priority clear queued above, and ShowErrorMessage also restores the
                // arrow cursor.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ShowErrorMessageDelegate(ShowErrorMessage), "An error has occured loading the Database Names");
            }
        }

        /// <summary>
        /// Loads the activity stencils.
        /// </summary>
        /// <param name="templatePath">The template path.</param>
        private void LoadActivityStencils(string templatePath)
        {
            try
            {
                // An empty path leaves the list and its items untouched.
                if (!string.IsNullOrEmpty(templatePath))
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    // The list is emptied before the retriever runs, so a failure leaves it empty
                    // rather than holding the previous template's stencils.
                    activityStencil.Items.Clear();
                    var existingStencils = VisioDataRetriever.GetActivityStencil(templatePath);
                    foreach (var stencil in existingStencils)
                    {
                        activityStencil.Items.Add(stencil);
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.TraceError($"RunBook Surveyor Exception: {exc}");
                if (exc.InnerException != null)
                    Trace.TraceError($"RunBook Surveyor Inner Exception: {exc.InnerException}");
                MessageBoxHelper.ShowError($"An error has occurred loading the Activity Stencils. Details: {exc.Message}", "Error");
            }
            finally
            {
                // The arrow is restored on every path, including the empty-path case where no wait
                // cursor was set.
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Loads the Description Callouts.
        /// </summary>
        /// <param name="templatePath">The template path.</param>
        private void LoadDescriptionCallouts(string templatePath)
        {
            // Follows the same pattern as LoadActivityStencils: skip on an empty path, clear
            // first, fill from VisioDataRetriever, trace and show failures, and restore the arrow
            // cursor.
            try
            {
                if (!string.IsNullOrEmpty(templatePath))
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    descriptionCallout.Items.Clear();
                    var calloutStencils = VisioDataRetriever.GetDescriptionCallout(templatePath);
                    foreach (var callout in calloutStencils)
                    {
                        descriptionCallout.Items.Add(callout);
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.TraceError($"RunBook Surveyor Exception: {exc}");
                if (exc.InnerException != null)
                    Trace.TraceError($"RunBook Surveyor Inner Exception: {exc.InnerException}");
                MessageBoxHelper.ShowError($"An error has occurred loading the Description Callouts. Details: {exc.Message}", "Error");
            }
            finally
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Loads the color themes.
        /// </summary>
        /// <param name="templatePath">The template path.</param>
        private void LoadColorThemes(string templatePath)
        {
            // Same clear-then-fill pattern for the theme names; the arrow cursor is restored
            // whether or not loading succeeded.
            try
            {
                if (!string.IsNullOrEmpty(templatePath))
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    colorTheme.Items.Clear();
                    var themeNames = VisioDataRetriever.GetThemeNames(templatePath);
                    foreach (var theme in themeNames)
                    {
                        colorTheme.Items.Add(theme);
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.TraceError($"RunBook Surveyor Exception: {exc}");
                if (exc.InnerException != null)
                    Trace.TraceError($"RunBook Surveyor Inner Exception: {exc.InnerException}");
                MessageBoxHelper.ShowError($"An error has occurred loading the Color Themes. Details: {exc.Message}", "Error");
            }
            finally
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Exports the images.
        /// </summary>
        private void ExportImages()
        {
            // Errors are traced and shown here but not rethrown, so Save returns normally after a
            // failed export.
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                var controller = new OpalisController();
                if (!System.IO.Directory.Exists(_data.ImageLocation))
                    System.IO.Directory.CreateDirectory(_data.ImageLocation);

                // Bitmaps are read from the extensions folder that Verify required to end in
                // \Extensions and written to the image folder set in Save.
                controller.ExportBitmaps(_data.ExtensionsPath, _data.ImageLocation); 
            }
            catch (Exception exc)
            {
                Trace.TraceError($"RunBook Surveyor Exception: {exc}");
                if (exc.InnerException != null)
                    Trace.TraceError($"RunBook Surveyor Inner Exception: {exc.InnerException}");
                MessageBoxHelper.ShowError($"An error has occurred exporting the activity images. Details: {exc.Message}", "Error");
            }
            finally
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }

        }

        /// <summary>
        /// Loads the database names.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void DatabaseServerLostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (System.Windows.Controls.TextBox)e.OriginalSource;
            // Reloads only when the box is non-empty and its text differs from the stored server.
            // Storing the new name before the lookup starts means leaving the box again with the
            // same text does not start a second lookup.
            if (!string.IsNullOrEmpty(databaseServer.Text) && _data.DatabaseServer != textBox.Text)
            {
                // The wait cursor stays until UpdateDatabaseNamesUI or ShowErrorMessage runs on
                // the UI thread.
                Mouse.OverrideCursor = Cursors.Wait; 
                _data.DatabaseServer = textBox.Text;

                var loadDatabaseNames = new GetDatabaseNamesDelegate(LoadDatabaseNames);
                // Delegate BeginInvoke runs LoadDatabaseNames on a thread-pool thread with no
                // callback, so the UI stays responsive and the outcome is reported only through
                // the Dispatcher calls inside it.
                loadDatabaseNames.BeginInvoke(_data.DatabaseServer, null, null);
            }
        }

        /// <summary>
        /// Loads the activity stencils and description callout.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void VisioTemplatePathLostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (System.Windows.Controls.TextBox)e.OriginalSource;
            // Unlike the server box there is no empty check: clearing the path stores an empty
            // template, the loaders skip it, and the lists keep their old items while the
            // selections below are reset.
            if (_data.VisioTemplate != textBox.Text)
            {
                _data.VisioTemplate = textBox.Text;
                LoadActivityStencils(_data.VisioTemplate);
                LoadDescriptionCallouts(_data.VisioTemplate);
                LoadColorThemes(_data.VisioTemplate); 
                
                // Selections go back to the defaults Load uses. The callout default is taken from
                // CallOutTemplate, which this handler does not change, not from the newly entered
                // template.
                activityStencil.SelectedItem = "Process";
                descriptionCallout.SelectedItem = _data.CallOutTemplate.Contains("SDCALL_U.VSS") ? "Text Callout" : "Word Box";
                colorTheme.SelectedItem = "None";
            }
        }

        /// <summary>
        /// Sets the extension path.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ExtensionPathButtonClick(object sender, RoutedEventArgs e)
        {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderDialog.ShowNewFolderButton = false;
            folderDialog.Description = "Select the Opalis extensions folder path.";

            // Cancelling the dialog keeps the current path; the chosen folder is checked for the
            // \Extensions suffix only when Save runs Verify.
            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                extensionsPath.Text = folderDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Sets the visio path template.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void VisioTemplatePathButtonClick(object sender, RoutedEventArgs e)
        {
            var fileDialog = new System.Windows.Forms.OpenFileDialog();
            fileDialog.Title = "Select the Visio template file.";

            if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Setting Text in code does not raise LostFocus, so the stencil, callout and theme
                // lists reload only when the template box later loses focus with the new path.
                visioTemplatePath.Text = fileDialog.FileName;
            }
        }

        /// <summary>
        /// Updates the extension path UI.
        /// </summary>
        /// <param name="extensionPath">The extension path.</param>
        private void UpdateExtensionPathUI(string extensionPath)
        {
            // Restores the arrow cursor along with setting the new path text.
            Mouse.OverrideCursor = Cursors.Arrow;
            extensionsPath.Text = extensionPath;
        }

        /// <summary>
        /// Updates the database names UI.
        /// </summary>
        /// <param name="databaseNames">The database names.</param>
        private void UpdateDatabaseNamesUI(IEnumerable<string> databaseNames)
        {
            // Runs on the UI thread through the Dispatcher and ends the wait cursor started by
            // DatabaseServerLostFocus. The list is rebuilt, then the stored database name is
            // selected, or "Orchestrator" when none is stored.
            Mouse.OverrideCursor = Cursors.Arrow;
            databaseName.Items.Clear();
            foreach (var name in databaseNames)
            {
                databaseName.Items.Add(name);
            }
            databaseName.SelectedItem = string.IsNullOrEmpty(_data.DatabaseName) ? "Orchestrator" : _data.DatabaseName;
        }

        /// <summary>
        /// Shows the error message.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        private void ShowErrorMessage(string errorMessage)
        {
            // Dispatcher target for the failure path in LoadDatabaseNames; the cursor is reset
            // before the modal message box opens.
            Mouse.OverrideCursor = Cursors.Arrow;
            MessageBoxHelper.ShowError(errorMessage, "Error");
        }

        /// <summary>
        /// Matches LoadDatabaseNames so it can be started asynchronously with BeginInvoke.
        /// </summary>
        private delegate void GetDatabaseNamesDelegate(string databaseServer);

        /// <summary>
        /// Typed delegates that let Dispatcher.BeginInvoke pass a single argument to
        /// ShowErrorMessage and UpdateDatabaseNamesUI.
        /// </summary>
        private delegate void ShowErrorMessageDelegate(string errorMessage);

        private delegate void UpdateDatabaseNamesUIDelegate(IEnumerable<string> databaseNames);
    }
}
