/*
 * Tests how OpalisController reads an Orchestrator database. The first test builds folders and
 * runbooks, some marked deleted, and checks the ordering and FolderName paths of the tree that
 * GetRootFolder returns. It also checks that the tree's connection has been released. The other
 * tests check that the database list is master plus each .db file in the server folder, and that
 * an unknown database name raises SqlException. OpenFiles reads Linux's /proc through libc's
 * readlink, so the first test depends on Linux.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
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
                // Archive is deleted, so neither its runbook Old nor its subfolder Older may
                // appear, though neither of those rows is marked deleted.
                var archive = database.Folder(OrchestratorDatabase.Root, "Archive", deleted: true);
                database.Runbook(archive, "Old");
                database.Folder(archive, "Older");
                database.Runbook(sales, "Zeta");
                database.Runbook(sales, "Gone", deleted: true);
                database.Runbook(sales, "Alpha");
                // The lowercase "backup" is expected between Alpha and Zeta, so the runbook order
                // ignores case.
                database.Runbook(sales, "backup");
                var daily = database.Folder(sales, "Daily");
                database.Runbook(daily, "Import");
                database.Runbook(daily, "Export");

                var root = (Folder)new OpalisController().GetRootFolder(database.Server, database.Name);

                Assert.Equal(new[] { "Finance", "Sales" }, root.Select(item => item.Name));
                var salesFolder = (Folder)root.Single(item => item.Name == "Sales");
                // Daily is created last and sorts after Alpha by name, yet it comes first:
                // subfolders precede runbooks, and each group is in name order.
                Assert.Equal(new[] { "Daily", "Alpha", "backup", "Zeta" }, salesFolder.Select(item => item.Name));
                Assert.IsType<Folder>(salesFolder.First());
                // A runbook's FolderName is "Runbooks" followed by each folder name from the root
                // down, separated by backslashes.
                Assert.Equal(@"Runbooks\Sales", salesFolder.Last().FolderName);
                var dailyFolder = (Folder)salesFolder.First();
                Assert.Equal(new[] { "Export", "Import" }, dailyFolder.Select(item => item.Name));
                Assert.All(dailyFolder, runbook => Assert.Equal(@"Runbooks\Sales\Daily", runbook.FolderName));
                // The comparison ignores case because the replacement stores GUIDs in upper case,
                // while Guid.ToString gives lower case.
                Assert.Equal(daily.ToString(), dailyFolder.UniqueId, StringComparer.OrdinalIgnoreCase);
                // The connection that read the tree is closed: this process no longer holds the file.
                Assert.DoesNotContain(Path.Combine(database.Server, "Orchestrator.db"), OpenFiles());
            }
        }

        /// <summary>
        /// readlink returns the number of bytes it wrote into buffer, without a terminating zero,
        /// or -1 when it fails.
        /// </summary>
        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// The files this process holds open, from Linux's /proc/self/fd.
        /// </summary>
        private static string[] OpenFiles()
        {
            // One buffer serves every link; LINQ runs readlink and then GetString for each entry
            // before moving to the next, so each path is decoded before the buffer is overwritten.
            // Entries that fail (-1) are dropped, and paths longer than 4096 bytes come back cut
            // short.
            var buffer = new byte[4096];
            return Directory.GetFiles("/proc/self/fd")
                .Select(link => readlink(link, buffer, buffer.Length))
                .Where(length => length > 0)
                .Select(length => Encoding.UTF8.GetString(buffer, 0, length))
                .ToArray();
        }

        [Fact]
        public void TheDatabaseListNamesMasterAndEachDatabaseOfTheServer()
        {
            using (var database = new OrchestratorDatabase())
            {
                // An empty Staging.db beside Orchestrator.db is enough for it to count as a second
                // database.
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(database.Server, "Staging.db"), new byte[0]);

                var names = new OpalisController().GetDatabaseNames(database.Server);

                // master is listed ahead of the databases found in the server folder.
                Assert.Equal(new[] { "master", "Orchestrator", "Staging" }, names);
            }
        }

        [Fact]
        public void ADatabaseTheServerLacksIsRefused()
        {
            using (var database = new OrchestratorDatabase())
            {
                // There is no Missing.db in the server folder, so opening that catalog fails, and
                // the message must name the database.
                var error = Assert.Throws<System.Data.SqlClient.SqlException>(
                    () => new OpalisController().GetRootFolder(database.Server, "Missing"));
                Assert.Contains("Missing", error.Message);
            }
        }
    }
}
