/*
 * Connects to the -s server, looks up the -d database and writes the CREATE script of each object
 * from SmoBuilder.GetObjects that passes the -o filter, following every script batch with a GO
 * line. A failed connection reports the whole chain of inner exception messages; any later
 * exception reports only its top message.
 */
using System;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Smo;

namespace smoscript.Command
{
    class ScriptObjects : ICommand
    {
        public void Execute(Output output, Parameters p, SmoBuilder smo)
        {
            try
            {
                Server srv = null;
                // Kept apart from the outer catch so that a connection failure prints every nested
                // message, down to the innermost cause.
                try
                {
                    srv = smo.OpenServer(p);
                }
                catch (Exception e)
                {
                    output.WriteError(e.Message);
                    while (e.InnerException != null)
                    {
                        e = e.InnerException;
                        output.WriteError(e.Message);
                    }
                    return;
                }
                // Checked for null so that a missing database gets its own message.
                Database db = srv.Databases[p.sDatabase];
                if (db == null)
                {
                    output.WriteError("Error: database " + p.sDatabase + " not found");
                    return;
                }
                Scripter sc = new Scripter(srv);
                sc.Options.DriAll = true;
                sc.Options.Indexes = true;
                foreach (NamedSmoObject o in smo.GetObjects(db, SmoBuilder.GetObjectType.All, p))
                {
                    if (p.ObjectNameMatches(o))
                    {
                        // Each object is scripted on its own, so its batches are written together
                        // before the next object's; DriAll and Indexes add keys, constraints and
                        // indexes to the table scripts.
                        foreach (string s in sc.Script(new Urn[] { o.Urn }))
                        {
                            output.WriteLine(s);
                            output.WriteLine("GO");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                output.WriteError(e.Message);
            }
        }
    }
}
