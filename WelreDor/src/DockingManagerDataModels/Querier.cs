/*
 * Sorts molecules into the structure groups of a substructure scheme. The scheme text has label
 * lines ending in a colon, each followed by one SMARTS pattern per line; a molecule belongs to the
 * first group, in scheme order, that has a pattern found in its structure. A molecule in no group
 * that has a ring of at least the macrocyclic threshold size goes to "Macrocycles", any other gets
 * an empty group name, and a molecule without a structure, or one that fails to match, gets null.
 * The patterns are parsed once, when the querier is made, and freed when it is disposed.
 */
using com.epam.indigo;
using System;
using System.Collections.Generic;
using System.Linq;
using WeltaDor.Chemistry;

namespace WelreDor.DockingManagerDataModels
{
    public class Querier : IDisposable
    {
        private readonly List<(string label, List<IndigoObject> patterns)> groups = new();

        public Querier(string substructureScheme)
        {
            foreach (var line in substructureScheme.Split('\n'))
            {
                var text = line.Trim();
                if (text.Length == 0)
                {
                    continue;
                }
                if (text.EndsWith(":"))
                {
                    groups.Add((text[..^1], new List<IndigoObject>()));
                    continue;
                }
                // Patterns above the first label form a group with an empty name.
                if (groups.Count == 0)
                {
                    groups.Add(("", new List<IndigoObject>()));
                }
                groups[^1].patterns.Add(WeltaDor.Chemistry.Chemistry.Indigo.loadSmarts(text));
            }
        }

        public string Query(Molecule molecule, int macrocyclicThreshold)
        {
            try
            {
                using var structure = molecule.GetIndigoObj();
                if (structure == null)
                {
                    return null;
                }
                using var matcher = WeltaDor.Chemistry.Chemistry.Indigo.substructureMatcher(structure);
                foreach (var (label, patterns) in groups)
                {
                    if (patterns.Any(p => matcher.countMatchesWithLimit(p, 1) > 0))
                    {
                        return label;
                    }
                }
                // A ring atom whose smallest ring is none of the sizes 3 to threshold - 1 lies in
                // a ring of at least the threshold size; threshold 6 gives [R;!r3;!r4;!r5].
                var macrocycleSmarts = "[R" + string.Concat(Enumerable.Range(3, Math.Max(0, macrocyclicThreshold - 3)).Select(n => ";!r" + n)) + "]";
                using var macrocycle = WeltaDor.Chemistry.Chemistry.Indigo.loadSmarts(macrocycleSmarts);
                return matcher.countMatchesWithLimit(macrocycle, 1) > 0 ? "Macrocycles" : "";
            }
            catch
            {
                return null;
            }
        }

        public void Dispose()
        {
            foreach (var (_, patterns) in groups)
            {
                foreach (var pattern in patterns)
                {
                    pattern.Dispose();
                }
            }
            groups.Clear();
        }
    }
}
