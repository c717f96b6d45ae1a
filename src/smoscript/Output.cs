/*
 * Sends results to standard output and errors to standard error.
 */
using System;

namespace smoscript
{
    class Output
    {
        public void WriteLine(string s)
        {
            Console.WriteLine(s);
        }

        public void WriteError(string s)
        {
            Console.Error.WriteLine(s);
        }
    }
}
