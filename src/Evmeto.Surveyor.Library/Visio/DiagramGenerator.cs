/*
 * Draws runbooks from a SQL database as Visio diagrams. Generate walks a Folder tree depth first.
 * For each Policy it gets a page and drops the runbook's objects, with their descriptions and
 * images. It then glues connectors for links and loops onto those shapes and adds a title.
 * DropObjects returns the shapes keyed by object UniqueID, and DropConnectors and DropLoops draw
 * only between shapes found in that dictionary, so objects must be dropped first. One
 * SqlConnection, opened in the constructor, serves every query and is closed in Dispose. With
 * GenerateIndividualDiagrams each runbook gets its own Visio instance and document; otherwise
 * runbooks become pages of one shared document.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Evmeto.Surveyor.Library.Configuration;
using Evmeto.Surveyor.Library.Database;
using Evmeto.Surveyor.Library.Tree;
using Microsoft.Office.Interop.Visio;
using Application = Microsoft.Office.Interop.Visio.Application;
using Page = Microsoft.Office.Interop.Visio.Page;

namespace Evmeto.Surveyor.Library.Visio
{
    /// <summary>
    /// Used to build a diagram of an object
    /// </summary>
    public class DiagramGenerator : IDisposable
    {
        private readonly ConfigurationData _configurationData;
        /// <summary>
        /// DropConnectors and AddConnectorTitle run commands while the outer link reader on this
        /// same connection is still open. SqlClient allows that only when multiple active result
        /// sets are enabled on the connection.
        /// </summary>
        private readonly SqlConnection _sqlConnection;

        /// <summary>
        /// Creates a new Visio diagram builder
        /// </summary>
        /// <param name="configurationData">Diagram generation settings</param>
        public DiagramGenerator(ConfigurationData configurationData)
        {
            _configurationData = configurationData;

            var db = new SqlDatabase(_configurationData.DatabaseServer, _configurationData.DatabaseName);
            // The connection is opened here, so an unreachable server or database makes the
            // constructor throw before any Visio instance is started. The cast is needed because
            // every query below builds a SqlCommand on this connection.
            _sqlConnection = (SqlConnection)db.CreateOpenConnection();

            // Initialized and PageCount matter only in single-document mode. Initialized records
            // that the shared Visio document exists, and PageCount counts the runbook pages put
            // into it.
            Initialized = false;
            PageCount = 0;
        }

        /// <summary>
        /// Gets the Visio application
        /// </summary>
        public Application Application { get; private set; }

        /// <summary>
        /// Gets the Visio window
        /// </summary>
        public Window Window { get; private set; }

        /// <summary>
        /// Gets the Visio document
        /// </summary>
        public Document Document { get; private set; }

        /// <summary>
        /// Gets the Visio template
        /// </summary>
        public Document Template { get; private set; }

        /// <summary>
        /// Gets whether initialization is complete
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// Gets the number of pages in a document
        /// </summary>
        public int PageCount { get; private set; }

        /// <summary>
        /// Closes the database connection, and saves the Visio document if required
        /// </summary>
        public void Dispose()
        {
            _sqlConnection.Close();

            // In single-document mode that is not left open, the shared document is saved only
            // here, once a runbook has started it. SaveLocationPath, the chosen file, is passed as
            // the file name and also combined as the folder; Path.Combine keeps the rooted second
            // path, so the document is saved to that file.
            if (!_configurationData.GenerateIndividualDiagrams && !_configurationData.OpenGeneratedDiagrams && Initialized)
            {
                SaveDocument(_configurationData.SaveLocationPath);
            }
            else if (!_configurationData.OpenGeneratedDiagrams && Application != null)
            {
                // A hidden instance that a failed runbook left unsaved is quit here.
                Application.Quit();
            }
        }

        /// <summary>
        /// Starts Visio and sets all four Visio properties: a blank drawing that receives the
        /// pages, the configured template opened docked so Drop can use its masters, and the active
        /// window zoomed out. Each call replaces the previous references, so in individual mode
        /// they point at the latest runbook's instance.
        /// </summary>
        private void InitializeVisio()
        {
            if (_configurationData.OpenGeneratedDiagrams)
            {
                // With OpenGeneratedDiagrams set, a visible Visio instance is started; otherwise
                // an invisible one is started, and it is quit after saving or on Dispose.
                var type = Marshal.GetTypeFromCLSID(new Guid("00021A20-0000-0000-C000-000000000046"));
                Application = (Application)Activator.CreateInstance(type);
            }
            else
            {
                var type = Marshal.GetTypeFromCLSID(new Guid("000D0A26-0000-0000-C000-000000000046"));
                Application = (Application)(InvisibleApp)Activator.CreateInstance(type);
            }
            Document = Application.Documents.Add("");
            Template = Application.Documents.OpenEx(_configurationData.VisioTemplate, (short)VisOpenSaveArgs.visOpenDocked);
            Window = Application.ActiveWindow;
            // Zoom takes a fraction, so 0.2 shows the drawing at 20 percent.
            Window.Zoom = 0.2;
        }

        /// <summary>
        /// Returns the page the next runbook is drawn on, taken as Application.ActivePage with
        /// ColorTheme applied. Individual mode starts a new instance on every call. In shared mode
        /// the first call starts Visio and keeps the new document's first page, leaving PageCount
        /// at 1 with no page added. The second call adds a page and sets PageCount to 2, and so on.
        /// </summary>
        private Page GetPage()
        {
            if (_configurationData.GenerateIndividualDiagrams)
            {
                InitializeVisio();
            }
            else
            {
                if (!Initialized)
                {
                    InitializeVisio();
                    Initialized = true;
                }

                if (PageCount != 0)
                {
                    Document.Pages.Add();
                }

                PageCount += 1;
            }

            var activePage = Application.ActivePage;
            activePage.SetTheme(_configurationData.ColorTheme);
            return activePage;
        }

        /// <summary>
        /// Saves the current document, then closes it and quits the instance. A null or empty name
        /// throws before anything is saved, so in single-document mode Dispose throws when
        /// SaveLocationPath is empty.
        /// </summary>
        private void SaveDocument(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            // In individual mode fileName is a bare name, so SaveLocationPath acts as the folder:
            // D:\Out and Ops-Backup.vsd give D:\Out\Ops-Backup.vsd.
            Document.SaveAs(Path.Combine(_configurationData.SaveLocationPath, fileName));
            Document.Close();
            Application.Quit();
            // Clearing Application keeps Dispose from calling Quit again on the instance that was
            // just closed.
            Application = null;
        }

        /// <summary>
        /// Dive into a runbook and create a diagram of the different objects
        /// </summary>
        /// <param name="item">Item to generate for</param>
        public void Generate(Item item)
        {
            // Folders are expanded recursively, so nested runbooks are drawn in enumeration order.
            // Items that are neither Folder nor Policy are skipped.
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            if (item is Folder)
            {
                foreach (var child in item as Folder)
                {
                    Generate(child);
                }
            }
            else if (item is Policy)
            {
                // GetPage runs before the private overload, so the Visio instance and page already
                // exist when the template check and the drawing run.
                Generate(GetPage(), item as Policy);
            }
        }

        /// <summary>
        /// Generates a Visio diagram for an individual runbook item
        /// </summary>
        /// <param name="page">Page to save diagram</param>
        /// <param name="policy">Runbook to generate diagram for</param>
        private void Generate(Page page, Policy policy)
        {
            // Draws one runbook onto page: objects, connectors and loops first, then the page is
            // sized and a title is added above the content. In individual mode, when diagrams are
            // not left open, it also saves the document and quits the instance.
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            if (policy == null)
            {
                throw new ArgumentNullException("policy");
            }

            Trace.WriteLine(string.Empty);
            Trace.TraceInformation("=> Generating Visio Diagram");

            // The template file is checked for each runbook, and a missing file stops the whole
            // run with an exception.
            if (!VisioTemplateExists())
            {
                Trace.TraceError("Could not find Visio Template");
                throw new ApplicationException("Could not find Visio Template");
            }

            var objects = DropObjects(page, policy);
            DropConnectors(page, objects, policy);
            DropLoops(page, objects, policy);

            // After the page is fitted to the shapes, its width and height are read back as
            // formula strings with units, such as 10 in.
            page.ResizeToFitContents();

            var pageWidth = page.PageSheet.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowPage, (short)VisCellIndices.visPageWidth].FormulaU;
            var initialHeight = page.PageSheet.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowPage, (short)VisCellIndices.visPageHeight].FormulaU;

            // Everything from the first space on is cut to leave the number, and one unit is added
            // as room for the title: 6 in gives 6, then 7. A formula without a space makes IndexOf
            // return -1, and Remove then throws ArgumentOutOfRangeException.
            var newPageHeight = Convert.ToDouble(initialHeight.Remove(initialHeight.IndexOf(" "), (initialHeight.Length - (initialHeight.IndexOf(" ")))));
            newPageHeight = newPageHeight + 1;

            // A runbook with exactly one object gets a fixed 4 by 3 inch page. Its title is
            // centred at x = 2, half an inch below the top (3 - 0.5 = 2.5), and spans the full 4
            // inch width. A runbook with no objects takes the other branch.
            if (objects.Count == 1)
            {
                page.PageSheet.CellsU["PageHeight"].FormulaU = "3 in";
                page.PageSheet.CellsU["PageWidth"].FormulaU = "4 in";
                var pageHeight = page.PageSheet.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowPage, (short)VisCellIndices.visPageHeight].FormulaU;
                var newHeight = Convert.ToDouble(pageHeight.Remove(pageHeight.IndexOf(" "), (pageHeight.Length - (pageHeight.IndexOf(" "))))) - 0.5;
                DropTitle(page, policy, 2, newHeight, 4);
            }
            else
            {
                // The height is written with its unit, so the height read back just below has the
                // space that the unit-stripping parse cuts at.
                page.PageSheet.CellsU["PageHeight"].FormulaU = string.Format("{0} in", newPageHeight);
                var pageHeight = page.PageSheet.CellsSRC[(short)VisSectionIndices.visSectionObject, (short)VisRowIndices.visRowPage, (short)VisCellIndices.visPageHeight].FormulaU;
                var newHeight = Convert.ToDouble(pageHeight.Remove(pageHeight.IndexOf(" "), (pageHeight.Length - (pageHeight.IndexOf(" "))))) - 0.5;
                // Continuing the example with a 10 in width: the title is centred at x = 5 and
                // stretched to 10 inches. With the new 7 inch height it sits at y = 6.5.
                var titleX = Convert.ToDouble(pageWidth.Remove(pageWidth.IndexOf(" "), (pageWidth.Length - (pageWidth.IndexOf(" "))))) / 2;
                DropTitle(page, policy, titleX, newHeight, Convert.ToDouble(pageWidth.Remove(pageWidth.IndexOf(" "), (pageWidth.Length - (pageWidth.IndexOf(" "))))));
            }

            if (_configurationData.GenerateIndividualDiagrams && !_configurationData.OpenGeneratedDiagrams)
            {
                // DropTitle has already renamed the page to Folder\Runbook. The backslash is
                // replaced to make one file name, so Ops\Backup becomes Ops-Backup.vsd, which
                // SaveDocument places in SaveLocationPath.
                var saveName = string.Concat(page.Name.Replace('\\', '-'), ".vsd");
                Trace.TraceInformation("Saving Visio Diagram: " + saveName);
                SaveDocument(saveName);
            }
            Trace.TraceInformation("=> Generating Visio Diagram Complete");
        }

        /// <summary>
        /// Drops the template's Process master as the title box at the given point. The box shows
        /// runbook and folder on two lines in 20 point text, with its width set to docWidth.
        /// </summary>
        private void DropTitle(Page page, Policy policy, double titleX, double titleY, double docWidth)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            if (policy == null)
            {
                throw new ArgumentNullException("policy");
            }

            var title = page.Drop(Template.Masters["Process"], titleX, titleY);
            title.Text = "Runbook : " + policy.Name + "\nFolder : " + policy.FolderName;
            Trace.TraceInformation("==> DropTitle title: " + title.Text);
            title.CellsU["Char.Size"].Formula = "=20 pt.";
            title.CellsU["Width"].Formula = string.Format("= {0} in", docWidth);
            // The page name set here is what individual mode later uses as the file name.
            page.Name = string.Concat(policy.FolderName, "\\", policy.Name);
        }

        /// <summary>
        /// Drops one shape per row and returns the shapes keyed by UniqueID as a string. Connectors
        /// and loops later find their ends by these keys. A repeated UniqueID would make
        /// Dictionary.Add throw.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private IDictionary<string, Microsoft.Office.Interop.Visio.Shape> DropObjects(Page page, Item item)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            Trace.TraceInformation("==> Dropping Visio Objects");
            var objects = new Dictionary<string, Microsoft.Office.Interop.Visio.Shape>();
            // Rows are the runbook's children that are not deleted and not of the one excluded
            // ObjectType.
            var query = "select Enabled, UniqueID, ObjectType, Name, Description, PositionX, PositionY from OBJECTS WHERE ParentID = @parentId AND ObjectType <> '7A65BD17-9532-4D07-A6DA-E0F89FA0203E' AND Deleted = 0";
            Trace.TraceInformation(string.Format("==> DropObjects query: {0}", query));
            var command = new SqlCommand(query, _sqlConnection);
            // A null UniqueId is sent as DBNull. Under default ANSI null handling, ParentID = NULL
            // matches no row, so the runbook gets no objects.
            command.Parameters.AddWithValue("@parentId", (object)item.UniqueId ?? DBNull.Value);

            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var shape = DropObject(page, reader);
                    objects.Add(Convert.ToString(reader["UniqueID"]), shape);
                }
            }
            return objects;
        }

        /// <summary>
        /// Drops one object with the configured stencil master, labels it, adds its description
        /// callout and its image, and optionally groups shape and image. The returned shape is the
        /// one connectors glue to, even when it has been grouped.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private Microsoft.Office.Interop.Visio.Shape DropObject(Page page, SqlDataReader reader)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            var template = Template.Masters[_configurationData.VisioStencil];
            // Clearing the selection keeps shapes left selected from earlier drops out of the
            // callout connection and the grouping below, since both work on the window's
            // selection.
            Application.ActiveWindow.DeselectAll();

            // Database positions are divided by 50 into drawing units, shifted by 7 and negated,
            // so larger PositionY values sit lower on the page. For example, PositionX 250 and
            // PositionY 100 give x = 5 and y = -(2 + 7) = -9.
            var x = Convert.ToDouble(reader["PositionX"]);
            var y = Convert.ToDouble(reader["PositionY"]);
            x = x / 50;
            y = y / 50 + 7;
            y = y * -1;
            var name = Convert.ToString(reader["Name"]);
            Trace.WriteLine(string.Empty);
            Trace.TraceInformation("===> DropObject object: " + name);
            var shape = page.Drop(template, x, y);
            // Convert.ToBoolean throws on DBNull, so a NULL Enabled value stops the diagram.
            var enabled = Convert.ToBoolean(reader["Enabled"]);

            if (enabled)
            {
                shape.Text = name;
            }
            else
            {
                shape.Text = name + " (DISABLED)";
            }

            // The top margin moves the label down inside the shape, below the image that DropImage
            // places 0.1 above the same point.
            shape.CellsU["TopMargin"].Formula = "= 0.5";
            DropDescription(page, reader, shape);
            var image = DropImage(page, reader);

            // Grouping joins the shape and its image so they move together. The dictionary still
            // holds the inner shape, not the group.
            if (_configurationData.GroupAssets)
            {
                GroupShapes(shape, image);
            }
            return shape;
        }

        /// <summary>
        /// Adds a callout only for rows whose Description is not NULL. The callout stencil is
        /// opened hidden for each such object and closed once the callout is placed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes"), SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults")]
        private void DropDescription(Page page, SqlDataReader reader, Microsoft.Office.Interop.Visio.Shape target)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            if (!Convert.IsDBNull(reader["Description"]))
            {
                Trace.TraceInformation("===> DropDescription");
                var template = Application.Documents.OpenEx(_configurationData.CallOutTemplate, (short)VisOpenSaveArgs.visOpenHidden);
                // DropCallout is looked up by reflection on the page object's runtime type. When
                // found, it is called with the callout master and the target. Otherwise the
                // callout is dropped at a fixed offset and joined to the target through the
                // selection.
                var dropCallout = page.GetType().GetMethod("DropCallout");

                if (dropCallout != null)
                {
                    var callout = (Microsoft.Office.Interop.Visio.Shape)dropCallout.Invoke(page, new object[] { template.Masters.get_ItemU(_configurationData.VisioCallOut), target });
                    callout.Text = Convert.ToString(reader["Description"]);
                }
                else
                {
                    // The fallback places the callout 0.2 to the right of the object and 0.875
                    // below it. PositionX 250 and PositionY 100 give (5.2, -9.875), against the
                    // shape's (5, -9).
                    var x = Convert.ToDouble(reader["PositionX"]);
                    var y = Convert.ToDouble(reader["PositionY"]);
                    x = x / 50 + 0.2;
                    y = y / 50 + 7.875;
                    y = y * -1;
                    var callout = page.Drop(template.Masters.get_ItemU(_configurationData.VisioCallOut), x, y);
                    callout.Text = Convert.ToString(reader["Description"]);
                    // Target and callout are added to the selection, and ConnectShapes joins the
                    // selected shapes with a connector.
                    Application.ActiveWindow.Select(target, (short)VisSelectArgs.visSelect);
                    Application.ActiveWindow.Select(callout, (short)VisSelectArgs.visSelect);
                    Application.ActiveWindow.Selection.ConnectShapes();
                }
                template.Close();
            }
        }

        /// <summary>
        /// Drops the object's picture just above its position. It uses the file named by the row's
        /// ObjectType in braces if that file exists, otherwise the fallback image. A missing
        /// fallback file stops the run even when the type's own file exists.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private Microsoft.Office.Interop.Visio.Shape DropImage(Page page, SqlDataReader reader)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            var x = Convert.ToDouble(reader["PositionX"]);
            var y = Convert.ToDouble(reader["PositionY"]);
            x = x / 50;
            y = y / 50 + 7;
            y = y * -1;
            var image = Convert.ToString(reader["ObjectType"]);

            if (!File.Exists(_configurationData.ImageLocation + "\\{DDDDDDDD-DDDD-DDDD-DDDD-DDDDDDDDDDDD}.jpg"))
            {
                Trace.TraceError("Could not located object images. Open settings and resave.");
                throw new ApplicationException("Could not located object images. Open settings and resave.");
            }

            string importLocation;
            // For ObjectType abc the file is ImageLocation + \{abc}.jpg. Page.Import puts the
            // picture on the page and returns it as a shape.
            var importMaster = File.Exists(_configurationData.ImageLocation + "\\{" + image + "}.jpg") ? page.Import(importLocation = _configurationData.ImageLocation + "\\{" + image + "}.jpg") : page.Import(importLocation = _configurationData.ImageLocation + "\\{DDDDDDDD-DDDD-DDDD-DDDD-DDDDDDDDDDDD}.jpg");
            Trace.TraceInformation(string.Format("===> DropImage: {0}", importLocation));

            // A copy of the imported picture is dropped at the object's point, 0.1 higher. The
            // imported original is then deleted, leaving one picture.
            var importIcon = page.Drop(importMaster, x, y + 0.1);
            importMaster.Delete();
            return importIcon;
        }

        /// <summary>
        /// Draws each link that touches an object of this runbook. The query is DISTINCT on the
        /// link columns, so a link between two objects of the same runbook comes back once,
        /// although it matches on both ends.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void DropConnectors(Page page, IDictionary<string, Microsoft.Office.Interop.Visio.Shape> objects, Policy policy)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            if (objects == null)
            {
                throw new ArgumentNullException("objects");
            }

            if (policy == null)
            {
                throw new ArgumentNullException("policy");
            }
            Trace.WriteLine(string.Empty);
            Trace.TraceInformation("==> DropConnectors");

            var link = new SqlCommand("select DISTINCT LINKS.UniqueID As LID, SourceObject, TargetObject, Color from LINKS, OBJECTS, POLICIES where ((LINKS.SourceObject = OBJECTS.UniqueID OR LINKS.TargetObject = OBJECTS.UniqueID) AND OBJECTS.ParentID = POLICIES.UniqueID AND POLICIES.UniqueID = @policyId)", _sqlConnection);
            link.Parameters.AddWithValue("@policyId", (object)policy.UniqueId ?? DBNull.Value);
            using (var reader = link.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The deleted check names the database explicitly, with a fixed fallback name
                    // when DatabaseName is empty. Doubling ] keeps a name that contains ] inside
                    // the bracketed identifier.
                    var dbName = string.IsNullOrEmpty(_configurationData.DatabaseName) ? "Orchestrator" : _configurationData.DatabaseName;
                    var deletedCommand = new SqlCommand("SELECT Deleted FROM [" + dbName.Replace("]", "]]") + "].[dbo].[OBJECTS] where UniqueID = @linkId", _sqlConnection);
                    deletedCommand.Parameters.AddWithValue("@linkId", reader["LID"]);

                    using (var deletedReader = deletedCommand.ExecuteReader())
                    {
                        while (deletedReader.Read())
                        {
                            // Only links whose own OBJECTS row says not deleted are drawn. A link
                            // with no such row is skipped, and a NULL Deleted value makes the cast
                            // throw.
                            if (!(bool)deletedReader["Deleted"])
                            {
                                DropConnector(page, objects, reader);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws one link as a connector glued between two shapes from the dictionary. A link whose
        /// source or target was not dropped on this page, such as one reaching another runbook's
        /// object or an excluded type, is skipped.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void DropConnector(Page page, IDictionary<string, Microsoft.Office.Interop.Visio.Shape> objects, SqlDataReader reader)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            if (objects == null)
            {
                throw new ArgumentNullException("objects");
            }

            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            Microsoft.Office.Interop.Visio.Shape source;
            Microsoft.Office.Interop.Visio.Shape target;
            var sourceId = Convert.ToString(reader["SourceObject"]);
            var targetId = Convert.ToString(reader["TargetObject"]);

            if (objects.TryGetValue(sourceId, out source) && objects.TryGetValue(targetId, out target))
            {
                Trace.TraceInformation("===> DropConnector");

                var template = Template.Masters["Dynamic Connector"];
                // The connector is dropped at the origin and reaches its place only when both ends
                // are glued below.
                var line = page.Drop(template, 0, 0);

                Trace.TraceInformation("===> Setting End Arrow");
                line.CellsU["EndArrow"].Formula = "= 4";
                Trace.TraceInformation("===> Getting Line Color");
                var lineColour = GetLineColourString(reader);
                Trace.TraceInformation(string.Format("===> Setting Line Color : {0}", lineColour));
                // A color formula that Visio rejects is only traced, and the connector keeps its
                // current color.
                try
                {
                    line.CellsU["LineColor"].Formula = lineColour;
                }
                catch (Exception)
                {
                    Trace.TraceInformation(string.Format("===> Failed Setting Line Color : {0}", lineColour));
                }

                // Glue targets are the Align cells named by the settings. For example, LinkFrom
                // Right and LinkTo Left glue the source's AlignRight to the target's AlignLeft.
                line.CellsU["BeginX"].GlueTo(source.get_CellsU("Align" + _configurationData.LinkFrom));
                line.CellsU["EndX"].GlueTo(target.get_CellsU("Align" + _configurationData.LinkTo));

                AddConnectorTitle(reader, line);
                // Sending the connector to the back makes the object shapes draw over it.
                line.SendToBack();
            }
        }

        /// <summary>
        /// Draws a loop marker for each enabled loop setting on an object of this runbook.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void DropLoops(Page page, IDictionary<string, Microsoft.Office.Interop.Visio.Shape> objects, Policy policy)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            if (objects == null)
            {
                throw new ArgumentNullException("objects");
            }

            if (policy == null)
            {
                throw new ArgumentNullException("policy");
            }

            Trace.WriteLine(string.Empty);
            Trace.TraceInformation("==> DropLoops");

            var query = "select Objectlooping.UniqueID As OUID, DelaybetweenAttempts, Name from objectlooping, objects where objects.uniqueid = objectlooping.uniqueID and objectlooping.enabled = 1 AND objects.parentID = @parentId";
            Trace.TraceInformation(string.Format("==> DropLoops query: {0}", query));
            var loop = new SqlCommand(query, _sqlConnection);
            loop.Parameters.AddWithValue("@parentId", (object)policy.UniqueId ?? DBNull.Value);

            using (var reader = loop.ExecuteReader())
            {
                while (reader.Read())
                {
                    DropLoop(page, objects, reader);
                }
            }
        }

        /// <summary>
        /// Draws a connector from the right of the looping object's shape to its top. Loop rows
        /// whose object was not dropped on this page are skipped.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void DropLoop(Page page, IDictionary<string, Microsoft.Office.Interop.Visio.Shape> objects, SqlDataReader reader)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            if (objects == null)
            {
                throw new ArgumentNullException("objects");
            }

            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            Microsoft.Office.Interop.Visio.Shape loop;
            var ouid = Convert.ToString(reader["OUID"]);

            if (objects.TryGetValue(ouid, out loop))
            {
                Trace.TraceInformation("===> DropLoop");
                var template = Template.Masters["Dynamic Connector"];
                var line = page.Drop(template, 0, 0);

                line.CellsU["EndArrow"].Formula = "= 4";
                line.CellsU["BeginX"].GlueTo(loop.get_CellsU("AlignRight"));
                line.CellsU["EndX"].GlueTo(loop.get_CellsU("AlignTop"));

                // A NULL delay converts to an empty string and leaves the loop unlabelled. The
                // reader finds DelayBetweenAttempts although the query spells it differently,
                // because SqlDataReader falls back to a case-insensitive name match.
                if (!string.IsNullOrEmpty(Convert.ToString(reader["DelayBetweenAttempts"])))
                {
                    line.Text = "Loop every " + Convert.ToString(reader["DelayBetweenAttempts"]) + " seconds";
                }
            }
        }

        /// <summary>
        /// Labels the connector with its link's name from OBJECTS. The plain name Link leaves the
        /// text unchanged. If several rows come back, the last one that is not Link wins.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults")]
        private void AddConnectorTitle(SqlDataReader reader, Microsoft.Office.Interop.Visio.Shape line)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (line == null)
            {
                throw new ArgumentNullException("line");
            }
            var query = "select DISTINCT Name, LINKS.UniqueID from LINKS, OBJECTS WHERE OBJECTS.UniqueID = LINKS.UniqueID AND LINKS.UniqueID = @linkId";
            var command = new SqlCommand(query, _sqlConnection);
            command.Parameters.AddWithValue("@linkId", reader["LID"] ?? DBNull.Value);
            Trace.TraceInformation(string.Format("====> AddConnectorTitle query: {0}", query));

            using (var titleReader = command.ExecuteReader())
            {
                while (titleReader.Read())
                {
                    if (Convert.ToString(titleReader["name"]) != "Link")
                    {
                        line.Text = Convert.ToString(titleReader["Name"]);
                        Trace.TraceInformation(string.Format("====> AddConnectorTitle link name: {0}", line.Text));
                    }
                }
            }
        }

        /// <summary>
        /// Adds both shapes to the active window's selection and groups everything that is
        /// selected.
        /// </summary>
        private void GroupShapes(Microsoft.Office.Interop.Visio.Shape shapeOne, Microsoft.Office.Interop.Visio.Shape shapeTwo)
        {
            if (shapeOne == null)
            {
                throw new ArgumentNullException("shapeOne");
            }

            if (shapeTwo == null)
            {
                throw new ArgumentNullException("shapeTwo");
            }
            Trace.TraceInformation("==> GroupShapes");

            Application.ActiveWindow.Select(shapeOne, (short)VisSelectArgs.visSelect);
            Application.ActiveWindow.Select(shapeTwo, (short)VisSelectArgs.visSelect);
            Application.ActiveWindow.Selection.Group();
        }

        /// <summary>
        /// FileInfo.Exists is false for a missing file or for a directory. A null VisioTemplate
        /// makes the FileInfo constructor throw instead of returning false.
        /// </summary>
        private bool VisioTemplateExists()
        {
            var info = new FileInfo(_configurationData.VisioTemplate);

            if (info.Exists)
            {
                Trace.TraceInformation("==> VisioTemplateExists == true");
                return true;
            }

            Trace.TraceInformation("==> VisioTemplateExists == false");
            return false;
        }

        /// <summary>
        /// Turns the stored color integer into a Visio RGB formula. The string writes B, G and R
        /// into the RGB slots, so the lowest byte of the stored value becomes red: 255 gives B =
        /// 255 and returns RGB(255,0,0). A NULL Color makes Convert.ToInt32 throw, and that call is
        /// outside the try in DropConnector.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private string GetLineColourString(SqlDataReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            Trace.TraceInformation("====> GetLineColourString: Creating color string");
            Trace.TraceInformation("====> GetLineColourString: Orchestrator line colour {0}", reader["Color"]);

            // Need to convert the retrieved OS color into something Visio understands
            var convertedColor = System.Drawing.Color.FromArgb(Convert.ToInt32(reader["Color"]));

            // convert color to blue, green, red (bgr)
            return "RGB(" + convertedColor.B + "," + convertedColor.G + "," + convertedColor.R + ")";
        }
    }
}
