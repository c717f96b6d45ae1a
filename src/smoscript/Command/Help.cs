/*
 * Prints the fixed usage text that lists the command words and switches; the switch list matches
 * the cases that Parameters.ReadArgs accepts.
 */
namespace smoscript.Command
{
    class Help : ICommand
    {
        /// <summary>
        /// Uses neither the parameters nor the SMO builder, so showing help opens no server
        /// connection.
        /// </summary>
        public void Execute(Output output, Parameters p, SmoBuilder smo)
        {
            // The verbatim string keeps its line breaks, so the whole text goes to standard output
            // in one WriteLine call; the help text says -depth 0 means no limit, which is also the
            // default value of uDepDepth when -depth is not given.
            output.WriteLine(@"usage: smoscript [switches] command

commands:
  Help                 show this usage
  ListDBs              list the databases of the server
  ListObjects          list the objects of the database
  ListDBProperties     show the properties, options and files of the database
  ScriptObjects        write the CREATE script of the database's objects
  ObjectDependencies   list what each object depends on and what depends on it
  FindStrings          list the string literals in the objects' code
  Find                 list the objects whose code contains the -find text

switches:
  -s server            server to connect to
  -d database          database
  -u username          SQL login (without it: integrated security)
  -p password          password of the SQL login
  -o [schema.]name     only this object
  -like                -o is a LIKE pattern (% and _)
  -acc+ / -acc-        ListDBs: only accessible / inaccessible databases
  -ro+ / -ro-          ListDBs: only read-only / updatable databases
  -sys+ / -sys-        ListDBs: only system / user databases
  -status              ListDBs: show each database's status
  -find text           Find: the text to search for
  -ci                  Find: ignore case
  -code                Find: show the code that contains the text
  -x literal           FindStrings: leave out this literal (may repeat)
  -xb prefix           FindStrings: leave out literals beginning with it (may repeat)
  -notables            ObjectDependencies: leave out tables below the first level
  -depth n             ObjectDependencies: go n levels deep at most (0: no limit)");
        }
    }
}
