/*
 * Static helpers for object names and SQL LIKE matching, used by the -o filter.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Smo;

namespace smoscript
{
    static class SmoHelper
    {
        public static string GetTypeName(NamedSmoObject o)
        {
            return GetTypeName(o.GetType());
        }

        public static string GetTypeName(Type t)
        {
            return t.Name;
        }

        public static string GetFullName(NamedSmoObject o)
        {
            ScriptSchemaObjectBase so = o as ScriptSchemaObjectBase;
            // Schema-scoped objects get schema.name, such as dbo.Orders; other objects keep the
            // bare name.
            return so != null ? so.Schema + "." + so.Name : o.Name;
        }

        // SQL LIKE: % any run of characters, _ one character
        public static bool Like(string value, string pattern)
        {
            // Escape leaves % and _ untouched, so "dbo.Ord%" becomes ^dbo\.Ord.*$; Singleline lets
            // % match across line breaks.
            string sRegex = "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(value, sRegex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
