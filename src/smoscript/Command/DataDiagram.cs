/*
 * Lists the data diagrams stored in a database, or the tables inside one named diagram, optionally
 * only those tables that no longer exist as user tables. Execute opens the server through
 * SmoBuilder, reads dbo.sysdiagrams with SMO queries, and passes a diagram's definition bytes to
 * ParseCompoundFile. That method opens the bytes as a compound file, decodes the
 * DSREF-SCHEMA-CONTENTS stream as UTF-16 and walks it with ReadString to fill a DatabaseDiagram
 * with schema and name pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using OpenMcdf;
using System.IO;

namespace smoscript.Command
{
	class DataDiagram : ICommand
	{
		public void Execute(Output output, Parameters p, SmoBuilder smo)
		{
			try
			{
				Microsoft.SqlServer.Management.Smo.Server s;
				Microsoft.SqlServer.Management.Smo.Database db;
				try
				{
					s = smo.OpenServer(p);
				}
				catch (Exception ex)
				{
					output.WriteError(ex.Message);
					// Each nested exception's message is written too, outermost first.
					while (ex.InnerException != null)
					{
						ex = ex.InnerException;
						output.WriteError(ex.Message);
					}
					return;
				}
				db = s.Databases[p.sDatabase];
				if (db == null)
				{
					output.WriteError("database " + p.sDatabase + " not found");
					return;
				}

				// List diagrams
				if (string.IsNullOrEmpty(p.Object))
				{
					output.WriteLine("Data Diagrams in database " + p.sDatabase + " on server " + p.sServer + ":");
					try
					{
						using (DataSet ds = db.ExecuteWithResults("SELECT Name FROM dbo.sysdiagrams ORDER BY Name"))
						{
							if (ds.Tables.Count == 1)
							{
								foreach (DataRow dr in ds.Tables[0].Rows)
								{
									output.WriteLine(dr["Name"].ToString());
								}
							}
							else
							{
								output.WriteLine("no data diagrams found");
							}
						}
					}
					catch (Exception ex)
					{
						output.WriteError("cannot read from table dbo.sysdiagrams: " + ex.Message);
					}
					return;
				}

				// Get a data diagram
				output.WriteLine((p.MissingTables ? "Dropped tables" : "Tables") + 
					" in data diagram '" + p.Object +
					"' in database " + p.sDatabase + " on server " + p.sServer + ":");
				try
				{
					using (DataSet ds = db.ExecuteWithResults(
						"SELECT * FROM dbo.sysdiagrams WHERE name = '" + p.Object.Replace("'", "''") + "'"))
					{
						// Zero matching rows, or more than one, report the diagram as not found.
						if (ds.Tables.Count == 1 && ds.Tables[0].Rows.Count == 1)
						{
							DatabaseDiagram dgrm = ParseCompoundFile(RootStorage.Open(
								new MemoryStream(ds.Tables[0].Rows[0]["definition"] as byte[])));
							if (dgrm == null)
							{
								output.WriteError("Unknown data format: DSREF-SCHEMA-CONTENTS not found");
								return;
							}
							if (p.MissingTables)
							{
								// Filled as schema, then table name, from user tables (type 'U').
								// Lookups below use the default case-sensitive string comparer.
								Dictionary<string, Dictionary<string, string>> dictDBObjects = new Dictionary<string, Dictionary<string, string>>();
								try
								{
									using (DataSet dsDBObjects = db.ExecuteWithResults(
										"select schema_name(schema_id) as S, name as N from sys.objects where type='U'"))
									{
										if (ds.Tables.Count == 1)
										{
											dictDBObjects = dsDBObjects.Tables[0].Rows.OfType<DataRow>().Select(r =>
												new { Schema = r["S"].ToString(), Name = r["N"].ToString() })
												.GroupBy(sn => sn.Schema,
													(k, g) => new { k = k, tables = g.ToList() })
												.ToDictionary(sn => sn.k, sn =>
													sn.tables.ToDictionary(t => t.Name,
													t => t.Name));
										}
									}

									foreach (DatabaseDiagram.Table t in dgrm.Tables
										.OrderBy(t => t.Schema).ThenBy(t => t.Name))
									{
										// A table is reported when its schema is unknown or its
										// name is missing under that schema.
										if (!dictDBObjects.ContainsKey(t.Schema) ||
											!dictDBObjects[t.Schema].ContainsKey(t.Name))
											output.WriteLine(t.Schema + "." + t.Name);
									}
								}
								catch (Exception ex)
								{
									output.WriteError("cannot read from catalog sys.objects: " + ex.Message);
								}
							}
							else
							{
								foreach (DatabaseDiagram.Table t in dgrm.Tables
									.OrderBy(t => t.Schema).ThenBy(t => t.Name))
								{
									output.WriteLine(t.Schema + "." + t.Name);
								}
							}
						}
						else
						{
							output.WriteError("Data diagram not found");
						}
					}
				}
				catch (Exception ex)
				{
					output.WriteError("cannot read from table dbo.sysdiagrams: " + ex.Message);
					return;
				}

			}
			catch (Exception ex)
			{
				// Only the inner exception's message is shown when there is one.
				if (ex.InnerException != null)
					output.WriteError(ex.InnerException.Message);
				else
					output.WriteError(ex.Message);
			}
		}

		/// <summary>
		/// Returns null when the stream is absent. Fields sit at fixed char offsets. The connection
		/// string starts at char 28 and the diagram name 5 chars past its length, so a 40-char
		/// connection string puts the name at 73. Each table record starts with the char 0x0200.
		/// The table name follows 4 chars later, the schema 3 chars after the name ends, and the
		/// next record one char after the schema.
		/// </summary>
		private static DatabaseDiagram ParseCompoundFile(RootStorage cf)
		{
			CfbStream dsref;
			if (cf.TryOpenStream("DSREF-SCHEMA-CONTENTS", out dsref))
			{
				byte[] diagram = new byte[dsref.Length];
				dsref.Read(diagram, 0, (int)dsref.Length);
				char[] chDiagram = Encoding.Unicode.GetChars(diagram);
				string sConnection = ReadString(chDiagram, 28);
				int i = 28 + sConnection.Length + 5;
				string sDiagramName = ReadString(chDiagram, i);
				DatabaseDiagram d = new DatabaseDiagram
				{
					ConnectionString = sConnection,
					Name = sDiagramName,
					Tables = new List<DatabaseDiagram.Table>()
				};
				i = i + sDiagramName.Length + 1;
				while (i < chDiagram.Length && chDiagram[i] == 0x0200)
				{
					i += 4;
					string sTable = ReadString(chDiagram, i);
					i = i + sTable.Length + 3;
					string sSchema = ReadString(chDiagram, i);
					d.Tables.Add(new DatabaseDiagram.Table { Schema = sSchema, Name = sTable });
					i = i + sSchema.Length + 1;
				}
				return d;
			}
			return null;
		}

		/// <summary>
		/// Reads chars from i up to the next NUL or the end of the array. It returns "" when i is
		/// already there, so a truncated stream ends a field instead of throwing.
		/// </summary>
		private static string ReadString(char[] chars, int i)
		{
			string s = "";
			while (i < chars.Length && chars[i] != '\0')
				s += chars[i++].ToString();
			return s;
		}

		internal class DatabaseDiagram
		{
			public string Name;
			public string ConnectionString;
			public List<Table> Tables;

			public class Table
			{
				public string Schema;
				public string Name;
			}
		}
	}
}
