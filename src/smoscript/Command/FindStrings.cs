/*
 * Prints every string literal found in the SQL text of tables, views, procedures, functions and
 * triggers, apart from excluded ones. Execute walks objects the same way as the text search: open
 * the server and database, filter objects by name, skip system objects, and for tables use check
 * constraints and column defaults. ExtractStringLiterals then pulls quoted literals out of each
 * text with one shared regular expression and writes those not excluded.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;
using Microsoft.SqlServer.Management.Smo;

namespace smoscript.Command
{
	class FindStrings : ICommand
	{
		/// <summary>
		/// Matches a quoted literal lazily, treating a doubled quote as part of the text, and will
		/// not end on a quote followed by another quote. Group 1 is the inner text with doubled
		/// quotes left as they are: in x = 'it''s' it is it''s.
		/// </summary>
		private Regex rexFindLiterals =
			new Regex(@"'(([^']|'')*?)'(?!')", RegexOptions.Singleline);

		public void Execute(Output output, Parameters p, SmoBuilder smo)
		{
			try
			{
				output.WriteLine("String Literals in database " + p.sDatabase + " on server " + p.sServer + ":");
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
						if (o is Microsoft.SqlServer.Management.Smo.Table)
						{
							Microsoft.SqlServer.Management.Smo.Table t = o as Microsoft.SqlServer.Management.Smo.Table;
							if (t.IsSystemObject)
								continue;
							foreach (Microsoft.SqlServer.Management.Smo.Check c in t.Checks)
								ExtractStringLiterals(o, "Check " + c.Name, c.Text, p);
							foreach (Microsoft.SqlServer.Management.Smo.Column col in t.Columns)
								ExtractStringLiterals(o, "Column " + col.Name + " default", col.DefaultConstraint != null ? col.DefaultConstraint.Text : col.Default, p);
						}
						else if (o is Microsoft.SqlServer.Management.Smo.View)
						{
							Microsoft.SqlServer.Management.Smo.View v = o as Microsoft.SqlServer.Management.Smo.View;
							if (v.IsSystemObject)
								continue;
							ExtractStringLiterals(o, null, v.TextBody, p);
						}
						else if (o is Microsoft.SqlServer.Management.Smo.StoredProcedure)
						{
							Microsoft.SqlServer.Management.Smo.StoredProcedure sp = o as Microsoft.SqlServer.Management.Smo.StoredProcedure;
							if (sp.IsSystemObject)
								continue;
							ExtractStringLiterals(o, null, sp.TextBody, p);
						}
						else if (o is Microsoft.SqlServer.Management.Smo.UserDefinedFunction)
						{
							Microsoft.SqlServer.Management.Smo.UserDefinedFunction udf = o as Microsoft.SqlServer.Management.Smo.UserDefinedFunction;
							if (udf.IsSystemObject)
								continue;
							ExtractStringLiterals(o, null, udf.TextBody, p);
						}
						else if (o is Microsoft.SqlServer.Management.Smo.Trigger)
						{
							Microsoft.SqlServer.Management.Smo.Trigger tri = o as Microsoft.SqlServer.Management.Smo.Trigger;
							if (tri.IsSystemObject)
								continue;
							ExtractStringLiterals(o, null, tri.TextBody, p);
						}
					}
				}
			}
			catch (Exception ex)
			{
				output.WriteError(ex.Message);
			}
		}

		private void ExtractStringLiterals(NamedSmoObject o, string sProperty, string sCode, Parameters p)
		{
			// Texts without any quote skip the regex.
			if (!sCode.Contains("'"))
				return;
			foreach (Match m in rexFindLiterals.Matches(sCode))
			{
				string sLiteral = m.Groups[1].Value;
				// A literal is dropped if it equals an entry in FindExcludes or begins with any
				// prefix in FindExcludeBegins; the prefix test stops at the first hit.
				if (!p.FindExcludes.Contains(sLiteral))
				{
					bool bExclude = false;
					foreach (string sBegin in p.FindExcludeBegins)
					{
						if (sLiteral.StartsWith(sBegin))
						{
							bExclude = true;
							break;
						}
					}
					if (!bExclude)
						Console.WriteLine(SmoHelper.GetTypeName(o) + " " + SmoHelper.GetFullName(o) + (sProperty != null ? " " + sProperty : "") + " '" + sLiteral + "'");
				}
			}
		}
	}
}
