/*
 * Tests the smoscript command-line program in three ways: by running Program.Main with the console
 * captured, by parsing switches directly through Parameters.ReadArgs, and by matching SMO objects
 * built in memory against Parameters.ObjectNameMatches. Run swaps Console.Out and Console.Error
 * for string writers and restores them even when Main throws. Because the console is process-wide,
 * the assembly turns off test parallelization. Server commands target localhost,1, so each one
 * stops at its connection, and the tests check the heading and the error text.
 */
using System;
using System.IO;
using Microsoft.SqlServer.Management.Smo;
using Xunit;

// the tests share the console
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace smoscript.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Help output must list each of these names with two leading spaces and a trailing space.
        /// </summary>
        private static readonly string[] Commands = { "Help", "ListDBs", "ListObjects", "ListDBProperties", "ScriptObjects", "ObjectDependencies", "FindStrings", "Find" };

        private static (string Out, string Err) Run(params string[] args)
        {
            StringWriter stdout = new StringWriter();
            StringWriter stderr = new StringWriter();
            // The old writers are kept so the finally block can restore them; without that, later
            // output would keep landing in this call's StringWriter.
            TextWriter oldOut = Console.Out;
            TextWriter oldErr = Console.Error;
            Console.SetOut(stdout);
            Console.SetError(stderr);
            try
            {
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldErr);
            }
            return (stdout.ToString(), stderr.ToString());
        }

        [Fact]
        public void HelpNamesEveryCommand()
        {
            // Both an empty argument list and lowercase "help" must print the usage with nothing
            // on stderr, so command names are accepted regardless of case.
            foreach (string[] args in new[] { new string[0], new[] { "help" } })
            {
                (string stdout, string stderr) = Run(args);
                Assert.StartsWith("usage: smoscript [switches] command", stdout);
                foreach (string command in Commands)
                {
                    Assert.Contains("  " + command + " ", stdout);
                }
                Assert.Equal("", stderr);
            }
        }

        [Fact]
        public void EverySwitchSetsItsField()
        {
            Parameters p = new Parameters();
            // One call covers every switch: the +/- suffixes set the nullable flags, -x and -xb
            // can repeat and accumulate, -depth takes an unsigned number, and a lowercase command
            // name still maps to ObjectDependencies.
            Assert.True(p.ReadArgs(new[] { "-s", "srv", "-d", "db", "-u", "user", "-p", "pwd", "-o", "dbo.T%", "-like",
                "-acc+", "-ro-", "-sys+", "-status", "-find", "text", "-ci", "-code", "-x", "a", "-x", "b", "-xb", "c",
                "-notables", "-depth", "3", "objectdependencies" }, new Output()));
            Assert.Equal(CommandType.ObjectDependencies, p.Command);
            Assert.Equal(new[] { "srv", "db", "user", "pwd", "dbo.T%", "text" }, new[] { p.sServer, p.sDatabase, p.sUsername, p.sPassword, p.Object, p.sFind });
            Assert.Equal(new bool?[] { true, false, true }, new[] { p.bListAcc, p.bListReadOnly, p.bListSys });
            Assert.True(p.ObjectLike && p.bListStatus && p.bFindCaseInsensitive && p.bFindShowCode && p.bDepExcludeTables);
            Assert.Equal(new[] { "a", "b" }, p.FindExcludes);
            Assert.Equal(new[] { "c" }, p.FindExcludeBegins);
            Assert.Equal(3u, p.uDepDepth);

            // The opposite signs show that each flag follows its own suffix, and with no command
            // name Command stays Null.
            p = new Parameters();
            Assert.True(p.ReadArgs(new[] { "-acc-", "-ro+", "-sys-" }, new Output()));
            Assert.Equal(CommandType.Null, p.Command);
            Assert.Equal(new bool?[] { false, true, false }, new[] { p.bListAcc, p.bListReadOnly, p.bListSys });
        }

        /// <summary>
        /// The first value is the text stderr must contain, and the rest are the arguments. "null"
        /// and "3" must be rejected even though they could parse as an enum name or number, as must
        /// a switch with no value and a non-numeric depth.
        /// </summary>
        [Theory]
        [InlineData("-bogus", "-s", "localhost,1", "-bogus", "ListDBs")]
        [InlineData("nosuch", "-s", "localhost,1", "nosuch")]
        [InlineData("null", "-s", "localhost,1", "null")]
        [InlineData("3", "-s", "localhost,1", "3")]
        [InlineData("-d", "-s", "localhost,1", "ListDBs", "-d")]
        [InlineData("-depth", "-s", "localhost,1", "-depth", "x", "ListDBs")]
        public void WrongArgumentIsNamedAndNoCommandRuns(string named, params string[] args)
        {
            (string stdout, string stderr) = Run(args);
            Assert.Contains(named, stderr);
            Assert.StartsWith("usage: smoscript", stdout);
            // The server name appearing nowhere shows that no command began connecting.
            Assert.DoesNotContain("localhost,1", stdout + stderr);
        }

        [Fact]
        public void ObjectNameMatchesNameOrSchemaName()
        {
            // These SMO objects are only constructed, so server "x" is never contacted.
            Server srv = new Server("x");
            Database db = new Database(srv, "db");
            Table orders = new Table(db, "Orders", "dbo");
            View view = new View(db, "Orders_View", "sales");
            Trigger trigger = new Trigger(orders, "trOrders");

            Parameters p = new Parameters();
            Assert.True(p.ObjectNameMatches(orders));
            Assert.True(p.ObjectNameMatches(trigger));

            // Without -like, the pattern must equal the name or schema.name ignoring case, so
            // "dbo.Order" misses dbo.Orders.
            p.Object = "orders";
            Assert.True(p.ObjectNameMatches(orders));
            Assert.False(p.ObjectNameMatches(view));
            p.Object = "SALES.orders_view";
            Assert.True(p.ObjectNameMatches(view));
            Assert.False(p.ObjectNameMatches(orders));
            p.Object = "dbo.Order";
            Assert.False(p.ObjectNameMatches(orders));

            // With ObjectLike, % and _ act as LIKE wildcards. "dbo.Order_" fits Orders because _
            // takes the final s, while "Orde_" leaves one letter unmatched and "tr_Orders" needs
            // nine characters against eight.
            p.ObjectLike = true;
            p.Object = "%orders%";
            Assert.True(p.ObjectNameMatches(orders) && p.ObjectNameMatches(view) && p.ObjectNameMatches(trigger));
            p.Object = "sales.%";
            Assert.True(p.ObjectNameMatches(view));
            Assert.False(p.ObjectNameMatches(orders));
            p.Object = "dbo.Order_";
            Assert.True(p.ObjectNameMatches(orders));
            p.Object = "Orde_";
            Assert.False(p.ObjectNameMatches(orders));
            p.Object = "tr_Orders";
            Assert.False(p.ObjectNameMatches(trigger));
        }

        // nothing listens on localhost,1: each command fails at its connection
        [Theory]
        [InlineData("ListDBs", "Databases on server localhost,1:")]
        [InlineData("ListObjects", "Objects in database db on server localhost,1:")]
        [InlineData("ListDBProperties", "Database db on server localhost,1:")]
        [InlineData("ScriptObjects", "")]
        [InlineData("ObjectDependencies", "")]
        [InlineData("FindStrings", "String Literals in database db on server localhost,1:")]
        [InlineData("Find", "Searching for '' in database db on server localhost,1:")]
        public void ServerCommandReportsUnreachableServer(string command, string heading)
        {
            (string stdout, string stderr) = Run("-s", "localhost,1", "-d", "db", command);
            // Only the first output line is compared; ScriptObjects and ObjectDependencies print
            // nothing before failing, and Find shows '' because no -find text was given.
            Assert.Equal(heading, stdout.Split(Environment.NewLine)[0]);
            Assert.StartsWith("Failed to connect to server localhost,1.", stderr);
        }
    }
}
