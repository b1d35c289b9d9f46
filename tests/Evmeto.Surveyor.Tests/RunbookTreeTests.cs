using System;
using System.Linq;
using Evmeto.Surveyor.Library.Opalis;
using Evmeto.Surveyor.Library.Tree;
using Xunit;

namespace Evmeto.Surveyor.Tests
{
    public class RunbookTreeTests
    {
        [Fact]
        public void TheTreeListsLiveFoldersThenRunbooksByNameWithTheirPaths()
        {
            using (var database = new OrchestratorDatabase())
            {
                var sales = database.Folder(OrchestratorDatabase.Root, "Sales");
                database.Folder(OrchestratorDatabase.Root, "Finance");
                var archive = database.Folder(OrchestratorDatabase.Root, "Archive", deleted: true);
                database.Runbook(archive, "Old");
                database.Folder(archive, "Older");
                database.Runbook(sales, "Zeta");
                database.Runbook(sales, "Gone", deleted: true);
                database.Runbook(sales, "Alpha");
                database.Runbook(sales, "backup");
                var daily = database.Folder(sales, "Daily");
                database.Runbook(daily, "Import");
                database.Runbook(daily, "Export");

                var root = (Folder)new OpalisController().GetRootFolder(database.Server, database.Name);

                Assert.Equal(new[] { "Finance", "Sales" }, root.Select(item => item.Name));
                var salesFolder = (Folder)root.Single(item => item.Name == "Sales");
                Assert.Equal(new[] { "Daily", "Alpha", "backup", "Zeta" }, salesFolder.Select(item => item.Name));
                Assert.IsType<Folder>(salesFolder.First());
                Assert.Equal(@"Runbooks\Sales", salesFolder.Last().FolderName);
                var dailyFolder = (Folder)salesFolder.First();
                Assert.Equal(new[] { "Export", "Import" }, dailyFolder.Select(item => item.Name));
                Assert.All(dailyFolder, runbook => Assert.Equal(@"Runbooks\Sales\Daily", runbook.FolderName));
                Assert.Equal(daily.ToString(), dailyFolder.UniqueId, StringComparer.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void TheDatabaseListNamesMasterAndEachDatabaseOfTheServer()
        {
            using (var database = new OrchestratorDatabase())
            {
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(database.Server, "Staging.db"), new byte[0]);

                var names = new OpalisController().GetDatabaseNames(database.Server);

                Assert.Equal(new[] { "master", "Orchestrator", "Staging" }, names);
            }
        }

        [Fact]
        public void ADatabaseTheServerLacksIsRefused()
        {
            using (var database = new OrchestratorDatabase())
            {
                var error = Assert.Throws<System.Data.SqlClient.SqlException>(
                    () => new OpalisController().GetRootFolder(database.Server, "Missing"));
                Assert.Contains("Missing", error.Message);
            }
        }
    }
}
