// Stand-in for the Indigo toolkit (com.epam.indigo), written from this repo's callers: only the
// members they call. An IndigoObject here is one of: a molecule (an SDF record or a SMILES
// string), one data property of an SDF record, a SMARTS query, or a substructure matcher over a
// molecule. SDF records are read here; SMILES, SMARTS matching and depiction are handed on to
// Open Babel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace com.epam.indigo
{
    public class IndigoObject : IDisposable
    {
        internal enum Kind { Molecule, Property, Query, Matcher }

        internal Kind kind;

        /// <summary>
        /// Molecule: the SDF record text or the SMILES string. Property: its value. Query: the
        /// SMARTS text.
        /// </summary>
        internal string text;

        /// <summary>
        /// Open Babel input format of a molecule: "sdf" or "smi".
        /// </summary>
        internal string format;

        /// <summary>
        /// Molecule: the record's title line. Property: the property name.
        /// </summary>
        internal string title;

        internal List<(string name, string value)> properties = new();

        /// <summary>
        /// Matcher: the molecule searched.
        /// </summary>
        internal IndigoObject target;

        internal IndigoObject(Kind kind)
        {
            this.kind = kind;
        }

        /// <summary>
        /// A molecule from an SDF record (title line, connection table, then data items written as
        /// "&gt;  &lt;name&gt;" followed by value lines up to a blank line).
        /// </summary>
        internal static IndigoObject FromSdfRecord(string record)
        {
            var lines = record.Replace("\r\n", "\n").Split('\n');
            var mol = new IndigoObject(Kind.Molecule) { text = record, format = "sdf", title = lines[0].TrimEnd() };
            var end = Array.FindIndex(lines, s => s.StartsWith("M  END"));
            for (int i = end + 1; end >= 0 && i < lines.Length; i++)
            {
                if (!lines[i].StartsWith(">"))
                    continue;
                var open = lines[i].IndexOf('<');
                var close = lines[i].IndexOf('>', open + 1);
                if (open < 0 || close < 0)
                    continue;
                var name = lines[i].Substring(open + 1, close - open - 1);
                var value = new List<string>();
                for (i++; i < lines.Length && lines[i].Trim().Length != 0; i++)
                    value.Add(lines[i].TrimEnd());
                mol.properties.Add((name, string.Join("\n", value)));
            }
            return mol;
        }

        /// <summary>
        /// The molecule as bytes: the UTF-8 text of its SDF record (or of its SMILES), which
        /// Indigo.deserialize reads back.
        /// </summary>
        public byte[] serialize()
        {
            RequireKind(Kind.Molecule);
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// SMILES of the molecule as Open Babel writes it.
        /// </summary>
        public string smiles()
        {
            RequireKind(Kind.Molecule);
            var (code, output) = ObabelProcess.Run("obabel", new[] { "-i" + format, "-osmi", "-xn" }, text);
            var smiles = output.Split('\n').Select(s => s.Trim()).FirstOrDefault(s => s.Length != 0);
            if (code != 0 || smiles == null)
                throw new InvalidOperationException("Open Babel could not read the molecule");
            return smiles;
        }

        public string name()
        {
            if (kind != Kind.Molecule && kind != Kind.Property)
                throw new InvalidOperationException($"{kind} has no name");
            return title ?? "";
        }

        public IEnumerable<IndigoObject> iterateProperties()
        {
            RequireKind(Kind.Molecule);
            return properties.Select(p => new IndigoObject(Kind.Property) { title = p.name, text = p.value }).ToList();
        }

        /// <summary>
        /// Value of a data property of the record; a missing one throws.
        /// </summary>
        public string getProperty(string prop)
        {
            RequireKind(Kind.Molecule);
            foreach (var p in properties)
            {
                if (p.name == prop)
                    return p.value;
            }
            throw new KeyNotFoundException($"no property {prop}");
        }

        /// <summary>
        /// Number of distinct matches of the SMARTS query in the matcher's molecule.
        /// </summary>
        public int countMatches(IndigoObject query) => countMatchesWithLimit(query, 0);

        /// <summary>
        /// Number of distinct matches (distinct atom sets) of the query, counted up to limit; a
        /// limit of 0 or less counts all. Whether there is any match is asked of obabel's SMARTS
        /// filter; the count is found with obgrep, which prints a molecule when the pattern occurs
        /// exactly the given number of times.
        /// </summary>
        public int countMatchesWithLimit(IndigoObject query, int limit)
        {
            RequireKind(Kind.Matcher);
            query.RequireKind(Kind.Query);
            var mol = target;
            var (code, output) = ObabelProcess.Run("obabel", new[] { "-i" + mol.format, "-osmi", "-s", query.text }, mol.text);
            if (code != 0)
                throw new InvalidOperationException("Open Babel could not match the query");
            if (output.Trim().Length == 0)
                return 0;
            for (int n = 1; limit <= 0 || n < limit; n++)
            {
                var (grepCode, grepOutput) = ObabelProcess.Run("obgrep", new[] { "-i", mol.format, "-t", n.ToString(), query.text }, mol.text);
                if (grepCode != 0)
                    throw new InvalidOperationException("obgrep could not match the query");
                if (grepOutput.Trim().Length != 0)
                    return n;
                if (n == MaxCountedMatches)
                    throw new InvalidOperationException("obgrep found no exact match count");
            }
            return limit;
        }

        private const int MaxCountedMatches = 100000;

        private void RequireKind(Kind wanted)
        {
            if (kind != wanted)
                throw new InvalidOperationException($"{kind} is not a {wanted}");
        }

        public void Dispose()
        {
        }
    }
}
