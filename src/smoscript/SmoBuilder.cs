/*
 * Opens the SMO connection and gathers the database objects that the commands work on.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace smoscript
{
    class SmoBuilder
    {
        /// <summary>
        /// Text limits GetObjects to tables and the objects that carry code; All adds synonyms and
        /// user-defined types.
        /// </summary>
        public enum GetObjectType
        {
            All,
            Text
        }

        public Server OpenServer(Parameters p)
        {
            ServerConnection conn = new ServerConnection(p.sServer);
            // Without a username, the connection keeps its default login mode, which is the
            // integrated security that the help text describes.
            if (!string.IsNullOrEmpty(p.sUsername))
            {
                conn.LoginSecure = false;
                conn.Login = p.sUsername;
                // A missing -p becomes an empty password.
                conn.Password = p.sPassword ?? "";
            }
            Server srv = new Server(conn);
            // Connecting here makes login and network failures surface from OpenServer, where
            // ScriptObjects catches them.
            srv.ConnectionContext.Connect();
            return srv;
        }

        public List<NamedSmoObject> GetObjects(Database db, GetObjectType type, Parameters p)
        {
            List<NamedSmoObject> objects = new List<NamedSmoObject>();
            // Tables are materialized once so the same list supplies the triggers below; system
            // tables, views, procedures, functions and triggers are left out.
            List<Table> tables = db.Tables.Cast<Table>().Where(o => !o.IsSystemObject).ToList();
            objects.AddRange(tables);
            objects.AddRange(db.Views.Cast<View>().Where(o => !o.IsSystemObject));
            objects.AddRange(db.StoredProcedures.Cast<StoredProcedure>().Where(o => !o.IsSystemObject));
            objects.AddRange(db.UserDefinedFunctions.Cast<UserDefinedFunction>().Where(o => !o.IsSystemObject));
            objects.AddRange(tables.SelectMany(t => t.Triggers.Cast<Trigger>()).Where(o => !o.IsSystemObject));
            if (type == GetObjectType.All)
            {
                objects.AddRange(db.Synonyms.Cast<Synonym>());
                objects.AddRange(db.UserDefinedDataTypes.Cast<UserDefinedDataType>());
                objects.AddRange(db.UserDefinedTableTypes.Cast<UserDefinedTableType>());
            }
            return objects;
        }
    }
}
