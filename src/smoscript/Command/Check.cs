/*
 * Runs every user view, procedure and function in a database once to see whether it still
 * executes, and prints one tab-separated line per object with its status and error text. Execute
 * opens a plain SqlConnection and reads the server's major version to choose between the older
 * sysobjects catalog and sys.objects. It loads the object list into DatabaseObject records and
 * closes the reader before running anything. Each record then passes through ObjectNameMatches and
 * goes to CheckObject, which builds a call with null arguments, runs it on the same connection and
 * stores Status and Message back on the record for printing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

namespace smoscript.Command
{
	class Check : ICommand
	{
		public void Execute(Output output, Parameters p, SmoBuilder smo)
		{
			// Choose connection based on whether using Integrated Security or SQL Logins:
			SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
			csb.DataSource = p.sServer ?? "";
			csb.InitialCatalog = p.sDatabase ?? "";
			// An empty or null user name selects Windows authentication; otherwise a SQL login
			// with the given password (empty if none) is used.
			if (string.IsNullOrEmpty(p.sUsername))
			{
				csb.IntegratedSecurity = true;
				csb.PersistSecurityInfo = false;
			}
			else
			{
				csb.UserID = p.sUsername;
				csb.Password = p.sPassword ?? "";
			}
			string strConnection = csb.ConnectionString;
			SqlConnection conn = null;
			try
			{
				conn = new SqlConnection(strConnection);
				conn.Open();
			}
			catch (Exception ex)
			{
				output.WriteError(ex.Message);
				return;
			}
			SqlCommand cmd = new SqlCommand("SELECT SERVERPROPERTY('ProductVersion')", conn);
			bool isOldCompatibility = false;
			try
			{
				int nMajor;
				// ProductVersion comes back as a dotted string whose first piece is the major
				// number, so "8.00.2039" gives 8 and selects the older catalog, while
				// "15.0.2000.5" gives 15. A non-numeric first piece becomes 0 and also counts as
				// old.
				if (!int.TryParse(((string)cmd.ExecuteScalar()).Split(
					".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0], out nMajor))
				{
					nMajor = 0;
				}
				isOldCompatibility = (nMajor < 9);
			}
			catch (Exception ex)
			{
				output.WriteError(ex.Message);
				return;
			}
			SqlDataReader rdr = null;
			List<DatabaseObject> ol = new List<DatabaseObject>();
			try
			{
				// Both queries return the same seven columns in the same order: id, schema, name,
				// type, type description, a rank (views 0, procedures 1, then FN, IF, TF
				// functions), and a parameter count. ORDER BY 6,2,3 sorts by that rank, then
				// schema, then name.
				if (isOldCompatibility)
					cmd = new SqlCommand(@"SELECT id, USER_NAME(uid) schemaname, name, xtype AS type, 
	CASE xtype WHEN 'FN' THEN 'SQL_SCALAR_FUNCTION'
		WHEN 'IF' THEN 'SQL_INLINE_TABLE_VALUED_FUNCTION'
		WHEN 'P' THEN 'SQL_STORED_PROCEDURE'
		WHEN 'TF' THEN 'SQL_TABLE_VALUED_FUNCTION'
		WHEN 'V' THEN 'VIEW' END AS type_desc,
	CASE xtype WHEN 'V' THEN 0 WHEN 'P' THEN 1 WHEN 'FN' THEN 2 WHEN 'IF' THEN 3 WHEN 'TF' THEN 4 END,
	(SELECT COUNT(*) FROM syscolumns c WHERE c.id =o.id AND c.name LIKE '@%')
FROM sysobjects o
WHERE parent_obj = 0
AND objectproperty( id, N'IsMSShipped' ) = 0
AND xtype IN ('V', 'P', 'FN', 'IF', 'TF')
ORDER BY 6,2,3", conn);
				else
					cmd = new SqlCommand(@"SELECT OBJECT_ID, SCHEMA_NAME(schema_id) schemaname, name, type, type_desc,
	CASE type WHEN 'V' THEN 0 WHEN 'P' THEN 1 WHEN 'FN' THEN 2 WHEN 'IF' THEN 3 WHEN 'TF' THEN 4 END,
	(SELECT COUNT(*) FROM sys.parameters p WHERE p.object_id = o.OBJECT_ID) params
FROM sys.objects o
WHERE parent_object_id = 0
AND is_ms_shipped = 0
AND type IN ('V', 'P', 'FN', 'IF', 'TF')
ORDER BY 6,2,3", conn);
				rdr = cmd.ExecuteReader();
				while (rdr.Read())
				{
					// Type codes are fixed two-character values such as 'P ', so Trim is needed
					// for the switch in CheckObject to match "P".
					DatabaseObject o = new DatabaseObject
					{
						ID = rdr.GetInt32(0),
						Schema = rdr.GetString(1),
						Name = rdr.GetString(2),
						Params = rdr.GetInt32(6),
						Type = rdr.GetString(3).Trim(),
						TypeDesc = rdr.GetString(4).Trim(),
					};
					ol.Add(o);
				}
			}
			catch (Exception ex)
			{
				output.WriteError(ex.Message);
				return;
			}
			finally
			{
				// The reader is closed here, before CheckObject runs further commands on the same
				// connection.
				if (rdr != null)
					rdr.Close();
				rdr = null;
			}

			try
			{
				foreach (DatabaseObject o in ol)
				{
					if (!ObjectNameMatches(p, o))
						continue;
					CheckObject(conn, p, o);
					// With CheckErrorsOnly set, only objects whose check produced an error message
					// are printed.
					if (!p.CheckErrorsOnly || !string.IsNullOrEmpty(o.Message))
						output.WriteLine(o.Schema + "." + o.Name + "\t" + o.TypeDesc + "\t" + o.Status + "\t" + o.Message);
				}
			}
			catch (Exception ex)
			{
				output.WriteError(ex.Message);
				return;
			}
		}

		/// <summary>
		/// The SQL text starts with SET FMTONLY ON when FmtOnly is set. Names are bracket-quoted
		/// with any ] doubled, so a name a]b becomes [a]]b].
		/// </summary>
		private void CheckObject(SqlConnection conn, Parameters p, DatabaseObject o)
		{
			SqlCommand cmdCheck;
			string sStatus = "?";
			string sMessage = "";

			string sSQL = "";
			string sComma = "";

			if (p.FmtOnly)
				sSQL = "SET FMTONLY ON; ";

			bool bCheck = false;
			switch (o.Type)
			{
				// Views are only selected from, so bCheck stays false and they run outside the
				// transaction used below.
				case "V":
					sSQL += "SELECT TOP 1 * FROM [" + o.Schema.Replace("]", "]]") + "].[" + o.Name.Replace("]", "]]") + "]";
					break;
				case "P":
					sSQL += "EXECUTE [" + o.Schema.Replace("]", "]]") + "].[" + o.Name.Replace("]", "]]") + "]";
					// A procedure with Params 2 becomes EXECUTE [dbo].[p] null, null.
					for (int n = 0; n < o.Params; n++)
					{
						sSQL += sComma + " null";
						sComma = ",";
					}
					bCheck = true;
					break;
				case "FN":
					sSQL += "SELECT [" + o.Schema.Replace("]", "]]") + "].[" + o.Name.Replace("]", "]]") + "](";
					// The loop starts at 1, so one fewer null than Params is passed: Params 3
					// gives ( null, null). In sys.parameters a scalar function's return value has
					// its own row.
					for (int n = 1; n < o.Params; n++)
					{
						sSQL += sComma + " null";
						sComma = ",";
					}
					sSQL += ")";
					bCheck = true;
					break;
				case "IF":
				case "TF":
					sSQL += "SELECT * FROM [" + o.Schema.Replace("]", "]]") + "].[" + o.Name.Replace("]", "]]") + "](";
					for (int n = 0; n < o.Params; n++)
					{
						sSQL += sComma + " null";
						sComma = ",";
					}
					sSQL += ")";
					bCheck = true;
					break;
			}

			if (bCheck)
			{
				// Create a transaction to give executed objects no chance of changing underlying database objects
				// in case of a inproper implementation of an otherwise modifying procedure (i.e. a procedure that
				// does not return a result set when data was actually modified).
				// The transaction is always rolled back as soon as the result is retrieved.
				using (SqlTransaction trans = conn.BeginTransaction("checktsql"))
				{
					try
					{
						cmdCheck = new SqlCommand(sSQL, conn);
						cmdCheck.Transaction = trans;
						if (p.Timeout.HasValue)
							cmdCheck.CommandTimeout = p.Timeout.Value;
						cmdCheck.ExecuteNonQuery();
						sStatus = "OK";
					}
					catch (SqlException ex)
					{
						sStatus = "SQL Exception";
						sMessage = ex.Message;
					}
					catch (Exception ex)
					{
						sStatus = "Exception";
						sMessage = ex.Message;
					}
					// The rollback runs whatever the call's outcome; a failure there is appended
					// to the status and message instead of replacing them.
					try
					{
						trans.Rollback();
					}
					catch (Exception ex)
					{
						sStatus += ", Exception in Rollback";
						sMessage += ", " + ex.Message;
					}
				}
			}
			else
			{
				try
				{
					cmdCheck = new SqlCommand(sSQL, conn);
					cmdCheck.ExecuteNonQuery();
					sStatus = "OK";
				}
				catch (SqlException ex)
				{
					sStatus = "SQL Exception";
					sMessage = ex.Message;
				}
				catch (Exception ex)
				{
					sStatus = "Exception";
					sMessage = ex.Message;
				}
			}
			o.Status = sStatus;
			// Line breaks are flattened so each object stays on one output line.
			o.Message = sMessage.Replace("\r\n", " ");
		}

		internal class DatabaseObject {
			internal int ID;
			internal string Schema;
			internal string Name;
			internal string Type;
			internal string TypeDesc;
			internal int Params;
			internal string Status;
			internal string Message;
		}

		/// <summary>
		/// An empty Object pattern matches everything. Otherwise the pattern is tried against the
		/// bare name and, when a schema is present, against schema.name, using SmoHelper.Like when
		/// ObjectLike is set and a case-insensitive current-culture comparison otherwise, so
		/// "dbo.orders" matches dbo.Orders.
		/// </summary>
		public bool ObjectNameMatches(Parameters p, DatabaseObject o)
		{
			if (string.IsNullOrEmpty(p.Object))
				return true;
			if (p.ObjectLike)
				return IsNameLike(o, p.Object);
			else
				return IsNameEqual(o, p.Object);
		}

		private bool IsNameEqual(DatabaseObject o, string sObject)
		{
			if (string.Compare(o.Name, sObject, StringComparison.CurrentCultureIgnoreCase) == 0)
				return true;
			if (string.IsNullOrEmpty(o.Schema))
				return false;
			return (string.Compare(o.Schema + "." + o.Name, sObject, StringComparison.CurrentCultureIgnoreCase) == 0);
		}

		private bool IsNameLike(DatabaseObject o, string sObject)
		{
			if (SmoHelper.Like(o.Name, sObject))
				return true;
			if (string.IsNullOrEmpty(o.Schema))
				return false;
			return SmoHelper.Like(o.Schema + "." + o.Name, sObject);
		}
	}
}
