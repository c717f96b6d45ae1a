/*
 * Reads the command-line arguments into a Parameters object and picks one command object for the
 * chosen CommandType. It then runs that command once, passing it the Output, Parameters and
 * SmoBuilder instances created here. If the arguments cannot be read, Help runs instead.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Sdk.Sfc;

namespace smoscript
{
    /// <summary>
    /// Available commands
    /// </summary>
    internal enum CommandType
    {
        /// <summary>
        /// Null has no case of its own in Main, so it falls to the default branch and runs Help, as
        /// any unlisted value would.
        /// </summary>
        Null,
        Help,
        ListDBs,
        ListObjects,
        ListDBProperties,
        ScriptObjects,
        ObjectDependencies,
        FindStrings,
        Find
    }

    class Program
    {
        public static void Main(string[] args)
        {
            Output output = new Output();
            Parameters p = new Parameters();
            SmoBuilder smo = new SmoBuilder();
            if (!p.ReadArgs(args, output))
            {
                // Overrides any command already parsed, so a failed read always ends in Help.
                p.Command = CommandType.Help;
            }
            ICommand command;
            switch (p.Command)
            {
                case CommandType.ListDBs: command = new Command.ListDBs(); break;
                case CommandType.ListObjects: command = new Command.ListObjects(); break;
                case CommandType.ListDBProperties: command = new Command.ListDBProperties(); break;
                case CommandType.ScriptObjects: command = new Command.ScriptObjects(); break;
                case CommandType.ObjectDependencies: command = new Command.ObjectDependencies(); break;
                case CommandType.FindStrings: command = new Command.FindStrings(); break;
                case CommandType.Find: command = new Command.Find(); break;
                default: command = new Command.Help(); break;
            }
            // Execute is the only call made on the chosen command.
            command.Execute(output, p, smo);
        }
    }
}
