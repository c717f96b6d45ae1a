/*
 * Prints the type and full name of each object in one database that passes the parameters' name
 * filter. The objects come from SmoBuilder.GetObjects with the All type, and SmoHelper formats
 * each line. Failing to open the server writes the message of that exception and of every inner
 * exception; a missing database writes one error. Any exception during enumeration stops the
 * listing without a message, and lines already written stay.
 */
using System;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace smoscript.Command
{
    class ListObjects : ICommand
    {
        public void Execute(Output output, Parameters p, SmoBuilder smo)
        {
            try
            {
                output.WriteLine("Objects in database " + p.sDatabase + " on server " + p.sServer + ":");
                Server srv = null;
                try
                {
                    srv = smo.OpenServer(p);
                }
                catch(Exception e)
                {
                    output.WriteError(e.Message);
                    while (e.InnerException != null)
                    {
                        e = e.InnerException;
                        output.WriteError(e.Message);
                    }
                    return;
                }
                Database db = srv.Databases[p.sDatabase];
                if (db == null)
                {
                    output.WriteError("Error: database " + p.sDatabase + " not found");
                    return;
                }
                try
                {
                    // The empty catch below ends the loop quietly on any exception from
                    // enumerating, matching or writing.
                    foreach (NamedSmoObject o in smo.GetObjects(db, SmoBuilder.GetObjectType.All, p))
                    {
                        if (p.ObjectNameMatches(o))
                        {
                            output.WriteLine(SmoHelper.GetTypeName(o) + " " + SmoHelper.GetFullName(o));
                        }
                    }
                }
                catch { }
            }
            catch (Exception e)
            {
                output.WriteError(e.Message);
            }
        }
    }
}
