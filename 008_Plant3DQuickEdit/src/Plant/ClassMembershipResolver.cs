/*
 * Builds a Plant class's inheritance chain from the project's PnP database and finds the deepest
 * class that a set of class names share. GetChain walks BaseTable links from the named table
 * upward, leaf first, and stops before "PnPBase". NearestCommonAncestor reverses each chain to
 * root-first and compares the chains level by level. A missing project part, a missing table or
 * any exception cuts a chain down to just the leaf name.
 */
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using System.Collections.Generic;
using System.Linq;

namespace Plant3DQuickEdit.Plant
{
    public static class ClassMembershipResolver
    {
        public static List<string> GetChain(string className, ClassScope scope)
        {
            var chain = new List<string>();
            if (string.IsNullOrEmpty(className)) return chain;

            chain.Add(className);

            try
            {
                // The PnID scope looks classes up in the "PnId" project part; every other scope,
                // the Spec scope included, uses "Piping".
                string projectPart = scope == ClassScope.PnID ? "PnId" : "Piping";
                // Either null-conditional link yields null when there is no current project or no
                // such part, so the chain stays as the leaf alone.
                Project? project = PlantApplication.CurrentProject?.ProjectParts?[projectPart];
                if (project == null) return chain;

                var db = project.DataLinksManager.GetPnPDatabase();
                var table = db.Tables[className];
                if (table == null) return chain;

                var cursor = table.BaseTable;
                // The loop ends on a null base or on "PnPBase" in any letter case, so "PnPBase"
                // itself never enters the chain.
                while (cursor != null && !string.Equals(cursor.Name, "PnPBase", System.StringComparison.OrdinalIgnoreCase))
                {
                    chain.Add(cursor.Name);
                    cursor = cursor.BaseTable;
                }
            }
            catch { /* return just the leaf */ }

            return chain;
        }

        public static string? NearestCommonAncestor(IEnumerable<string> classNames, ClassScope scope)
        {
            var distinct = classNames
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (distinct.Count == 0) return null;
            if (distinct.Count == 1) return distinct[0];

            var chains = distinct
                .Select(n => GetChain(n, scope).AsEnumerable().Reverse().ToList())
                .ToList();

            // Comparing only up to the shortest chain keeps c[i] in range for every chain.
            int maxDepth = chains.Min(c => c.Count);
            string? best = null;

            // Example with root-first chains [R, M, A] and [R, M, B]: R and M match at levels 0
            // and 1, and A against B stops the loop, so the result is M.
            for (int i = 0; i < maxDepth; i++)
            {
                string candidate = chains[0][i];
                bool allMatch = chains.All(c => string.Equals(c[i], candidate, System.StringComparison.OrdinalIgnoreCase));
                if (!allMatch) break;
                best = candidate;
            }

            // If even the roots differ, for example when one chain fell back to its leaf alone,
            // best stays null and the first distinct name is returned, keeping its first spelling
            // after the case-insensitive Distinct.
            return best ?? distinct[0];
        }
    }
}
