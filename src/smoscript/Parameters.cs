/*
 * Parses the command-line arguments into public fields in one pass and decides which objects a
 * command acts on. ReadArgs walks the arguments left to right: a switch in ValueSwitches consumes
 * the next argument as its value, a flag switch sets a field, and any other argument must name a
 * CommandType. Commands read the fields directly and call ObjectNameMatches to apply the -o
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Smo;

namespace smoscript
{
    class Parameters
    {
        public CommandType Command = CommandType.Null;

        public string sServer;
        public string sDatabase;
        public string sUsername;
        public string sPassword;

        public string Object;
        public bool ObjectLike;

        /// <summary>
        /// Null means no filter; true or false keeps only the matching databases, set by the + and
        /// - forms of the switch.
        /// </summary>
        public bool? bListAcc;
        public bool? bListReadOnly;
        public bool? bListSys;
        public bool bListStatus;

        public string sFind;
        public bool bFindCaseInsensitive;
        public bool bFindShowCode;
        public List<string> FindExcludes = new List<string>();
        public List<string> FindExcludeBegins = new List<string>();

        public bool bDepExcludeTables;
        public uint uDepDepth;

        // read by Check and DataDiagram, which have no command here
        public bool MissingTables;
        public bool CheckErrorsOnly;
        public bool FmtOnly;
        public int? Timeout;

        /// <summary>
        /// Every switch whose case reads value must be listed here, or value stays null and its
        /// argument is read as a separate argument.
        /// </summary>
        private static readonly string[] ValueSwitches = { "-s", "-d", "-u", "-p", "-o", "-find", "-x", "-xb", "-depth" };

        public bool ReadArgs(string[] args, Output output)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                string value = null;
                if (Array.IndexOf(ValueSwitches, arg) >= 0)
                {
                    // The next argument is taken as the value whatever it looks like, so "-s -d"
                    // sets sServer to "-d".
                    if (++i == args.Length)
                    {
                        output.WriteError("Error: " + arg + " needs a value");
                        return false;
                    }
                    value = args[i];
                }
                CommandType command;
                switch (arg)
                {
                    case "-s": sServer = value; break;
                    case "-d": sDatabase = value; break;
                    case "-u": sUsername = value; break;
                    case "-p": sPassword = value; break;
                    case "-o": Object = value; break;
                    case "-like": ObjectLike = true; break;
                    case "-acc+": bListAcc = true; break;
                    case "-acc-": bListAcc = false; break;
                    case "-ro+": bListReadOnly = true; break;
                    case "-ro-": bListReadOnly = false; break;
                    case "-sys+": bListSys = true; break;
                    case "-sys-": bListSys = false; break;
                    case "-status": bListStatus = true; break;
                    case "-find": sFind = value; break;
                    case "-ci": bFindCaseInsensitive = true; break;
                    case "-code": bFindShowCode = true; break;
                    // Repeated -x or -xb switches accumulate; every other switch keeps only its
                    // last value.
                    case "-x": FindExcludes.Add(value); break;
                    case "-xb": FindExcludeBegins.Add(value); break;
                    case "-notables": bDepExcludeTables = true; break;
                    case "-depth":
                        // A negative, non-numeric or too-large value fails TryParse and stops
                        // parsing with an error.
                        if (!uint.TryParse(value, out uDepDepth))
                        {
                            output.WriteError("Error: -depth " + value + " is not a number");
                            return false;
                        }
                        break;
                    default:
                        // command words only: no numbers, no "Null"
                        if (!Regex.IsMatch(arg, "^[A-Za-z]+$") || !Enum.TryParse(arg, true, out command) || command == CommandType.Null)
                        {
                            output.WriteError("Error: unknown argument " + arg);
                            return false;
                        }
                        // Several command words may appear; the last one wins.
                        Command = command;
                        break;
                }
            }
            return true;
        }

        public bool ObjectNameMatches(NamedSmoObject o)
        {
            // Without -o, every object passes.
            if (string.IsNullOrEmpty(Object))
                return true;
            string sFullName = SmoHelper.GetFullName(o);
            // With -like, a match on either the bare name or schema.name is enough, so "Ord%" and
            // "dbo.Ord%" both select dbo.Orders.
            if (ObjectLike)
                return SmoHelper.Like(o.Name, Object) || SmoHelper.Like(sFullName, Object);
            // Without -like, both forms are compared whole and without regard to case, under the
            // current culture.
            return string.Compare(o.Name, Object, StringComparison.CurrentCultureIgnoreCase) == 0
                || string.Compare(sFullName, Object, StringComparison.CurrentCultureIgnoreCase) == 0;
        }
    }
}
