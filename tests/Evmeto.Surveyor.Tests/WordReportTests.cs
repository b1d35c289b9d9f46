/*
 * Tests the Word report that DocumentGenerator builds for one folder of the tree. The constructor
 * fills a fresh database: an Ops folder with runbooks Backup and Cleanup, a deleted Variables
 * folder whose activities are referenced by name, OBJECTTYPES rows that map two activity types to
 * their detail tables, and the rows of those tables. The first test places the expected icon file
 * and compares the generated document's whole text. The second test leaves that file out and
 * expects the report to stop. Dispose removes the database and the image folder.
 */
using System;
using System.IO;
using System.Linq;
using Evmeto.Surveyor.Library.Configuration;
using Evmeto.Surveyor.Library.Opalis;
using Evmeto.Surveyor.Library.Tree;
using Evmeto.Surveyor.Library.Word;
using Xunit;

namespace Evmeto.Surveyor.Tests
{
    public class WordReportTests : IDisposable
    {
        /// <summary>
        /// These type GUIDs are fixed for the run; Notify has no OBJECTTYPES row, so its activities
        /// are expected with no details.
        /// </summary>
        private static readonly Guid RunProgram = Guid.NewGuid();
        private static readonly Guid Script = Guid.NewGuid();
        private static readonly Guid Notify = Guid.NewGuid();

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own database and
        /// image folder.
        /// </summary>
        private readonly OrchestratorDatabase _database = new OrchestratorDatabase();
        private readonly string _images = Path.Combine(Path.GetTempPath(), "evmeto-images-" + Guid.NewGuid());

        public WordReportTests()
        {
            Directory.CreateDirectory(_images);
            var ops = _database.Folder(OrchestratorDatabase.Root, "Ops");
            var backup = _database.Runbook(ops, "Backup");
            var cleanup = _database.Runbook(ops, "Cleanup");
            // Variables is deleted, so its two activities never appear in the tree; the report
            // still resolves their names, "Backup Folder" and "Backup Counter".
            var variables = _database.Folder(OrchestratorDatabase.Root, "Variables", deleted: true);
            var folderVariable = _database.Activity(variables, Guid.NewGuid(), "Backup Folder");
            var counter = _database.Activity(variables, Guid.NewGuid(), "Backup Counter");

            // OBJECTTYPES maps each type GUID to the table that holds extra columns for activities
            // of that type, keyed by the activity's UniqueID.
            _database.Execute("INSERT INTO OBJECTTYPES VALUES (@p0, 'RUNPROGRAM'), (@p1, 'SCRIPT')", RunProgram, Script);
            _database.Execute("CREATE TABLE RUNPROGRAM (UniqueID UNIQUEIDENTIFIER, Command NVARCHAR(255), Password NVARCHAR(255),"
                + " Properties NTEXT, Timeout INT, ExecutionData NTEXT, CounterID NVARCHAR(255))");
            _database.Execute("CREATE TABLE SCRIPT (UniqueID UNIQUEIDENTIFIER, Filters NTEXT, Timeout INT)");

            var path = _database.Activity(backup, Guid.NewGuid(), "Get Path");
            var run = _database.Activity(backup, RunProgram, "Run Backup", "Copies the files");
            // The counter id is stored braced; the braces are added in SQL, as the replacement binds
            // a GUID spelt in text in its unbraced stored form.
            _database.Execute("INSERT INTO RUNPROGRAM VALUES (@p0, @p1, @p2, @p3, 30, 'hidden', '{' || @p4 || '}')", run,
                @"backup.exe \`d.T.~Ed/{" + path + @"}.OutputFile\`d.T.~Ed/ \`d.T.~Vb/{" + folderVariable + @"}\`d.T.~Vb/",
                "\\`d.T.~Ec/SECRET\\`d.T.~Ec/",
                "<ItemRoot><Entry><PropertyName>Retries</PropertyName><PropertyValue>3</PropertyValue></Entry>"
                + "<Entry><PropertyName>Mode</PropertyName><PropertyValue>Full</PropertyValue></Entry></ItemRoot>",
                counter.ToString());
            // Mail is disabled and expected as "Mail (DISABLED)"; Removed is deleted and must not
            // appear at all.
            _database.Activity(backup, Notify, "Mail", enabled: false);
            _database.Activity(backup, Notify, "Removed", deleted: true);

            var check = _database.Activity(cleanup, Script, "Check");
            // This single filter entry is expected as Status Equals "Failed", followed by the
            // row's Timeout: 60.
            _database.Execute("INSERT INTO SCRIPT VALUES (@p0, @p1, 60)", check,
                "<ItemRoot><Entry><FieldId>Status</FieldId><FilterValue>Failed</FilterValue><PatternType>0</PatternType>"
                + "<RelationId>0</RelationId></Entry></ItemRoot>");
        }

        public void Dispose()
        {
            _database.Dispose();
            Directory.Delete(_images, true);
        }

        [Fact]
        public void EachRunbookOfTheFolderGetsATableOfItsLiveActivities()
        {
            // The icon file only has to exist, so it is empty; without it, generation throws, as
            // the next test shows.
            File.WriteAllBytes(Path.Combine(_images, "{DDDDDDDD-DDDD-DDDD-DDDD-DDDDDDDDDDDD}.jpg"), new byte[0]);

            using (var generator = new DocumentGenerator(Settings()))
            {
                generator.Generate(OpsFolder());

                // Table cells and paragraphs come back joined by \r. Each runbook gives a Policy
                // line and a Folder line, an empty line, then the three column headings. Each
                // activity row starts with an empty cell, followed by its name, description and
                // detail lines. The password is masked, and the references to Get Path's output
                // and to the counter come back as names. The ExecutionData value "hidden" does not
                // appear.
                Assert.Equal(string.Join("\r",
                    "Policy: Backup", @"Folder: Runbooks\Ops", "", "Activity", "Description", "Details",
                    "", "Get Path", "", "",
                    "", "Run Backup", "Copies the files",
                    "Command: backup.exe {OutputFile from \"Get Path\"} {Backup Folder}", "Password: **********",
                    "Retries: 3", "Mode: Full", "Timeout: 30", "CounterID: Backup Counter",
                    "", "Mail (DISABLED)", "", "",
                    "Policy: Cleanup", @"Folder: Runbooks\Ops", "", "Activity", "Description", "Details",
                    "", "Check", "", "Status Equals \"Failed\"", "Timeout: 60", ""),
                    generator.Document.Content.Text);
            }
        }

        [Fact]
        public void WithoutTheDefaultIconTheReportStops()
        {
            using (var generator = new DocumentGenerator(Settings()))
            {
                var error = Assert.Throws<ApplicationException>(() => generator.Generate(OpsFolder()));
                // Setup is the same as in the first test, except that the image folder holds no
                // icon file.
                Assert.Equal("Could not located object images. Open settings and resave.", error.Message);
            }
        }

        private ConfigurationData Settings()
        {
            // Only the server, the database and the image folder are set; every other setting
            // keeps its default.
            return new ConfigurationData { DatabaseServer = _database.Server, DatabaseName = _database.Name, ImageLocation = _images };
        }

        private Folder OpsFolder()
        {
            // The tree is read the way the application reads it, and each call builds a new tree
            // from which the Ops folder is taken.
            var root = (Folder)new OpalisController().GetRootFolder(_database.Server, _database.Name);
            return (Folder)root.Single(item => item.Name == "Ops");
        }
    }
}
