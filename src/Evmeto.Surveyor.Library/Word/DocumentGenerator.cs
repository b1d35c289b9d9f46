/*
 * Renders a tree of folders and policies into a new, visible Word document as one table per
 * policy, filling the rows from SQL Server. The constructor opens one SqlConnection that every
 * query in the class shares, then starts Word. Dispose closes only that connection. Generate walks
 * the tree depth-first. For each policy, InitializeTable writes the header rows, DocumentObjects
 * adds a row per child object through DocumentObject, and DocumentFields fills that row's details
 * cell from the object's primary data table. Field text passes through FormatValue, which masks
 * some values and swaps marked ids for object names looked up in the database.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Evmeto.Surveyor.Library.Configuration;
using Evmeto.Surveyor.Library.Database;
using Evmeto.Surveyor.Library.Tree;

namespace Evmeto.Surveyor.Library.Word
{
    public partial class DocumentGenerator : IDisposable
    {
        /// <summary>
        /// Supplies the database server and name for the connection and the folder that
        /// DocumentImage reads images from.
        /// </summary>
        private readonly ConfigurationData _configurationData;

        /// <summary>
        /// Opened in the constructor and closed by Dispose; each lookup below runs its command on
        /// this connection.
        /// </summary>
        private readonly SqlConnection _sqlConnection;

        /// <summary>
        /// Set by InitializeWord during construction, so they are never null once the constructor
        /// returns.
        /// </summary>
        public Microsoft.Office.Interop.Word.Application Application { get; private set; }
        public Microsoft.Office.Interop.Word.Document Document { get; private set; }

        public DocumentGenerator(ConfigurationData configurationData)
        {
            _configurationData = configurationData;

            // If opening the connection throws, the constructor fails before Word starts, so there
            // is nothing to release.
            var db = new SqlDatabase(_configurationData.DatabaseServer, _configurationData.DatabaseName);

            _sqlConnection = (SqlConnection)db.CreateOpenConnection();

            // initialize Word; if it fails, no instance reaches the caller's Dispose, so the
            // connection is closed here
            try
            {
                InitializeWord();
            }
            catch
            {
                _sqlConnection.Close();
                throw;
            }
        }

        /// <summary>
        /// The Word application and document are left open and visible; only the database
        /// connection is closed.
        /// </summary>
        public void Dispose()
        {
            _sqlConnection.Close();
        }

        /// <summary>
        /// Starts Word, adds a blank document, shows the window and sets left and right margins of
        /// 40 points each.
        /// </summary>
        private void InitializeWord()
        {
            Application = new Microsoft.Office.Interop.Word.Application();

            Document = Application.Documents.Add();
            Application.Visible = true;
            Document.PageSetup.LeftMargin = 40;
            Document.PageSetup.RightMargin = 40;
        }

        /// <summary>
        /// True until the first policy table is placed: the first table reuses the new document's
        /// empty paragraph, and each later one gets a paragraph appended at the end.
        /// </summary>
        private bool _newDocument = true;

        /// <summary>
        /// The first call returns the document's existing first paragraph and clears _newDocument;
        /// every later call adds a new paragraph, so tables follow one another in call order.
        /// </summary>
        private Microsoft.Office.Interop.Word.Paragraph GetParagraph(Policy policy)
        {
            Microsoft.Office.Interop.Word.Paragraph paragraph;

            if (_newDocument)
            {
                paragraph = Document.Content.Paragraphs.First;
                _newDocument = false;
            }
            else
            {
                paragraph = Document.Content.Paragraphs.Add();
            }

            return paragraph;
        }

        /// <summary>
        /// Public entry point. Folders are walked depth-first in child order, so policy tables come
        /// out in tree order. Items that are neither Folder nor Policy are passed over, and null
        /// throws ArgumentNullException.
        /// </summary>
        public void Generate(Item item)
        {
            if (item == null)
                throw new ArgumentNullException("item");

            if (item is Folder)
            {
                var folder = item as Folder;

                foreach (Item subitem in folder)
                    Generate(subitem);
            }
            else if (item is Policy)
            {
                var policy = item as Policy;

                Generate(GetParagraph(policy), policy);
            }
        }

        /// <summary>
        /// Places the runbook's table at the paragraph: the header rows, then a row per activity.
        /// </summary>
        private void Generate(Microsoft.Office.Interop.Word.Paragraph paragraph, Policy policy)
        {
            if (paragraph == null)
                throw new ArgumentNullException("paragraph");

            if (policy == null)
                throw new ArgumentNullException("policy");

            Trace.WriteLine(string.Empty);
            Trace.TraceInformation("=> Generating Word Document");

            // Starts as a 1x1 table. InitializeTable must run first to build the header rows and
            // the four-cell caption row that DocumentObjects' rows depend on.
            var table = Document.Tables.Add(paragraph.Range, 1, 1);

            InitializeTable(policy, table);
            DocumentObjects(table, policy);

            Trace.TraceInformation("=> Generating Word Document Complete");
        }

        /// <summary>
        /// Builds three header rows: a centred "Policy: name" title cell 7.5 inches wide, a
        /// "Folder: name" row and a caption row split into four cells. Their widths of 0.5 + 1 + 2
        /// + 4 inches add up to the same 7.5 inches.
        /// </summary>
        private void InitializeTable(Policy policy, Microsoft.Office.Interop.Word.Table table)
        {
            if (policy == null)
                throw new ArgumentNullException("policy");

            if (table == null)
                throw new ArgumentNullException("table");

            Trace.TraceInformation("==> InitializeTable");

            table.Range.Font.Size = 12;
            // In Word's COM model -1 is the true value, so this turns on every border of the
            // table.
            table.Range.Borders.Enable = -1;
            table.Cell(1, 1).Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
            table.Cell(1, 1).Range.Paragraphs.Format.SpaceAfter = 1;
            table.Cell(1, 1).Width = Application.InchesToPoints(7.5f);
            table.Cell(1, 1).Range.Text = "Policy: " + policy.Name;

            var folderRow = table.Rows.Add();
            folderRow.Cells[1].Range.Text = "Folder: " + policy.FolderName;

            var captionRow = table.Rows.Add();
            captionRow.Range.Paragraphs.SpaceAfter = 0;
            // Splits the caption row's single cell into one row of four columns without merging
            // first. Rows appended later keep four cells, and DocumentObject writes to cells 2 to
            // 4 of them.
            captionRow.Cells.Split(1, 4, 0);
            captionRow.Range.Font.Size = 10;
            // Cell 1 gets a width and centring but no caption text.
            captionRow.Cells[1].Width = Application.InchesToPoints(0.5f);
            captionRow.Cells[1].Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;

            captionRow.Cells[2].Range.Text = "Activity";
            captionRow.Cells[2].Range.Bold = 1;
            captionRow.Cells[2].Width = Application.InchesToPoints(1f);
            captionRow.Cells[2].Shading.BackgroundPatternColor = Microsoft.Office.Interop.Word.WdColor.wdColorGray05;
            captionRow.Cells[2].Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;

            captionRow.Cells[3].Range.Text = "Description";
            captionRow.Cells[3].Range.Bold = 1;
            captionRow.Cells[3].Width = Application.InchesToPoints(2f);
            captionRow.Cells[3].Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;

            captionRow.Cells[4].Range.Text = "Details";
            captionRow.Cells[4].Range.Bold = 1;
            captionRow.Cells[4].Width = Application.InchesToPoints(4f);
            captionRow.Cells[4].Shading.BackgroundPatternColor = Microsoft.Office.Interop.Word.WdColor.wdColorGray05;
            captionRow.Cells[4].Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
        }

        /// <summary>
        /// Adds one table row per non-deleted child object of the item, skipping one object type.
        /// No order is requested, so rows follow the order the server returns. PositionX and
        /// PositionY are selected along with the other columns.
        /// </summary>
        private void DocumentObjects(Microsoft.Office.Interop.Word.Table table, Item item)
        {
            if (table == null)
                throw new ArgumentNullException("table");

            if (item == null)
                throw new ArgumentNullException("item");

            string objectQuerySql =
                                "select Enabled, UniqueID, ObjectType, Name, Description, PositionX, PositionY "
                                + "from OBJECTS WHERE ParentID = @parentId"
                                + " AND ObjectType <> '7A65BD17-9532-4D07-A6DA-E0F89FA0203E'"
                                + " AND Deleted = 0";

            Trace.WriteLine(string.Empty);
            Trace.TraceInformation("==> DocumentObjects");

            var command = new SqlCommand(objectQuerySql, _sqlConnection);
            // A null UniqueId is sent as DBNull. Under the usual ANSI_NULLS setting "ParentID =
            // NULL" matches nothing, so the table keeps only its header rows.
            command.Parameters.AddWithValue("@parentId", (object)item.UniqueId ?? DBNull.Value);

            Trace.TraceInformation(string.Format("==> DocumentObjects query: {0}", objectQuerySql));

            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    DocumentObject(table, reader);
                }
            }
        }

        /// <summary>
        /// Fills one row for the current reader record: image, name, description, then the details
        /// cell through DocumentFields.
        /// </summary>
        private void DocumentObject(Microsoft.Office.Interop.Word.Table table, SqlDataReader reader)
        {
            if (table == null)
                throw new ArgumentNullException("table");

            if (reader == null)
                throw new ArgumentNullException("reader");

            Trace.WriteLine(string.Empty);
            Trace.TraceInformation("===> DocumentObject");

            var row = table.Rows.Add();

            // Activity rows get a single outside border and no inside lines, so their cells are
            // not divided from each other.
            row.Range.Font.Bold = 0;
            row.Range.Borders.Enable = -1;
            row.Range.Borders.OutsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
            row.Range.Borders.InsideLineStyle = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleNone;
            row.Cells[2].Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphLeft;
            row.Cells[3].Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphLeft;
            row.Cells[4].Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphLeft;

            // Runs before any text is written. If it throws, the row already added stays empty in
            // the table and generation stops.
            DocumentImage(row, reader);

            // Convert.ToBoolean throws InvalidCastException on a DBNull Enabled value.
            var enabled = Convert.ToBoolean(reader["Enabled"]);

            if (enabled)
            {
                row.Cells[2].Range.Text = Convert.ToString(reader["Name"]);
            }
            else
            {
                // For example, Name "Copy File" with Enabled 0 shows as "Copy File (DISABLED)".
                row.Cells[2].Range.Text = Convert.ToString(reader["Name"]) + " (DISABLED)";
            }

            row.Cells[2].Range.Paragraphs.Format.SpaceAfter = 1;

            Trace.TraceInformation(string.Format("===> DocumentObject object: {0}", row.Cells[2].Range.Text));

            // Convert.ToString turns DBNull into an empty string, so a NULL description leaves
            // cell 3 blank.
            if (!string.IsNullOrEmpty(Convert.ToString(reader["Description"])))
            {
                row.Cells[3].Range.Text = Convert.ToString(reader["Description"]);
                row.Cells[3].Range.Paragraphs.Format.SpaceAfter = 1;
            }

            DocumentFields(reader, row);
        }

        /// <summary>
        /// Adds the picture for the record's ObjectType. For type "ABC" it uses ImageLocation +
        /// "\{ABC}.jpg" and falls back to the fallback image file when that file is missing.
        /// </summary>
        private void DocumentImage(Microsoft.Office.Interop.Word.Row row, SqlDataReader reader)
        {
            if (row == null)
                throw new ArgumentNullException("row");

            if (reader == null)
                throw new ArgumentNullException("reader");

            Trace.TraceInformation("====> DocumentImage");

            string objectType = Convert.ToString(reader["ObjectType"]);

            // The fallback image is checked on every row. When it is missing, an
            // ApplicationException ends the whole Generate call rather than leaving a row without
            // a picture.
            if (!File.Exists(_configurationData.ImageLocation + @"\{DDDDDDDD-DDDD-DDDD-DDDD-DDDDDDDDDDDD}.jpg"))
            {
                Trace.TraceError("Could not located object images. Open settings and resave.");
                throw new ApplicationException("Could not located object images. Open settings and resave.");
            }

            string imageName;

            if (!File.Exists(_configurationData.ImageLocation + @"\{" + objectType + "}.jpg"))
            {
                imageName = _configurationData.ImageLocation + @"\{DDDDDDDD-DDDD-DDDD-DDDD-DDDDDDDDDDDD}.jpg";
                row.Range.InlineShapes.AddPicture(imageName);
            }
            else
            {
                imageName = _configurationData.ImageLocation + @"\{" + objectType + "}.jpg";
                row.Range.InlineShapes.AddPicture(imageName);
            }

            Trace.TraceInformation(string.Format("====> DocumentImage image name: {0}", imageName));
        }

        /// <summary>
        /// Finds the object's type through the join and returns that type's PrimaryDataTable from
        /// the first row. It returns an empty string when no row matches or the value is NULL, and
        /// DocumentFields then writes no details.
        /// </summary>
        private string GetPrimaryDataTable(string uniqueId)
        {
            if (string.IsNullOrEmpty(uniqueId))
                throw new ArgumentNullException("uniqueId");

            string tableQuerySql =
                                "select PrimaryDataTable from ObjectTypes, Objects"
                                + " where ObjectTypes.UniqueID = Objects.ObjectType"
                                + " and Objects.UniqueID = @uniqueId";

            var tableCommand = new SqlCommand(tableQuerySql, _sqlConnection);
            tableCommand.Parameters.AddWithValue("@uniqueId", uniqueId);

            Trace.TraceInformation(string.Format("=====> GetPrimaryDataTable query: {0}", tableQuerySql));

            using (var tableReader = tableCommand.ExecuteReader())
            {
                while (tableReader.Read())
                {
                    return Convert.ToString(tableReader["PrimaryDataTable"]);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Lists the table's column names from the SQL Server catalog views syscolumns and
        /// sysobjects, leaving out UniqueID. An unknown table name makes the subquery NULL, so the
        /// list comes back empty.
        /// </summary>
        private System.Collections.Generic.IEnumerable<string> GetColumnNames(string table)
        {
            if (string.IsNullOrEmpty(table))
                throw new ArgumentNullException("table");

            Trace.TraceInformation("======> GetColumnNames");

            var columns = new System.Collections.Generic.List<string>();

            string columnQuerySql =
                                "SELECT name"
                                + " FROM syscolumns"
                                + " WHERE id = (SELECT id FROM sysobjects WHERE name= @tableName)"
                                + " AND name != 'UniqueID'";
            var columnCommand = new SqlCommand(columnQuerySql, _sqlConnection);
            columnCommand.Parameters.AddWithValue("@tableName", table);

            Trace.TraceInformation(string.Format("======> GetColumnNames query: {0}", columnQuerySql));

            using (var columnReader = columnCommand.ExecuteReader())
            {
                while (columnReader.Read())
                {
                    columns.Add(Convert.ToString(columnReader["name"]));
                }
            }

            return columns;
        }

        /// <summary>
        /// Brackets a SQL Server identifier and doubles any closing bracket, e.g. a]b becomes
        /// [a]]b].
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Runs one query per column, each selecting that single column for the row with this
        /// uniqueID, and keys the results by column name. Columns with no matching row are left
        /// out. If two rows share the uniqueID, adding the same column name a second time throws
        /// ArgumentException.
        /// </summary>
        private System.Collections.Generic.IDictionary<string, string> GetFieldValues(string table, string uniqueID)
        {
            if (string.IsNullOrEmpty(table))
                throw new ArgumentNullException("table");

            if (string.IsNullOrEmpty(uniqueID))
                throw new ArgumentNullException("uniqueID");

            Trace.TraceInformation("=====> GetFieldValues");

            var values = new System.Collections.Generic.Dictionary<string, string>();

            foreach (var columnName in GetColumnNames(table))
            {
                // Table and column names can't be sent as parameters, so they are bracketed with
                // QuoteIdentifier and joined into the SQL text.
                string rowQuerySql =
                                    "select " + QuoteIdentifier(columnName)
                                    + " from " + QuoteIdentifier(table) + " WHERE uniqueID = @uniqueId";

                var rowCommand = new SqlCommand(rowQuerySql, _sqlConnection);
                rowCommand.Parameters.AddWithValue("@uniqueId", uniqueID);

                Trace.TraceInformation(string.Format("=====> GetFieldValues field query: {0}", rowQuerySql));

                using (var rowReader = rowCommand.ExecuteReader())
                {
                    while (rowReader.Read())
                    {
                        var value = Convert.ToString(rowReader[columnName]);

                        Trace.TraceInformation(string.Format("=====> GetFieldValues field: {0}, value: {1}", columnName, value));

                        values.Add(columnName, value);
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// Writes each field of the object's data row into cell 4. The order of the checks decides
        /// the format: ExecutionData and PublishedData are skipped, XML with property entries goes
        /// to DocumentProperties, Filters XML goes to DocumentFilters, CounterID is resolved to a
        /// name and everything else goes through FormatValue.
        /// </summary>
        private void DocumentFields(SqlDataReader reader, Microsoft.Office.Interop.Word.Row row)
        {
            var uniqueID = Convert.ToString(reader["UniqueID"]);
            var sqlTable = GetPrimaryDataTable(uniqueID);

            if (!string.IsNullOrEmpty(sqlTable))
            {
                Trace.TraceInformation("====> DocumentFields");

                var fieldValues = GetFieldValues(sqlTable, uniqueID);

                // Shared by every writer below, so only the first line written into the cell
                // reuses its existing empty paragraph and each later line gets a new paragraph.
                bool firstRow = true;

                foreach (var fieldValue in fieldValues)
                {
                    if (fieldValue.Key == "ExecutionData" || fieldValue.Key == "PublishedData")
                        continue;

                    if (fieldValue.Key == "Properties" && fieldValue.Value.Contains("<ItemRoot>"))
                    {
                        DocumentProperties(row.Cells[4], fieldValue.Value, ref firstRow);
                        continue;
                    }

                    // This matches any column, not only Properties, so a Filters value that also
                    // contains <PropertyName> is written as properties.
                    if (fieldValue.Value.Contains("<ItemRoot>") && fieldValue.Value.Contains("<PropertyName>"))
                    {
                        DocumentProperties(row.Cells[4], fieldValue.Value, ref firstRow);
                        continue;
                    }

                    if (fieldValue.Key == "Filters" && fieldValue.Value.Contains("<ItemRoot>"))
                    {
                        DocumentFilters(row.Cells[4], fieldValue.Value, ref firstRow);
                        continue;
                    }

                    Microsoft.Office.Interop.Word.Paragraph paragraph;

                    // counter ID
                    if (fieldValue.Key == "CounterID")
                    {
                        firstRow = GetParagraph(firstRow, row.Cells[4], out paragraph);
                        DocumentField(paragraph, fieldValue.Key, FormatCounter(fieldValue.Value));
                        continue;
                    }

                    firstRow = GetParagraph(firstRow, row.Cells[4], out paragraph);
                    DocumentField(paragraph, fieldValue.Key, FormatValue(fieldValue.Value));
                }
            }
        }

        /// <summary>
        /// Returns the updated flag: called with true it hands back the cell's first paragraph and
        /// returns false, and any call with false adds a new paragraph to the cell.
        /// </summary>
        private bool GetParagraph(bool firstRow, Microsoft.Office.Interop.Word.Cell cell, out Microsoft.Office.Interop.Word.Paragraph paragraph)
        {
            if (firstRow)
            {
                paragraph = cell.Range.Paragraphs.First;
                firstRow = false;
            }
            else
            {
                paragraph = cell.Range.Paragraphs.Add();
            }

            return firstRow;
        }

        /// <summary>
        /// Puts "key: " before the paragraph's existing text and the value after it; e.g. key Path
        /// with value C:\x gives "Path: C:\x".
        /// </summary>
        private void DocumentField(Microsoft.Office.Interop.Word.Paragraph paragraph, string key, string value)
        {
            Trace.TraceInformation("=====> DocumentField");

            paragraph.Format.SpaceAfter = 1;
            paragraph.Range.InsertBefore(key + ": ");
            paragraph.Range.InsertAfter(value);
        }

        /// <summary>
        /// Masking is checked first and returns at once, so a masked value is never searched for
        /// references. Otherwise published-data references are replaced before variable references.
        /// </summary>
        private string FormatValue(string value)
        {
            //if its encrypted version just return "**********"
            if (Regex.Match(value, @"\`d.T.~Ec/").Success)
                return "**********";

            value = FormatValuePublishData(value);
            value = FormatValueVariable(value);

            return value;
        }

        /// <summary>
        /// For each match, group 1 is an object id, wrapped in braces for the lookup, and group 2
        /// is the text after it. Replace swaps every copy of the match text, so a repeated
        /// reference is replaced on its first match and later Replace calls find nothing.
        /// </summary>
        private string FormatValuePublishData(string value)
        {
            //"{62301....009A}.b\`d.T.~Ed/{5BA...91FE}.9A2...3A38\`d.T.~Ed/"

            var matches = Regex.Matches(value, @"\\`d.T.~Ed/{(.*?)}.(.*?)\\`d.T.~Ed/");

            foreach (Match match in matches)
            {
                var objectQuery = "select name, ObjectType from objects where UniqueID = @uniqueId AND Deleted = 0";

                var objectCommand = new SqlCommand(objectQuery, _sqlConnection);
                objectCommand.Parameters.AddWithValue("@uniqueId", "{" + match.Groups[1].Value + "}");

                Trace.TraceInformation(string.Format("=====> FormatValuePublishData query 1: {0}", objectQuery));

                using (var objectReader = objectCommand.ExecuteReader())
                {
                    // Example: group 2 "Size" on a found object "Get File" of any type other than
                    // the one checked below gives {Size from "Get File"}. An unknown or deleted
                    // object gives {Size from "?"}.
                    if (objectReader.Read())
                    {
                        // For this one object type, group 2 is looked up in
                        // custom_start_parameters, and the parameter's value is shown in its
                        // place; {"?" from "name"} is shown when no row exists.
                        if (Convert.ToString(objectReader["ObjectType"]).ToUpper() == @"6C576F3D-E927-417A-B145-5D3EFF9C995F")
                        {
                            var parameterQuery = "select value from custom_start_parameters where UniqueID = @uniqueId";

                            var parameterCommand = new SqlCommand(parameterQuery, _sqlConnection);
                            parameterCommand.Parameters.AddWithValue("@uniqueId", match.Groups[2].Value);

                            Trace.TraceInformation(string.Format("=====> FormatValuePublishData query 2: {0}", parameterQuery));

                            using (var parameterReader = parameterCommand.ExecuteReader())
                            {
                                if (parameterReader.HasRows)
                                {
                                    if (parameterReader.Read())
                                        value = value.Replace(match.Value, "{" + Convert.ToString(parameterReader["value"]) + " from \"" + Convert.ToString(objectReader["name"]) + "\"}");
                                }
                                else
                                    value = value.Replace(match.Value, "{\"?\" from \"" + Convert.ToString(objectReader["name"]) + "\"}");
                            }
                        }
                        else
                            value = value.Replace(match.Value, "{" + match.Groups[2].Value + " from \"" + Convert.ToString(objectReader["name"]) + "\"}");
                    }
                    else
                        value = value.Replace(match.Value, "{" + match.Groups[2].Value + " from \"?\"}");
                }
            }

            return value;
        }

        /// <summary>
        /// Replaces each variable reference with the braced name of the non-deleted object it
        /// points to. A variable object named Server gives {Server}; an id with no such object
        /// gives {?}.
        /// </summary>
        private string FormatValueVariable(string value)
        {
            //<Item IsVariable="true" IsDataSource="false" Value="{26631A9E-A252-435D-850A-FBA424520816}.The value of this variable \`d.T.~Vb/{E761BBCB-2600-48ED-96B7-831FE07BAB88}\`d.T.~Vb/" />
            //<custom_action>&lt;ItemRoot>&lt;Item IsVariable="true" IsDataSource="false" Value="{KB_7372159}" />&lt;/ItemRoot></custom_action>
            var matches = Regex.Matches(value, @"\\`d.T.~Vb/{(.*?)}\\`d.T.~Vb/");

            foreach (Match match in matches)
            {
                var objectQuery = "select name, ObjectType from objects where UniqueID = @uniqueId AND Deleted = 0";

                var objectCommand = new SqlCommand(objectQuery, _sqlConnection);
                objectCommand.Parameters.AddWithValue("@uniqueId", "{" + match.Groups[1].Value + "}");

                Trace.TraceInformation(string.Format("=====> FormatValueVariable query: {0}", objectQuery));

                using (var objectReader = objectCommand.ExecuteReader())
                {
                    if (objectReader.Read())
                        value = value.Replace(match.Value, "{" + Convert.ToString(objectReader["name"]) + "}");
                    else
                        value = value.Replace(match.Value, "{?}");
                }
            }

            return value;
        }

        /// <summary>
        /// Only a GUID with optional braces is looked up. Trim and re-wrap turn "9F5D...",
        /// "{9F5D..." or "{9F5D...}" into one braced form. Any other value, or an id with no
        /// object, is returned unchanged.
        /// </summary>
        private string FormatCounter(string value)
        {
            //{9F5D9D0E-D47F-4DFE-935B-9780B9FD1020}

            if (Regex.Match(value, @"^(\{){0,1}[0-9a-fA-F]{8}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{12}(\}){0,1}$").Success)
            {
                var objectQuery = "select name, ObjectType from objects where UniqueID = @uniqueId";
                var objectCommand = new SqlCommand(objectQuery, _sqlConnection);
                objectCommand.Parameters.AddWithValue("@uniqueId", "{" + value.Trim('{', '}') + "}");

                Trace.TraceInformation(string.Format("=====> FormatCounter query: {0}", objectQuery));

                using (var objectReader = objectCommand.ExecuteReader())
                {
                    if (objectReader.Read())
                        return Convert.ToString(objectReader["name"]);
                }
            }

            return value;
        }

        /// <summary>
        /// Writes one line per Entry as FieldId, relation wording and the quoted formatted value;
        /// e.g. FieldId Name, RelationId 8, FilterValue log gives Name Starts with "log". The query
        /// runs lazily during the loop, so a missing element (NullReferenceException) or a
        /// non-numeric RelationId (FormatException) throws after earlier lines are already written.
        /// </summary>
        private void DocumentFilters(Microsoft.Office.Interop.Word.Cell cell, string xml, ref bool firstRow)
        {
            Trace.TraceInformation("=====> DocumentFilters");

            var xmlDocument = System.Xml.Linq.XDocument.Parse(xml);

            var filters = from entry in xmlDocument.Descendants("Entry")
                          select new
                          {
                              FieldId = entry.Element("FieldId").Value.Replace(@"\`~F/", ""),
                              FilterValue = entry.Element("FilterValue").Value.Replace(@"\`~F/", ""),
                              PatternType = entry.Element("PatternType").Value.Replace(@"\`~F/", ""),
                              RelationId = Convert.ToInt32(entry.Element("RelationId").Value.Replace(@"\`~F/", ""))
                          };

            foreach (var filter in filters)
            {
                Microsoft.Office.Interop.Word.Paragraph paragraph;
                firstRow = GetParagraph(firstRow, cell, out paragraph);
                // Unlike DocumentField, this sets no paragraph spacing and adds no "key: " prefix.
                paragraph.Range.InsertBefore(filter.FieldId + " " + RelationIdToString(filter.RelationId) + " \"" + FormatValue(filter.FilterValue) + "\"");
            }
        }

        /// <summary>
        /// Writes one "name: value" line per Entry through DocumentField, with each value run
        /// through FormatValue; an Entry without PropertyName or PropertyValue throws
        /// NullReferenceException during the loop.
        /// </summary>
        private void DocumentProperties(Microsoft.Office.Interop.Word.Cell cell, string xml, ref bool firstRow)
        {
            Trace.TraceInformation("=====> DocumentProperties");

            var xmlDocument = System.Xml.Linq.XDocument.Parse(xml);

            var properties = from entry in xmlDocument.Descendants("Entry")
                             select new
                             {
                                 PropertyName = entry.Element("PropertyName").Value.Replace(@"\`~F/", ""),
                                 PropertyValue = entry.Element("PropertyValue").Value.Replace(@"\`~F/", "")
                             };

            foreach (var property in properties)
            {
                Microsoft.Office.Interop.Word.Paragraph paragraph;
                firstRow = GetParagraph(firstRow, cell, out paragraph);
                DocumentField(paragraph, property.PropertyName, FormatValue(property.PropertyValue));
            }
        }

        /// <summary>
        /// Maps relation codes 0 to 11, 13 and 14 to wording; 12 and any other code fall to the
        /// default, so 12 is shown as "12".
        /// </summary>
        private string RelationIdToString(int value)
        {
            switch (value)
            {
                case 0:
                    return "Equals";
                case 1:
                    return "Does not equal";
                case 2:
                    return "Contain";
                case 3:
                    return "Does not contain";
                case 4:
                    return "Matches pattern";
                case 5:
                    return "Does not match pattern";
                case 6:
                    return "Is less than or equals to";
                case 7:
                    return "Is greater than or equal to";
                case 8:
                    return "Starts with";
                case 9:
                    return "Ends with";
                case 10:
                    return "Is less than";
                case 11:
                    return "Is greater than";
                case 13:
                    return "After";
                case 14:
                    return "Before";
                default:
                    return value.ToString();
            }
        }
    }
}
