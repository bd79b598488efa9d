/*
 * Turns comma- or tab-separated text into lookups: a 24-column plate layout becomes a dictionary
 * keyed by plate number, row letter and column number, and a .csv file becomes one field list per
 * line.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace WeltaDor
{
    public static class ArrayMapper
    {
        /// <summary>
        /// Keys run "1A1" to "1A24" for the first line and "1B1" onward for the next. A line whose
        /// first field is empty moves to plate 2 and restarts rows at A, but it must still split
        /// into 24 fields. A repeated key makes Add throw.
        /// </summary>
        public static Dictionary<string, string> ReadArrayCSV(StreamReader fs)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            int i = 1;
            char j = 'A';
            for (string line = fs.ReadLine(); line != null; line = fs.ReadLine())
            {
                var data = line.Split(new char[] { ',', '\t' });
                if (data.Length != 24)
                    throw new InvalidDataException("Wrong Plate Column Number");
                if (data.Length == 0 || data[0].Length == 0)
                {
                    i += 1;
                    j = 'A';
                }
                else
                {
                    for (int k = 0; k < data.Length; k++)
                    {
                        ret.Add(i.ToString() + j.ToString() + (k + 1).ToString(), data[k]);
                    }
                    j++;
                }
            }
            return ret;
        }

        public static List<List<string>> ReadNameCSV(string url)
        {
            // Any path not ending in csv or CSV gets null.
            if (!Regex.IsMatch(url, ".CSV$") && !Regex.IsMatch(url, ".csv$")) return null;
            List<List<string>> lines = new List<List<string>>();
            using (StreamReader fs = new StreamReader(url, Encoding.UTF8))
            {
            var line = fs.ReadLine();
            while (line != null)
            {
                var words = line.Split(new[] { ',', '\t' });
                var words_list = new List<string>();
                foreach (var word in words)
                    words_list.Add(word);
                lines.Add(words_list);
                line = fs.ReadLine();
            }
            }
            return lines;
        }
    }
}
