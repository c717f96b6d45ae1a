/*
 * Prints, for each object that matches the name filter, the objects that depend on it and the
 * objects it depends on. Dependencies come from SMO's Scripter.DiscoverDependencies and are
 * printed in two passes. CalcDepTree first records the smallest depth at which each URN occurs.
 * ListDepTree then prints each URN once, at that depth, indented with one dot per level. The
 * dependency lists go straight to Console, while errors go through output.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace smoscript.Command
{
    class ObjectDependencies : ICommand
    {
        public void Execute(Output output, Parameters p, SmoBuilder smo)
        {
            try
            {
                Server srv;
                try
                {
                    srv = smo.OpenServer(p);
                }
                catch (Exception e)
                {
                    output.WriteError(e.Message);
                    while (e.InnerException != null)
                    {
                        e = e.InnerException;
                        output.WriteError(e.Message);
                    }
                    return;
                }
                Database db = srv.Databases[p.sDatabase];
                if (db == null)
                {
                    output.WriteError("database " + p.sDatabase + " not found");
                    return;
                }
                foreach (ScriptNameObjectBase o in smo.GetObjects(db, SmoBuilder.GetObjectType.All, p))
                {
                    if (p.ObjectNameMatches(o))
                    {
                        Scripter sc = new Scripter(srv);
                        // dependencies pointing to object
                        DependencyTree dt = sc.DiscoverDependencies(new Urn[] { o.Urn }, DependencyType.Parents);
                        // Parents gives the objects that depend on o, and Children gives the
                        // objects o depends on; the type passed on selects the matching header.
                        ListDepTree(srv, o, dt, DependencyType.Parents, p);
                        // dependencies pointing away from object
                        dt = sc.DiscoverDependencies(new Urn[] { o.Urn }, DependencyType.Children);
                        ListDepTree(srv, o, dt, DependencyType.Children, p);
                    }
                }
            }
            catch(Exception e)
            {
                output.WriteError(e.Message);
            }
        }

        /// <summary>
        /// Prints nothing, not even the header, when the tree has no first child. The depth map and
        /// visited list are built fresh for each tree, so a URN shown for parents can appear again
        /// for children.
        /// </summary>
        private void ListDepTree(Server srv, ScriptNameObjectBase o, DependencyTreeNode node, DependencyType type, Parameters p)
        {
            if (node.FirstChild != null)
            {
                Console.WriteLine("\r\n" + (type == DependencyType.Children ? "object " + SmoHelper.GetTypeName(o) + " " + SmoHelper.GetFullName(o) + " depends on:" : "objects depending on " + SmoHelper.GetTypeName(o) + " " + SmoHelper.GetFullName(o) + ":") + "\r\n");
                Dictionary<String, int> urndepths = new Dictionary<string, int>();
                CalcDepTree(srv, node.FirstChild, 0, urndepths, p.bDepExcludeTables);
                List<String> visited = new List<string>();
                ListDepTree(srv, node.FirstChild, 0, urndepths, visited, p);
            }
        }

        /// <summary>
        /// Walks a sibling chain and every child chain, keeping the minimum depth seen for each URN
        /// string. A node is descended into only if this visit is at or above its recorded minimum,
        /// so subtrees reached again deeper are skipped. When bExcludeTables is set, tables below
        /// depth 0 are still recorded but not descended into.
        /// </summary>
        private void CalcDepTree(Server srv, DependencyTreeNode node, int depth, Dictionary<String, int> urndepths, Boolean bExcludeTables)
        {
            while (node != null)
            {
                if (!urndepths.ContainsKey(node.Urn.ToString()))
                {
                    urndepths.Add(node.Urn.ToString(), depth);
                }
                else if (depth < urndepths[node.Urn.ToString()])
                {
                    urndepths[node.Urn.ToString()] = depth;
                }
                Boolean bExclude = false;
                if (bExcludeTables && depth > 0)
                {
                    NamedSmoObject o = srv.GetSmoObject(node.Urn) as NamedSmoObject;
                    if (o is Table)
                    {
                        bExclude = true;
                    }
                }

                // For example, if X is first recorded at depth 1, a later visit to X at depth 3
                // fails this check and X's children are not walked again from there.
                if (!bExclude && depth <= urndepths[node.Urn.ToString()])
                {
                    if (node.FirstChild != null)
                    {
                        CalcDepTree(srv, node.FirstChild, depth + 1, urndepths, bExcludeTables);
                    }
                }
                node = node.NextSibling;
            }
        }

        /// <summary>
        /// Prints a node only if it has not been printed yet and the current depth is its minimum
        /// from CalcDepTree. So a URN seen at depths 1 and 3 appears once, at depth 1, and two
        /// visits at the same depth print only the first.
        /// </summary>
        private void ListDepTree(Server srv, DependencyTreeNode node, int depth, Dictionary<String, int> urndepths, List<String> visited, Parameters p)
        {
            while (node != null)
            {
                if (!visited.Contains(node.Urn.ToString()) && depth <= urndepths[node.Urn.ToString()])
                {
                    NamedSmoObject o = srv.GetSmoObject(node.Urn) as NamedSmoObject;
                    // When tables are excluded, a table below depth 0 is marked visited and
                    // skipped without printing it or its children; at depth 0 it is still printed.
                    if (p.bDepExcludeTables && depth > 0)
                    {
                        if (o is Table)
                        {
                            visited.Add(node.Urn.ToString());
                            node = node.NextSibling;
                            continue;
                        }
                    }
                    Console.WriteLine("".PadRight(depth, '.') + SmoHelper.GetTypeName(o) + " " + SmoHelper.GetFullName(o));
                    visited.Add(node.Urn.ToString());
                    if (node.FirstChild != null)
                    {
                        // uDepDepth of 0 means no limit. Otherwise children are listed only below
                        // that depth, so with uDepDepth = 2 the printed depths are 0, 1 and 2.
                        if (p.uDepDepth == 0 || depth < p.uDepDepth)
                        {
                            ListDepTree(srv, node.FirstChild, depth + 1, urndepths, visited, p);
                        }
                    }
                }
                node = node.NextSibling;
            }
        }
    }
}
