/*
 * Fills a sorted set of molecules from a structure-data file or a drug CSV table, choosing the
 * reader by file suffix. The SDF path reads each record through Indigo, keeping its serialized
 * form, SMILES and selected properties. The CSV path maps header names to molecule fields and also
 * stores every non-empty cell in ExtraInfo. Both readers call Add on the set itself, so molecules
 * that compare equal to one already held are dropped. Both also swallow errors, so loading keeps
 * what was read before a failure.
 */
using com.epam.indigo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WeltaDor.Chemistry
{
    /// <summary>
    /// Molecules are ordered and de-duplicated by the set's comparer for Molecule.
    /// </summary>
    public class Library : SortedSet<Molecule>
    {
        public string Name { get; set; } = "";
        public string URI { get; set; } = "";
        Regex PraseFragment = new Regex(@"^{('(.+)')(,'(.+)')*}$", RegexOptions.Compiled);

        public Library() : base()
        {
        }

        /// <summary>
        /// Name and URI are set before the suffix check, so a file with any other suffix still
        /// renames the library but loads nothing. A plain ".csv" file also loads nothing, because
        /// only the ".drugs.csv" suffix is matched.
        /// </summary>
        public void LoadFile(string url)
        {
            URI = url;
            FileInfo info = new FileInfo(url);
            Name = info.Name;
            if (url.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase))
            {
                LoadSDF(url);
            }
            else if (url.EndsWith(".drugs.csv", StringComparison.OrdinalIgnoreCase))
            {
                LoadCSV(url);
            }
        }

        public void LoadSDF(string loadURL)
        {
            FileInfo file = new FileInfo(loadURL);
            // Each record is released in the finally block, whether or not it was added.
            foreach (var sp in Chemistry.Indigo.iterateSDFile(loadURL))
            {
                try
                {
                    byte[] serializedObject = null;
                    try
                    {
                        serializedObject = sp.serialize();
                    }
                    catch (Exception)
                    {
                        // An empty array stands for a record that could not be serialized, so the
                        // molecule is still kept.
                        serializedObject = new byte[0];
                    }
                    Molecule mole = new Molecule() { IndigoData = serializedObject };
                    // If SMILES generation fails, the property keeps whatever value Molecule gives
                    // it by default.
                    try
                    {
                        mole.SMILES = sp.smiles();
                    }
                    catch (Exception)
                    {
                    }

                    foreach (var it in sp.iterateProperties())
                    {
                        try
                        {
                            string key = it.name();
                            switch (key)
                            {
                                case "CAS":
                                    mole.CAS = sp.getProperty(key);
                                    break;
                                case "Name":
                                    mole.DisplayName = sp.getProperty(key);
                                    break;
                                // Synonyms and Cat both append to KeyWords with a trailing comma,
                                // so a record with both gives "syn,cat,". A synonym value
                                // beginning with "N/A" is skipped.
                                case "Synonyms":
                                    string synonyms = sp.getProperty(key);
                                    if (synonyms.StartsWith("N/A"))
                                    {
                                        break;
                                    }
                                    mole.KeyWords += synonyms + ",";
                                    break;
                                case "Target":
                                    mole.DrugTargets = sp.getProperty(key).Trim();
                                    break;
                                case "Cat":
                                    mole.KeyWords += sp.getProperty(key) + ",";
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            it.Dispose();
                        }
                    }
                    // This is only reached if nothing above threw outside the inner catches;
                    // otherwise the record is skipped.
                    Add(mole);
                }
                catch (Exception)
                {
                }
                finally
                {
                    sp.Dispose();
                }
            }
        }

        public void LoadCSV(string loadURL)
        {
            try
            {
                // The first line is taken as the header, and its names select the field for each
                // column.
                using var sr = new StreamReader(loadURL, Encoding.UTF8);
                List<string> attrs = ParseCsvLine(sr.ReadLine());
                while (!sr.EndOfStream)
                {
                    string cur = sr.ReadLine();
                    List<string> cols = ParseCsvLine(cur);
                    // A quoted cell can span several lines, so lines are joined until the column
                    // count matches the header. For example, with a 5-name header, a 3-cell line
                    // gets the next line appended without its newline. At end of file the short
                    // row is kept as it is.
                    while (cols.Count < attrs.Count && !sr.EndOfStream)
                    {
                        cur += sr.ReadLine();
                        cols = ParseCsvLine(cur);
                    }

                    Molecule mole = new Molecule();
                    // Both bounds are checked, so a row with fewer or more cells than the header
                    // only fills the columns they share.
                    for (int i = 0; i < attrs.Count && i < cols.Count; ++i)
                    {
                        switch (attrs[i])
                        {
                            case "NAME":
                            case "Name":
                                mole.DisplayName = cols[i];
                                break;
                            case "Pathway":
                                mole.PathWays = cols[i];
                                break;
                            case "M.w.":
                                var succ = double.TryParse(cols[i], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double res);
                                mole.MolWeight = succ ? res : double.NaN;
                                break;
                            case "CAS Number":
                            case "CAS":
                                mole.CAS = cols[i];
                                break;
                            case "Fragments":
                                if (cols[i].Length < 2)
                                    break;
                                // The first and last characters (the braces) are stripped, the
                                // rest is split on commas, and spaces and single quotes are
                                // trimmed from each part. For example, "{'C1', 'O'}" gives C1 and
                                // O.
                                mole.Fragments = cols[i].Substring(1, cols[i].Length - 2).Split(',').ToList().Select(s => s.Trim(' ').Trim('\'')).ToList();
                                break;
                            case "SMILES":
                                mole.SMILES = cols[i];
                                break;
                            case "Target":
                                mole.DrugTargets = cols[i];
                                break;
                            case "Cat":
                                mole.Cat = cols[i];
                                break;
                        }
                        // Every non-empty cell is recorded under its header name, including
                        // columns the switch ignores.
                        if (cols[i] != "")
                            mole.ExtraInfo.Add((attrs[i], cols[i]));
                    }

                    Add(mole);
                }
            }
            catch 
            {

            }
        }

        /// <summary>
        /// Splits one line on commas that lie outside double quotes and drops the quote characters
        /// themselves. For example, a,"b,c",d gives a, b,c and d. A trailing comma yields a final
        /// empty cell.
        /// </summary>
        static List<string> ParseCsvLine(string line)
        {
            var results = new List<string>();
            var cur = "";
            bool isQuote = false;
            for (int i = 0; i < line.Length; ++i)
            {
                if (line[i] == '\"')
                {
                    if (isQuote && i + 1 < line.Length && line[i + 1] == '\"')
                    {
                        cur += "\"";
                        ++i;
                    }
                    else
                    {
                        isQuote = !isQuote;
                    }
                }
                else if (line[i] == ',' && !isQuote)
                {
                    results.Add(cur);
                    cur = "";
                }
                else
                {
                    cur += line[i];
                }
            }
            results.Add(cur);
            return results;
        }
    }
}
