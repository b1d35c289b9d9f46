/*
 * Entry point for the runbook survey: it builds a folder tree from a named database, lists the
 * databases on a SQL Server instance and hands bitmap export to BitmapExporter. GetRootFolder
 * opens one connection through SqlDatabase and lets PolicyRetriever fill a root Folder recursively
 * before that connection is disposed. GetDatabaseNames connects to master with Windows integrated
 * security and reads every row of sys.databases.
 */
using Evmeto.Surveyor.Library.Tree;
using Evmeto.Surveyor.Library.Database;
using System.Collections.Generic;
using System.Collections;
using System.Data.SqlClient;

namespace Evmeto.Surveyor.Library.Opalis
{
	public class OpalisController
	{
		public Item GetRootFolder(string computer, string databaseName)
		{
			if(string.IsNullOrEmpty(computer))
				{
					throw new System.ArgumentNullException("computer");
				}
				
			if(string.IsNullOrEmpty(databaseName))
				{
					throw new System.ArgumentNullException("databaseName");
				}
            // The opened connection is closed once the tree is built.
            SqlDatabase db = new SqlDatabase(computer, databaseName);

            // PolicyRetriever looks up children by this folder's UniqueId, and the name becomes
            // the path prefix given to every Policy, for example Runbooks\A.
            Folder rootFolder = new Folder("Runbooks", "00000000-0000-0000-0000-000000000000");

			// The cast expects CreateOpenConnection to return a SqlConnection, because
			// PolicyRetriever builds SqlCommand objects on it.
			using (SqlConnection connection = (SqlConnection)db.CreateOpenConnection())
			{
				PolicyRetriever policyRetriever = new PolicyRetriever(connection);

				// The whole tree is read synchronously here, before the using block disposes the
				// connection.
				policyRetriever.PopulatePolicyFolder(rootFolder, rootFolder.Name);
			}

            return rootFolder;
		}
 
        /// <summary>
        /// This only checks the arguments and delegates; BitmapExporter repeats the same checks.
        /// </summary>
        public void ExportBitmaps(string extensionsFolder, string destinationFolder)
        {
			if(string.IsNullOrEmpty(extensionsFolder))
				{
					throw new System.ArgumentNullException("extensionsFolder");
				}
				
			if(string.IsNullOrEmpty(destinationFolder))
				{
					throw new System.ArgumentNullException("destinationFolder");
				}
            BitmapExporter exporter = new BitmapExporter();

            exporter.Export(extensionsFolder, destinationFolder);
        }
        
        public string GetExtensionsPath(string computer)
        {
			if(string.IsNullOrEmpty(computer))
				{
					throw new System.ArgumentNullException("computer");
				}
				
            return string.Empty;
        }

        /// <summary>
        /// The names come back as a filled list rather than a lazy sequence, so the connection is
        /// already closed when the caller enumerates them.
        /// </summary>
        public IEnumerable<string> GetDatabaseNames(string computer)
        {
            if (string.IsNullOrEmpty(computer))
                throw new System.ArgumentNullException("computer");

            List<string> output = new List<string>();

            using (SqlConnection conn=new SqlConnection())
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.DataSource = computer;
                builder.InitialCatalog = "Master";
                // No SQL login is passed; the current Windows identity is used.
                builder.IntegratedSecurity = true;
                conn.ConnectionString=builder.ConnectionString;
                conn.Open();
                SqlCommand cmd = new SqlCommand("select * from Sys.Databases", conn);

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        output.Add(reader["Name"].ToString());
                    }
                }

                // When reading throws, leaving the using block closes the connection instead.
                conn.Close();
            }

            return output;
        }
    }
}
