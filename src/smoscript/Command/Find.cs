/*
 * Searches the definition text of tables, views, procedures, functions and triggers for a search
 * string. It prints each object, or for tables each check or column default, that contains the
 * string. Execute opens the server and database and walks the objects SmoBuilder returns for text
 * searching. It filters them by name through Parameters, skips system objects and passes each
 * piece of SQL text to FindString, which applies the case rule and writes the hit.
 */
using System;
using System.Linq;
using Microsoft.SqlServer.Management.Smo;

namespace smoscript.Command
{
	class Find : ICommand
	{
		public void Execute(Output output, Parameters p, SmoBuilder smo)
		{
			try
			{
				output.WriteLine("Searching for '" + p.sFind +
					"' in database " + p.sDatabase + " on server " + p.sServer + ":");
				Microsoft.SqlServer.Management.Smo.Server s;
				Microsoft.SqlServer.Management.Smo.Database db;
				try
				{
					s = smo.OpenServer(p);
				}
				catch (Exception ex)
				{
					output.WriteError(ex.Message);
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
				foreach (NamedSmoObject o in smo.GetObjects(db, SmoBuilder.GetObjectType.Text, p))
				{
					if (p.ObjectNameMatches(o))
					{
						// For tables the searched texts are each check constraint and each column
						// default; a default constraint's text is preferred over the column's
						// Default property.
						if (o is Microsoft.SqlServer.Management.Smo.Table)
						{
							Microsoft.SqlServer.Management.Smo.Table t = o as Microsoft.SqlServer.Management.Smo.Table;
							if (t.IsSystemObject)
								continue;
							foreach (Microsoft.SqlServer.Management.Smo.Check c in t.Checks)
								FindString(output, o, "Check " + c.Name, c.Text, p);
							foreach (Microsoft.SqlServer.Management.Smo.Column col in t.Columns)
								FindString(output, o, "Column " + col.Name + " default", col.DefaultConstraint != null ? col.DefaultConstraint.Text : col.Default, p);
						}
						else if (o is Microsoft.SqlServer.Management.Smo.View)
						{
							Microsoft.SqlServer.Management.Smo.View v = o as Microsoft.SqlServer.Management.Smo.View;
							if (v.IsSystemObject)
								continue;
							FindString(output, o, null, v.TextBody, p);
						}
						else if (o is Microsoft.SqlServer.Management.Smo.StoredProcedure)
						{
							Microsoft.SqlServer.Management.Smo.StoredProcedure sp = o as Microsoft.SqlServer.Management.Smo.StoredProcedure;
							if (sp.IsSystemObject)
								continue;
							FindString(output, o, null, sp.TextBody, p);
						}
						else if (o is Microsoft.SqlServer.Management.Smo.UserDefinedFunction)
						{
							Microsoft.SqlServer.Management.Smo.UserDefinedFunction udf = o as Microsoft.SqlServer.Management.Smo.UserDefinedFunction;
							if (udf.IsSystemObject)
								continue;
							FindString(output, o, null, udf.TextBody, p);
						}
						else if (o is Microsoft.SqlServer.Management.Smo.Trigger)
						{
							Microsoft.SqlServer.Management.Smo.Trigger tri = o as Microsoft.SqlServer.Management.Smo.Trigger;
							if (tri.IsSystemObject)
								continue;
							FindString(output, o, null, tri.TextBody, p);
						}
					}
				}
			}
			catch (Exception ex)
			{
				output.WriteError(ex.Message);
			}
		}

		private void FindString(Output output, NamedSmoObject o, string sProperty, string sCode, Parameters p)
		{
			// A case-insensitive search uses a current-culture ignore-case comparison; otherwise
			// Contains does an exact, case-sensitive ordinal match.
			if (p.bFindCaseInsensitive)
			{
				if (sCode.IndexOf(p.sFind, StringComparison.CurrentCultureIgnoreCase) == -1)
					return;
			}
			else
			{
				if (!sCode.Contains(p.sFind))
					return;
			}
			// With bFindShowCode the whole searched text is appended after the name, in single
			// quotes.
			if (p.bFindShowCode)
				output.WriteLine(SmoHelper.GetTypeName(o) + " " + SmoHelper.GetFullName(o) + (sProperty != null ? " " + sProperty : "") + " '" + sCode + "'");
			else
				output.WriteLine(SmoHelper.GetTypeName(o) + " " + SmoHelper.GetFullName(o) + (sProperty != null ? " " + sProperty : ""));
		}
	}

}
