/*
 * Lists the names of the databases on a server, filtered by three tri-state switches in the
 * parameters. For bListAcc, bListReadOnly and bListSys, null means no filtering, and true or false
 * keeps only the databases whose flag matches. When bListStatus is set, each name is followed by
 * status columns. Errors write the message of the exception and of every inner exception.
 */
using System;
using Microsoft.SqlServer.Management.Smo;

namespace smoscript.Command
{
    class ListDBs : ICommand
    {
        public void Execute(Output output, Parameters p, SmoBuilder smo)
        {
            try
            {
                output.WriteLine("Databases on server " + p.sServer + ":");

                Server srv = smo.OpenServer(p);
                foreach (Database db in srv.Databases)
                {
                    // For example, bListAcc == false keeps only the databases that are not
                    // accessible.
                    if (p.bListAcc != null && p.bListAcc != db.IsAccessible)
                    {
                        continue;
                    }
                    if (p.bListReadOnly != null && p.bListReadOnly != db.ReadOnly)
                    {
                        continue;
                    }
                    if (p.bListSys != null && p.bListSys != db.IsSystemObject)
                    {
                        continue;
                    }
                    if (!p.bListStatus)
                    {
                        output.WriteLine(db.Name);
                    }
                    else
                    {
                        // Names are padded to 60 characters but not cut, so a longer name pushes
                        // the columns right.
                        output.WriteLine(db.Name.PadRight(60) + (db.IsAccessible ? "acc" : "off ") + " " + (db.ReadOnly ? "r/o" : "   ") + " " + (db.IsSystemObject ? "sys" : "   "));
                    }
                }
            }
            catch (Exception e)
            {
                output.WriteError(e.Message);
                while (e.InnerException != null)
                {
                    e = e.InnerException;
                    output.WriteError(e.Message);
                }
            }
        }
    }
}
