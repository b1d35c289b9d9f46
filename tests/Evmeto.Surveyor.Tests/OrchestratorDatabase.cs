/*
 * Builds a disposable Orchestrator-shaped database for the tests. The constructor creates a
 * temporary server folder and an empty <name>.db file, then creates the FOLDERS, POLICIES, OBJECTS
 * and OBJECTTYPES tables. Folder, Runbook and Activity each insert one row under a new GUID and
 * return that GUID, so callers can chain them into a tree. Every write goes through Execute, which
 * opens its own connection. Dispose deletes the folder together with every database file in it.
 */
using System;
using System.Data.SqlClient;
using System.IO;

namespace Evmeto.Surveyor.Tests
{
    /// <summary>
    /// A server folder holding an Orchestrator-shaped database, built through the SQL Server
    /// replacement with SQL Server's column types.
    /// </summary>
    public sealed class OrchestratorDatabase : IDisposable
    {
        public static readonly Guid Root = Guid.Empty;

        public OrchestratorDatabase(string name = "Orchestrator")
        {
            Server = Path.Combine(Path.GetTempPath(), "evmeto-server-" + Guid.NewGuid());
            Name = name;
            Directory.CreateDirectory(Server);
            // The empty file is created before any statement runs; Execute then names the server
            // folder as the Data Source and this name as the catalog.
            File.WriteAllBytes(Path.Combine(Server, name + ".db"), new byte[0]);
            Execute("CREATE TABLE FOLDERS (UniqueID UNIQUEIDENTIFIER, ParentID UNIQUEIDENTIFIER, Name NVARCHAR(255), Deleted BIT)");
            Execute("CREATE TABLE POLICIES (UniqueID UNIQUEIDENTIFIER, ParentID UNIQUEIDENTIFIER, Name NVARCHAR(255), Deleted BIT)");
            Execute("CREATE TABLE OBJECTS (UniqueID UNIQUEIDENTIFIER, ParentID UNIQUEIDENTIFIER, ObjectType UNIQUEIDENTIFIER, Name NVARCHAR(255),"
                + " Description NVARCHAR(255), Enabled BIT, Deleted BIT, PositionX INT, PositionY INT)");
            Execute("CREATE TABLE OBJECTTYPES (UniqueID UNIQUEIDENTIFIER, PrimaryDataTable NVARCHAR(255))");
        }

        public string Server { get; }

        public string Name { get; }

        public Guid Folder(Guid parent, string name, bool deleted = false)
        {
            var id = Guid.NewGuid();
            // The values bind by position to @p0 through @p3, in the column order of FOLDERS: id,
            // parent, name, deleted.
            Execute("INSERT INTO FOLDERS VALUES (@p0, @p1, @p2, @p3)", id, parent, name, deleted);
            return id;
        }

        public Guid Runbook(Guid folder, string name, bool deleted = false)
        {
            var id = Guid.NewGuid();
            Execute("INSERT INTO POLICIES VALUES (@p0, @p1, @p2, @p3)", id, folder, name, deleted);
            return id;
        }

        public Guid Activity(Guid parent, Guid type, string name, string description = null, bool enabled = true, bool deleted = false)
        {
            var id = Guid.NewGuid();
            // Every activity gets PositionX 100 and PositionY 50; the cast lets ?? combine string
            // and DBNull, so a missing description is stored as a database null.
            Execute("INSERT INTO OBJECTS VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, 100, 50)",
                id, parent, type, name, (object)description ?? DBNull.Value, enabled, deleted);
            return id;
        }

        public void Execute(string sql, params object[] values)
        {
            // The using block opens and closes a connection on each call, so no connection stays
            // open between statements or after the builder is done.
            using (var connection = new SqlConnection($"Data Source={Server};Initial Catalog={Name}"))
            {
                connection.Open();
                var command = new SqlCommand(sql, connection);
                // The parameter name follows the argument index (values[0] is @p0), so the SQL
                // must use @pN in the same order as the arguments.
                for (var index = 0; index < values.Length; index++)
                    command.Parameters.AddWithValue("@p" + index, values[index]);
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // The folder is deleted recursively, taking every .db file with it.
            Directory.Delete(Server, true);
        }
    }
}
