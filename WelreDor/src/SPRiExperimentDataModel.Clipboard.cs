/*
 * Clipboard commands that move sample spot lists between this experiment and plain text. Copying
 * gathers the names of spots with a nonzero user rating. Pasted lines can mark matching spots with
 * rating -1 or rename them. Two set differences compare pasted names with spot names in each
 * direction. Each command reads GetSampleSpots afresh and reads the clipboard as
 * newline-separated, trimmed names; the paste-driven commands end with RefreshData.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeltaDor;
using ScottPlot.Colormaps;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using Path = System.IO.Path;

namespace WelreDor
{
    public partial class SPRiExperimentDataModel : ObservableObject
    {
        #region Clipboard Manipulations

        /// <summary>
        /// Generates list of "excluded" spots that could be copied to clipboard and
        /// applied to other experiment using (Exclude From Analysis option)
        /// </summary>
        [RelayCommand]
        private void CopyExcludedSpots()
        {
            // Any nonzero rating counts as excluded, including positive ratings. Null names become
            // empty strings, and Distinct keeps one line per sample even when it has several
            // spots.
            List<string> excludedSampleList = GetSampleSpots().Where(spot => spot.UserMarkRating != 0)
                .Select(s => s.Name ?? "")
                .Distinct()
                .ToList();


            StringBuilder sb = new();

            foreach (var item in excludedSampleList)
            {
                // AppendLine ends each name with Environment.NewLine, so when the list is pasted
                // back, the Split('\n') readers below see a trailing '\r' that their Trim calls
                // remove.
                sb.AppendLine($"{item}");
            }

            Clipboard.SetText(sb.ToString());
        }


        /// <summary>
        /// for our lab use
        /// </summary>
        [RelayCommand]
        private void CountSamples()
        {
            // allSamples is a deferred query, so each Count below enumerates GetSampleSpots again;
            // names are compared untrimmed.
            IEnumerable<string> allSamples = GetSampleSpots().Select(s => s.Name).Distinct();
            int inlibraryCount = allSamples.Where(s => s.StartsWith("PX-")).Count();
            int alertantCount = allSamples.Where(s => !s.StartsWith("PX-")).Count();

            // The second figure is the count of distinct names that start with "PX-".
            MessageBox.Show($"{allSamples.Count()} In Total\n{inlibraryCount} In Library");
        }


        /// <summary>
        /// Resets the user rating for all sample spots.
        /// </summary>
        [RelayCommand]
        private void ResetUserRating()
        {
            foreach (var item in GetSampleSpots())
            {
                // Zero is the value CopyExcludedSpots treats as not excluded.
                item.UserMarkRating = 0;
            }
        }

        /// <summary>
        /// Excludes samples from anlaysis if read from clipboard
        /// </summary>
        [RelayCommand]
        private void ExcludeSamplesFromClipboard()
        {
            var samples = Clipboard.GetText().Split('\n');
            foreach (string sampleID in samples)
            {
                // A line matches a spot by trimmed name, or exactly by the molecule's Cat or CAS,
                // which are not trimmed. Every line scans all spots.
                string sid = sampleID.Trim();
                foreach (var item in GetSampleSpots())
                {
                    if (item.Name.Trim() == sid ||
                        (item.Molecule != null && (item.Molecule.Cat == sid || item.Molecule.CAS == sid)))
                        item.UserMarkRating = -1;
                }
            }

            RefreshData();
        }


        /// <summary>
        /// Change names of the samples spots if they found in the clipboard to Undefined
        /// </summary>
        [RelayCommand]
        private void RenameSamplesInClipboard()
        {
            var samples = Clipboard.GetText().Split('\n');
            foreach (string sampleID in samples)
            {
                foreach (var item in GetSampleSpots())
                {
                    // Every spot carrying the name is renamed, so several spots can end up sharing
                    // "Undefined".
                    if (item.Name.Trim() == sampleID.Trim())
                        item.Name = "Undefined";
                }
            }

            RefreshData();
        }


        /// <summary>
        /// Copies the names of the sample spots that are not in the clipboard
        /// to the clipboard.
        /// </summary>
        [RelayCommand]
        private void IdentifySpotsNotInClipboard()
        {
            string text = Clipboard.GetText();
            HashSet<string> existsAlready = new();

            // The set starts with the pasted names, and each reported name is added to it so a
            // sample with several spots is output once. For example, clipboard "A\r\nB" and spots
            // A, C, C give "C".
            foreach (string sampleID in text.Split('\n'))
            {
                existsAlready.Add(sampleID.Trim());
            }


            StringBuilder sb = new();

            foreach (var item in GetSampleSpots())
            {
                if (!existsAlready.Contains(item.Name.Trim()))
                {
                    sb.AppendLine(item.Name.Trim());
                    existsAlready.Add(item.Name.Trim());
                }
            }


            // The result replaces the clipboard, so the pasted list is lost.
            Clipboard.SetText(sb.ToString());

            RefreshData();
        }


        [RelayCommand]
        private void IdentifySpotsNotInExperinment()
        {
            string text = Clipboard.GetText();
            HashSet<string> existsAlready = new();

            foreach (var item in GetSampleSpots())
            {
                existsAlready.Add(item.Name.Trim());
            }


            StringBuilder sb = new();

            // This is the reverse difference: pasted lines with no spot of that name, each
            // reported once. For example, spots A, B and clipboard "A\nD\nD" give "D".
            foreach (string sampleID in text.Split('\n'))
            {
                if (!existsAlready.Contains(sampleID.Trim()))
                {
                    sb.AppendLine(sampleID.Trim());
                    existsAlready.Add(sampleID.Trim());
                }
            }

            Clipboard.SetText(sb.ToString());

            RefreshData();
        }

        #endregion
    }
}
