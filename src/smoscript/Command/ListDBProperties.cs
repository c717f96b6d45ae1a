/*
 * Prints a text report about one database on the server named in the parameters. Execute opens the
 * server through SmoBuilder.OpenServer and looks the database up by p.sDatabase. It then writes,
 * in fixed order, the current user's roles, general properties, one Options line, each filegroup
 * with its data files, and each log file. If opening the server fails, it writes the message of
 * that exception and of every inner exception, then returns; a missing database writes one error
 * and returns. Several property reads sit in empty catch blocks, so a property that throws is left
 * out of its line instead of ending the report.
 */
using System;
using System.IO;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace smoscript.Command
{
    class ListDBProperties : ICommand
    {
        /// <summary>
        /// Nothing is returned and nothing is rethrown: all results and errors go to output, and
        /// the method simply returns after reporting a failure.
        /// </summary>
        public void Execute(Output output, Parameters p, SmoBuilder smo)
        {
            try
            {

                output.WriteLine("Database " + p.sDatabase + " on server " + p.sServer + ":");
                output.WriteLine("");
                Server srv;
                try
                {
                    srv = smo.OpenServer(p);
                }
                catch (Exception e)
                {
                    output.WriteError(e.Message);
                    // Walks the InnerException chain so each nested cause is written after its
                    // wrapper, outermost first.
                    while (e.InnerException != null)
                    {
                        e = e.InnerException;
                        output.WriteError(e.Message);
                    }
                    return;
                }
                Database db = srv.Databases[p.sDatabase];
                // A null from the Databases name indexer means no database of that name exists; it
                // is reported as an error and nothing else is written.
                if (db == null)
                {
                    output.WriteError("database " + p.sDatabase + " not found");
                    return;
                }
                // Each role that is true adds a leading space and its label, so the string is
                // empty when no role applies. For example, with only DboLogin and IsDbOwner true
                // it becomes " DBO DbOwner".
                string sUser = (db.DboLogin ? " DBO" : "") +
                    (db.IsDbAccessAdmin ? " DbAccessAdmin" : "") +
                    (db.IsDbBackupOperator ? " DbBackupOperator" : "") +
                    (db.IsDbDatareader ? " DbDataReader" : "") +
                    (db.IsDbDatawriter ? " DbDataWriter" : "") +
                    (db.IsDbDdlAdmin ? " DbDdlAdmin" : "") +
                    (db.IsDbDenyDatareader ? " DbDenyDataReader" : "") +
                    (db.IsDbDenyDatawriter ? " DbDenyDataWriter" : "") +
                    (db.IsDbOwner ? " DbOwner" : "") +
                    (db.IsDbSecurityAdmin ? " DbSecurityAdmin" : "");

                // The " is" part is added only for a non-empty role string; with the example above
                // the line reads "Current user <name> is DBO DbOwner", and with no roles it is
                // just "Current user <name>".
                output.WriteLine("Current user " + db.UserName + (sUser != "" ? " is" + sUser : ""));
                output.WriteLine("");
                output.WriteLine("Owner "
                    + db.Owner
                    + " Created " + db.CreateDate.ToShortDateString() + " " + db.CreateDate.ToShortTimeString());
                output.WriteLine("Accessible " + db.IsAccessible.ToString()
                    + " Updatable " + db.IsUpdateable.ToString()
                    + " SystemObject " + db.IsSystemObject.ToString());
                output.WriteLine("Status " + db.Status.ToString()
                    + " CompatibilityLevel " + db.CompatibilityLevel.ToString());

                // "N0" formats with group separators and no decimals for the current culture, e.g.
                // 1234567 becomes "1,234,567" in en-US. Size is labelled MB while the space
                // figures are labelled kB.
                output.WriteLine("Size " + db.Size.ToString("N0")
                    + " MB SpaceAvailable " + db.SpaceAvailable.ToString("N0") + " kB");
                output.WriteLine("DataSpaceUsage " + db.DataSpaceUsage.ToString("N0")
                    + " kB IndexSpaceUsage " + db.IndexSpaceUsage.ToString("N0") + " kB");

                output.WriteLine("PrimaryFilePath " + db.PrimaryFilePath);
                // The line is built first so the full-text catalog can be appended only if reading
                // it does not throw; either way the line is written once.
                string sLine = "Default FileGroup " + db.DefaultFileGroup
                  + " Schema " + db.DefaultSchema;
                try
                {
                    sLine += " FullTextCatalog " + db.DefaultFullTextCatalog;
                }
                catch { }
                output.WriteLine(sLine);
                output.WriteLine("Collation " + db.Collation + " CaseSensitive " + db.CaseSensitive.ToString());
                output.WriteLine("FullTextEnabled " + db.IsFullTextEnabled.ToString());
                // If reading a property throws, the whole line is dropped and the report carries
                // on with the next property.
                try
                {
                    output.WriteLine("Snapshot " + db.IsDatabaseSnapshot.ToString() + " SnapshotBase " + db.IsDatabaseSnapshotBase.ToString());
                }
                catch { }
                try
                {
                    output.WriteLine("MailHost " + db.IsMailHost.ToString());
                }
                catch { }
                // A backup date equal to DateTime.MinValue is treated as no backup, and its line
                // is left out; the log backup check below works the same way.
                if (db.LastBackupDate != DateTime.MinValue)
                {
                    output.WriteLine("LastBackup " + db.LastBackupDate.ToShortDateString() + " " + db.LastBackupDate.ToShortTimeString());
                }
                if (db.LastLogBackupDate != DateTime.MinValue)
                {
                    output.WriteLine("LastLogBackup " + db.LastLogBackupDate.ToShortDateString() + " " + db.LastLogBackupDate.ToShortTimeString());
                }
                // GetTransactionCount is a method call rather than a cached property, but it is
                // skipped in the same way when it throws.
                try
                {
                    output.WriteLine("TransactionCount " + db.GetTransactionCount().ToString());
                }
                catch { }
                try
                {
                    output.WriteLine("ActiveConnections " + db.ActiveConnections.ToString());
                }
                catch { }
                try
                {
                    output.WriteLine("MirroringEnabled " + db.IsMirroringEnabled.ToString());
                }
                catch { }

                output.WriteLine("");
                // The options are gathered into one string and written as a single "Options" line
                // further down. Options that can throw are appended inside their own try, so a
                // failing read only drops that name and value.
                DatabaseOptions dbo = db.DatabaseOptions;
                string sOpts = "AnsiNullDefault " + dbo.AnsiNullDefault.ToString()
                    + " AnsiNullsEnabled " + dbo.AnsiNullsEnabled.ToString()
                    + " AnsiPaddingEnabled " + dbo.AnsiPaddingEnabled.ToString()
                    + " AnsiWarningsEnabled " + dbo.AnsiWarningsEnabled.ToString()
                    + " ArithmeticAbortEnabled " + dbo.ArithmeticAbortEnabled.ToString()
                    + " AutoClose " + dbo.AutoClose.ToString()
                    + " AutoCreateStatistics " + dbo.AutoCreateStatistics.ToString()
                    + " AutoShrink " + dbo.AutoShrink.ToString()
                    + " AutoUpdateStatistics " + dbo.AutoUpdateStatistics.ToString();
                try
                {
                    sOpts += " AutoUpdateStatisticsAsync " + dbo.AutoUpdateStatisticsAsync.ToString();
                }
                catch { }
                try
                {
                    sOpts += " BrokerEnabled " + dbo.BrokerEnabled.ToString();
                }
                catch { }
                // Options read outside a try block must succeed, or the outer catch ends the
                // report at this point.
                sOpts += " CloseCursorsOnCommitEnabled " + dbo.CloseCursorsOnCommitEnabled.ToString()
                    + " ConcatenateNullYieldsNull " + dbo.ConcatenateNullYieldsNull.ToString()
                    + " DatabaseOwnershipChaining " + dbo.DatabaseOwnershipChaining.ToString();
                try
                {
                    sOpts += " DateCorrelationOptimization " + dbo.DateCorrelationOptimization.ToString();
                }
                catch { }
                try
                {
                    sOpts += " IsParaetrizationForced " + dbo.IsParameterizationForced.ToString();
                }
                catch { }
                sOpts += " LocalCursorsDefault " + dbo.LocalCursorsDefault.ToString();
                try
                {
                    sOpts += " MirroringRedoQueueMaxSize " + dbo.MirroringRedoQueueMaxSize.ToString() + "kB"
                        + " MirroringTimeout " + dbo.MirroringTimeout.ToString() + "s";
                }
                catch { }
                sOpts += " NumericRoundAbortEnabled " + dbo.NumericRoundAbortEnabled.ToString()
                    + " PageVerify " + dbo.PageVerify.ToString()
                    + " QuotedIdentifiersEnabled " + dbo.QuotedIdentifiersEnabled.ToString()
                    + " RecoveryModel " + dbo.RecoveryModel.ToString()
                    + " RecursiveTriggersEnabled " + dbo.RecursiveTriggersEnabled.ToString();
                try
                {
                    sOpts += " SnapshotIsolationState " + dbo.SnapshotIsolationState.ToString();
                }
                catch { }
                try
                {
                    sOpts += " Trustworthy " + dbo.Trustworthy.ToString();
                }
                catch { }
                sOpts += " UserAccess " + dbo.UserAccess.ToString();

                output.WriteLine("Options " + sOpts);
                output.WriteLine("");

                // Each filegroup gets a two-space-indented summary, and each of its data files
                // gets a four-space-indented block.
                foreach (FileGroup fg in db.FileGroups)
                {
                    output.WriteLine("Filegroup " + fg.Name);
                    output.WriteLine("  Default " + fg.IsDefault.ToString() + " ReadOnly " + fg.ReadOnly.ToString() + " Size " + fg.Size.ToString("N0") + " kB");
                    foreach (DataFile df in fg.Files)
                    {
                        output.WriteLine("  File " + df.Name);
                        output.WriteLine("    Path " + df.FileName);
                        // sLine is reused here; it always starts with the Primary flag, so the
                        // line is written even if every optional flag read fails.
                        sLine = "    Primary " + df.IsPrimaryFile.ToString();
                        try
                        {
                            sLine += " Offline " + df.IsOffline.ToString();
                        }
                        catch { }
                        try
                        {
                            sLine += " ReadOnly " + df.IsReadOnly.ToString();
                        }
                        catch { }
                        try
                        {
                            sLine += " ReadOnlyMedia " + df.IsReadOnlyMedia.ToString();
                        }
                        catch { }
                        try
                        {
                            sLine += " Sparse " + df.IsSparse.ToString();
                        }
                        catch { }
                        output.WriteLine(sLine);

                        // A MaxSize of -1 is printed as "unlimited"; any other value is printed in
                        // kB.
                        output.WriteLine("    Size " + df.Size.ToString("N0") + " kB MaxSize " + (df.MaxSize != -1 ? df.MaxSize.ToString("N0") + " kB" : "unlimited"));
                        output.WriteLine("    Used " + df.UsedSpace.ToString("N0") + " kB Available " + df.AvailableSpace.ToString("N0") + " kB");
                        // There is no default branch, so a growth type other than KB, None or
                        // Percent writes no Growth line.
                        switch (df.GrowthType)
                        {
                            case FileGrowthType.KB:
                                output.WriteLine("    Growth " + df.Growth.ToString("N0") + " kB");
                                break;
                            case FileGrowthType.None:
                                output.WriteLine("    Growth None");
                                break;
                            case FileGrowthType.Percent:
                                output.WriteLine("    Growth " + df.Growth.ToString("N0") + " %");
                                break;
                        }
                    }
                }
                output.WriteLine("");
                // Log files are listed after all filegroups, with the same Size/MaxSize/Growth
                // layout but without an Available figure.
                foreach (LogFile lf in db.LogFiles)
                {
                    output.WriteLine("Logfile " + lf.Name);
                    output.WriteLine("  Path " + lf.FileName);
                    // Starting with one space and appending " Offline ..." gives the two-space
                    // indent used by the other log-file lines.
                    sLine = " ";
                    try
                    {
                        sLine += " Offline " + lf.IsOffline.ToString();
                    }
                    catch { }
                    try
                    {
                        sLine += " ReadOnly " + lf.IsReadOnly.ToString();
                    }
                    catch { }
                    try
                    {
                        sLine += " ReadOnlyMedia " + lf.IsReadOnlyMedia.ToString();
                    }
                    catch { }
                    try
                    {
                        sLine += " Sparse " + lf.IsSparse.ToString();
                    }
                    catch { }
                    // If every optional read threw, sLine is still the single space and no line is
                    // written.
                    if (sLine.Trim() != "")
                    {
                        output.WriteLine(sLine);
                    }
                    output.WriteLine("  Size " + lf.Size.ToString("N0") + " kB MaxSize " + (lf.MaxSize != -1 ? lf.MaxSize.ToString("N0") + " kB" : "unlimited"));
                    output.WriteLine("  Used " + lf.UsedSpace.ToString("N0") + " kB");
                    switch (lf.GrowthType)
                    {
                        case FileGrowthType.KB:
                            output.WriteLine("  Growth " + lf.Growth.ToString("N0") + " kB");
                            break;
                        case FileGrowthType.None:
                            output.WriteLine("  Growth None");
                            break;
                        case FileGrowthType.Percent:
                            output.WriteLine("  Growth " + lf.Growth.ToString("N0") + " %");
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Only the top-level message is written here, unlike the server-open failure
                // above, which also writes the inner exceptions.
                output.WriteError(e.Message);
            }
        }
    }
}
