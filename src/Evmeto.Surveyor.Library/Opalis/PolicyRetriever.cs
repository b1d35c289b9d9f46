/*
 * Fills a folder tree from the FOLDERS and POLICIES tables over one connection that the caller
 * opens and disposes. PopulatePolicyFolder first adds an item's direct subfolders and then its
 * non-deleted policies. It then recurses into each child that is a Folder, extending a
 * backslash-separated path. Commands run one at a time and each reader is closed before the next
 * command, as a single connection without multiple active result sets requires.
 */
using System.Globalization;
using System.Data.SqlClient;
using Evmeto.Surveyor.Library.Tree;
using System;
using System.Diagnostics;

namespace Evmeto.Surveyor.Library.Opalis
{
	class PolicyRetriever
	{
		private readonly SqlConnection _sqlConnection;

		public PolicyRetriever(SqlConnection sqlConnection)
		{
			this._sqlConnection = sqlConnection;
		}

		public void PopulatePolicyFolder(Item component, string folderName)
		{
			Trace.TraceInformation(string.Format(CultureInfo.InvariantCulture, "Populating folder: {0}", folderName));

			if(component == null)
				throw new ArgumentNullException("component");
				
			if(string.IsNullOrEmpty(folderName))
				throw new ArgumentNullException("folderName");
				
			this.GetFolders(component);
			this.GetPolicies(component, folderName);

			if (component is Folder)
			{
				// This walks the folders GetFolders has just added; there is one call per folder,
				// so Runbooks, Runbooks\A and Runbooks\A\B take three.
				foreach (Item subitem in (Folder)component)
				{
					if (subitem is Folder)
					{
						this.PopulatePolicyFolder(subitem, folderName + "\\" + subitem.Name);
					}
				}
			}
		}

		private void GetPolicies(Item component, string folderName)
		{
			if(component == null)
				throw new ArgumentNullException("component");
				
			if(string.IsNullOrEmpty(folderName))
				throw new ArgumentNullException("folderName");
			
			// The join drops policies whose parent has no FOLDERS row, DISTINCT removes duplicate
			// rows, and the result is sorted by policy name.
			string strSQL = "select DISTINCT POLICIES.Name, POLICIES.UniqueID, FOLDERS.Name As PFName from POLICIES, FOLDERS where FOLDERS.UniqueID = POLICIES.ParentID AND POLICIES.Deleted = 'False' AND POLICIES.ParentID = @parentId ORDER BY POLICIES.NAME";

			SqlCommand cmd = new SqlCommand(strSQL, this._sqlConnection);
			// A null UniqueId is sent as DBNull, and because ParentID = NULL is never true in SQL,
			// that item gets no children.
			cmd.Parameters.AddWithValue("@parentId", (object)component.UniqueId ?? DBNull.Value);

            using (SqlDataReader reader = cmd.ExecuteReader())
            {

                while (reader.Read())
                {
                    string name = reader["Name"].ToString();
                    string guid = reader["UniqueID"].ToString();
					Trace.TraceInformation(string.Format(CultureInfo.InvariantCulture, "===> Runbook: {0}", name));
                    // Each policy stores the full path built by PopulatePolicyFolder, not only its
                    // direct parent's name.
                    component.Add(new Policy(name, guid, folderName));
                }
            }


		}

		private void GetFolders(Item component)
		{

            if (component == null)
                throw new ArgumentNullException("component");

            // Deleted folders are skipped here, so nothing beneath them is ever visited.
            SqlCommand cmd = new SqlCommand("SELECT Name, UniqueID from FOLDERS WHERE ParentID=@parentId AND deleted = 'False' ORDER BY Name", this._sqlConnection);
            cmd.Parameters.AddWithValue("@parentId", (object)component.UniqueId ?? DBNull.Value);

            using (SqlDataReader reader = cmd.ExecuteReader())
            {

                while (reader.Read())
                {
                    string name = reader["Name"].ToString();
                    string guid = reader["UniqueID"].ToString();

                    component.Add(new Folder(name, guid));
                }

            }
		}
	}
}
