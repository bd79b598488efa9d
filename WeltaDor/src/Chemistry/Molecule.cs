/*
 * One compound of a library: its identifiers and annotations as read from an SDF record or a drug
 * CSV row, and its structure, kept as the serialized Indigo record (IndigoData) or else as SMILES.
 * Structure work (pictures, substructure matching) goes through the shared Indigo instance in
 * Chemistry. Molecules are ordered by display name, then CAS, SMILES and catalogue number, and
 * are equal when all four are equal; a Library (a SortedSet) therefore keeps one molecule per
 * distinct set of them, in that order. Saved with the spots as XML, so the stored members are
 * public read-write properties and the pictures are computed on each read.
 */
using com.epam.indigo;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;

namespace WeltaDor.Chemistry
{
    public class Molecule : IComparable<Molecule>, IEquatable<Molecule>
    {
        public byte[] IndigoData { get; set; }

        public string SMILES { get; set; } = "";

        public string CAS { get; set; } = "";

        public string DisplayName { get; set; } = "";

        /// <summary>
        /// Catalogue number.
        /// </summary>
        public string Cat { get; set; } = "";

        /// <summary>
        /// Comma-terminated list of synonyms and catalogue entries.
        /// </summary>
        public string KeyWords { get; set; } = "";

        public string DrugTargets { get; set; } = "";

        public string PathWays { get; set; } = "";

        /// <summary>
        /// NaN when the source gives none.
        /// </summary>
        public double MolWeight { get; set; } = double.NaN;

        /// <summary>
        /// SMILES of the fragments listed for the compound.
        /// </summary>
        public List<string> Fragments { get; set; } = new List<string>();

        /// <summary>
        /// Every non-empty source field under its column name.
        /// </summary>
        public List<(string key, string value)> ExtraInfo { get; set; } = new List<(string key, string value)>();

        /// <summary>
        /// Marks a reference compound, which is left out of the fitting of samples.
        /// </summary>
        public bool IsReference { get; set; }

        /// <summary>
        /// A new Indigo object of the structure, which the caller disposes: from IndigoData when
        /// present, otherwise from SMILES; null when neither is there.
        /// </summary>
        public IndigoObject GetIndigoObj()
        {
            if (IndigoData != null && IndigoData.Length != 0)
                return Chemistry.Indigo.deserialize(IndigoData);
            if (!string.IsNullOrWhiteSpace(SMILES))
                return Chemistry.Indigo.loadMolecule(SMILES);
            return null;
        }

        /// <summary>
        /// PNG picture of the structure; empty when the molecule has no structure.
        /// </summary>
        [XmlIgnore]
        public byte[] SavePNGBytes
        {
            get
            {
                using var obj = GetIndigoObj();
                if (obj == null)
                    return new byte[0];
                return Chemistry.Renderer.renderToBuffer(obj);
            }
        }

        /// <summary>
        /// The structure picture as a bitmap, drawn on each read.
        /// </summary>
        [XmlIgnore]
        public Bitmap Bitmap => new Bitmap(new MemoryStream(SavePNGBytes));

        /// <summary>
        /// Picture of the structure a SMILES string describes.
        /// </summary>
        public static Bitmap RenderSMILE(string smiles)
        {
            using var obj = Chemistry.Indigo.loadMolecule(smiles);
            return new Bitmap(new MemoryStream(Chemistry.Renderer.renderToBuffer(obj)));
        }

        /// <summary>
        /// Number of distinct occurrences of the SMARTS pattern in the structure; 0 without a
        /// structure.
        /// </summary>
        public int MatchSubstructure(string smarts)
        {
            using var obj = GetIndigoObj();
            if (obj == null)
                return 0;
            using var matcher = Chemistry.Indigo.substructureMatcher(obj);
            using var query = Chemistry.Indigo.loadSmarts(smarts);
            return matcher.countMatches(query);
        }

        public int CompareTo(Molecule other)
        {
            if (other is null)
                return 1;
            int c = string.CompareOrdinal(DisplayName ?? "", other.DisplayName ?? "");
            if (c == 0) c = string.CompareOrdinal(CAS ?? "", other.CAS ?? "");
            if (c == 0) c = string.CompareOrdinal(SMILES ?? "", other.SMILES ?? "");
            if (c == 0) c = string.CompareOrdinal(Cat ?? "", other.Cat ?? "");
            return c;
        }

        public bool Equals(Molecule other) => other is not null && CompareTo(other) == 0;

        public override bool Equals(object obj) => Equals(obj as Molecule);

        public override int GetHashCode() => HashCode.Combine(DisplayName ?? "", CAS ?? "", SMILES ?? "", Cat ?? "");
    }
}
