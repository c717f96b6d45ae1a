using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Sdk.Sfc;

namespace smoscript
{
    /// <summary>
    /// Available commands
    /// </summary>
    internal enum Command
    {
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
}
