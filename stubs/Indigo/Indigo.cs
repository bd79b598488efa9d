// Stand-in for the Indigo toolkit (com.epam.indigo), written from this repo's callers: only the
// members they call. SDF files are read here record by record; SMILES, SMARTS matching and
// depiction are handed on to Open Babel (obabel) by the objects this class makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace com.epam.indigo
{
    public class Indigo
    {
        private readonly Dictionary<string, bool> options = new();

        public void setOption(string name, bool value)
        {
            options[name] = value;
        }

        internal bool GetBoolOption(string name) => options.TryGetValue(name, out var value) && value;

        /// <summary>
        /// The molecules of an SDF file in file order, one per record ended by a "$$$$" line; the
        /// file is read as it is enumerated. Blank records are skipped.
        /// </summary>
        public IEnumerable<IndigoObject> iterateSDFile(string filename)
        {
            var record = new StringBuilder();
            foreach (var line in File.ReadLines(filename))
            {
                if (line.TrimEnd() == "$$$$")
                {
                    if (record.ToString().Trim().Length != 0)
                        yield return IndigoObject.FromSdfRecord(record.Append("$$$$\n").ToString());
                    record.Clear();
                }
                else
                {
                    record.Append(line).Append('\n');
                }
            }
            if (record.ToString().Trim().Length != 0)
                yield return IndigoObject.FromSdfRecord(record.ToString());
        }

        /// <summary>
        /// A molecule from the bytes serialize made: an SDF/MOL record, or else a SMILES string.
        /// </summary>
        public IndigoObject deserialize(byte[] data)
        {
            var text = Encoding.UTF8.GetString(data);
            if (text.Contains("M  END"))
                return IndigoObject.FromSdfRecord(text);
            return loadMolecule(text);
        }

        /// <summary>
        /// A molecule from a SMILES string; it is checked when first handed to Open Babel. An R-group
        /// "[R]" (an attachment point) is read as the dummy atom "*", which Open Babel knows.
        /// </summary>
        public IndigoObject loadMolecule(string smiles)
        {
            return new IndigoObject(IndigoObject.Kind.Molecule) { text = smiles.Trim().Replace("[R]", "*"), format = "smi", title = "" };
        }

        public IndigoObject loadSmarts(string smarts)
        {
            return new IndigoObject(IndigoObject.Kind.Query) { text = smarts };
        }

        public IndigoObject substructureMatcher(IndigoObject target)
        {
            if (target.kind != IndigoObject.Kind.Molecule)
                throw new InvalidOperationException("a matcher needs a molecule");
            return new IndigoObject(IndigoObject.Kind.Matcher) { target = target };
        }
    }
}
