/*
 * Turns a group of sample spots, plus either a flow phase or a set of fitting results, into one
 * number, then into whatever a results-grid binding asks for. Convert sorts the bound values by
 * type and sends them to one of the two RetriveValue overloads. It then shapes the number by the
 * converter parameter or, failing that, by the target type. Phase readouts are averaged per group
 * and fitting results take the median. ToolTipMessage reuses the phase overload together with
 * RetriveSTDEVValue, and nothing is kept between calls.
 */
using WeltaDor;
using MathNet.Numerics.Statistics;
using ScottPlot.Statistics;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;

namespace WelreDor;
/// <summary>
/// Stateless, so one instance can serve many bindings; it works one way only, as both ConvertBack
/// methods throw.
/// </summary>
public class ExperimentDataGridIndexer : IValueConverter, IMultiValueConverter
{
    /// <summary>
    /// Single-value bindings go through the multi-value path, so one value can supply the group,
    /// phase or mode by itself.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return Convert(new[] { value }, targetType, parameter, culture);
    }
    /// <summary>
    /// Every spot in the group is looked up in the fitting grid by its Row and Col. Spots whose
    /// result or property is missing become NaN and are dropped, and the median of what remains is
    /// returned. Any exception gives null, which Convert treats as NaN.
    /// </summary>
    public static double? RetriveValue(IGrouping<string, SampleSpotDisplayModel> spGp, FittingResultGroup kineticsGroup, string? mode = "")
    {
        try
        {
               #region get value
                // A null group leaves kinetics null, so every lookup turns into NaN and no value
                // survives the filters.
                var kinetics = kineticsGroup?.FittingResults;

                IEnumerable<double> values = null;
                switch (mode)
                {

                    case "Regen":
                        values = spGp.Select(s => (double?)(kinetics?[s.Row]?[s.Col]?.Regeneration ?? Double.NaN) ?? Double.NaN).Where(s => !Double.IsNaN(s));

                        break;
                    case "Sig":
                        values = spGp.Select(s => (double?)(kinetics?[s.Row]?[s.Col]?.Signal ?? Double.NaN) ?? Double.NaN).Where(s => !Double.IsNaN(s));

                        break;
                    case "FittingR":
                        values = spGp.Select(s => kinetics?[s.Row]?[s.Col]?.QualityRSq ?? Double.NaN).Where(s => !Double.IsNaN(s));

                        break;
                    case "FittingChi":
                        // A negative QualityChi gives NaN from Math.Sqrt, so that spot is dropped
                        // along with missing ones.
                        values = spGp.Select(s => Math.Sqrt(kinetics?[s.Row]?[s.Col]?.QualityChi ?? Double.NaN)).Where(s => !Double.IsNaN(s));

                        break;
                    case "Rmax":
                        // Only spots whose fit succeeded count here. Failed fits would otherwise
                        // add their RMax to the median.
                        values = spGp.Where(s => kinetics?[s.Row]?[s.Col]?.IsFittingSuccessful ?? false).Select(s => kinetics?[s.Row]?[s.Col]?.RMax ?? Double.NaN).Where(s => !Double.IsNaN(s));
                        // Zero RMax values are left out unless every remaining value is zero. For
                        // example, {0, 4, 6} gives a median of 5 rather than 4, while {0, 0} keeps
                        // both zeros.
                        var values0 = values.Where(s => s != 0);
                        if (values0.Any())
                        {
                            values = values0;
                        }

                        break;
                    case "Kon":
                        // These rate modes read KOn1, PKOn1, KOff1 or PKOff1 only from results
                        // that are SampleSpotKinetics. Any other result type counts as missing.
                        values = spGp.Select(s => ((kinetics?[s.Row]?[s.Col] as SampleSpotKinetics)?.KOn1) ?? Double.NaN).Where(s => !Double.IsNaN(s));

                        break;
                    case "pKon":
                        values = spGp.Select(s => ((kinetics?[s.Row]?[s.Col] as SampleSpotKinetics)?.PKOn1) ?? Double.NaN).Where(s => !Double.IsNaN(s));

                        break;
                    case "Koff":
                        values = spGp.Select(s => ((kinetics?[s.Row]?[s.Col] as SampleSpotKinetics)?.KOff1) ?? Double.NaN).Where(s => !Double.IsNaN(s));

                        break;
                    case "pKoff":
                        values = spGp.Select(s => ((kinetics?[s.Row]?[s.Col] as SampleSpotKinetics)?.PKOff1) ?? Double.NaN).Where(s => !Double.IsNaN(s));

                        break;
                    case "Kd":
                        values = spGp.Select(s => kinetics?[s.Row]?[s.Col]?.KD ?? Double.NaN).Where(s => !Double.IsNaN(s));

                        break;
                    default:
                        // Any unlisted or empty mode, including Convert's output keywords, falls
                        // back to PKD of successfully fitted spots.
                        values = spGp.Where(s => kinetics?[s.Row]?[s.Col]?.IsFittingSuccessful ?? false).Select(s => kinetics?[s.Row]?[s.Col]?.PKD ?? Double.NaN).Where(s => !Double.IsNaN(s));

                        break;
                }
                #endregion
                #region handle error
                // LINQ is deferred, so the grid lookups run here and inside Median. Index errors
                // are therefore caught by this try.
                var count = values.Count();
                return values.Median();

                #endregion
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reads one filter-result property per spot from the phase's row/column grid. The mode string
    /// picks the property: an Original, Subtracted or Satellite prefix followed by the measure
    /// name.
    /// </summary>
    public static double? RetriveValue(IGrouping<string, SampleSpotDisplayModel> spgp, SampleFlowPhase phase, string mode, SPRiExperimentDataModel? experimentDataModel = null)
    {
        // An empty mode gives null here, while a mode that matches nothing uses the default arm
        // below.
        if (spgp == null || phase == null || mode == "")
        {
            return null;
        }

        #region Z'
        // StartsWith lets any suffix after "Z Score" pick this branch.
        if (mode.StartsWith("Z Score"))
        {
            double mean = 0;
            double stdev = 0;
            if (experimentDataModel != null)
            {
                // Reference spots are gathered from every group in the experiment whose key ends
                // in "reference", ignoring case. Without an experiment model, the reference mean
                // and deviation both stay 0.
                var allRefSpot = experimentDataModel.SampleSpotGroups.Where(s => s.Key.EndsWith("reference", StringComparison.OrdinalIgnoreCase)).SelectMany(s => s);
                mean = allRefSpot.Count() > 0 ? allRefSpot.Select(s => phase.AssosiatedFilterResults?[s.Row][s.Col].AssosiationReadOut).Mean() : 0;
                // The deviation needs at least two spots; with fewer, 0 is used.
                stdev = allRefSpot.Count() > 1 ? allRefSpot.Select(s => phase.AssosiatedFilterResults?[s.Row][s.Col].AssosiationReadOut).StandardDeviation() : 0;
            }

            // The group's own standard deviation. For a single-spot group it falls back to the
            // reference deviation.
            var spotGroupStdev = spgp.Count() > 1 ? spgp.Select(s => phase.AssosiatedFilterResults?[s.Row][s.Col].AssosiationReadOut).StandardDeviation() : stdev; 

            var signalMean = spgp.Select(s => phase.AssosiatedFilterResults?[s.Row][s.Col].AssosiationReadOut).Mean();
            
            // A group whose mean is no higher than the reference mean gives NaN and never reaches
            // the formula. Example: reference mean 10, reference SD 2, group mean 40, group SD 3
            // gives 1 − 3·(2+3)/30 = 0.5. A ratio above 1 is clamped to 0.
            if (signalMean - mean <= 0)
            {
                return Double.NaN;
            }
            //similar to Z prime
            return Math.Max(1 - (stdev + spotGroupStdev) * 3 / (signalMean - mean), 0);
        }
        #endregion


        // Enumerable.Average over nullable doubles skips null readouts and returns null when none
        // are left. ToolTipMessage relies on that null. An unmatched mode averages the subtracted
        // association readout.
        return mode switch
        {
            "OriginalBaseline" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].BaselineOriginalReadOut).Average(),
            "OriginalSpotAssosiation" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].AssosiationOriginalReadOut).Average(),
            "OriginalDissosiation" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].DissosiationOriginalReadOut).Average(),
            "OriginalDissosiationRatio" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].DissosiationOriginalRatio).Average(),
            "OriginalRegeneration" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].RegenerationOriginalReadOut).Average(),
            "OriginalRegenerationRatio" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].RegenerationOriginalRatio).Average(),

            "SubtractedBaseline" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].BaselineReadOut).Average(),
            "SubtractedSpotAssosiation" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].AssosiationReadOut).Average(),
            "SubtractedDissosiation" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].DissosiationReadOut).Average(),
            "SubtractedDissosiationRatio" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].DissosiationRatio).Average(),
            "SubtractedRegeneration" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].RegenerationReadOut).Average(),
            "SubtractedRegenerationRatio" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].RegenerationRatio).Average(),

            "SatelliteBaseline" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].BaselineSatelliteReadOut).Average(),
            "SatelliteSpotAssosiation" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].AssosiationSatelliteReadOut).Average(),
            "SatelliteDissosiation" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].DissosiationSatelliteReadOut).Average(),
            "SatelliteDissosiationRatio" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].DissosiationSatelliteRatio).Average(),
            "SatelliteRegeneration" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].RegenerationSatelliteReadOut).Average(),
            "SatelliteRegenerationRatio" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].RegenerationSatelliteRatio).Average(),

            _ => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].AssosiationReadOut).Average(),

        };
    }
    /// <summary>
    /// Later values overwrite earlier ones of the same kind. A DataGridCell supplies both the group
    /// (its DataContext) and the phase (its column header).
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {

        IGrouping<string, SampleSpotDisplayModel> spgp = null;
        SampleFlowPhase phase = null;
        FittingResultGroup fittingResultGroups = null;
        SPRiExperimentDataModel experimentDataModel = null;
        string mode = "";
        // A bound double replaces this scale for BrushOpacity; 1 is kept when none is bound.
        double maxValue = 1;
        foreach (var value in values)
        {
            var type = value?.GetType();
            // Types are matched exactly here, then by cast for the model types.
            if (type == typeof(DataGridCell))
            {
                var obj = value as DataGridCell;
                spgp = (obj.DataContext as IGrouping<string, SampleSpotDisplayModel>);
                phase = (obj.Column.Header as SampleFlowPhase);
            }
            else if ((value as IGrouping<string, SampleSpotDisplayModel>) != null)
            {
                spgp = (value as IGrouping<string, SampleSpotDisplayModel>);
            }
            else if ((value as SampleFlowPhase) != null)
            {
                phase = (value as SampleFlowPhase);
            }
            else if ((value as FittingResultGroup) != null)
            {
                fittingResultGroups = (value as FittingResultGroup);
            }
            else if ((value as SPRiExperimentDataModel) != null)
            {
                experimentDataModel = (value as SPRiExperimentDataModel);
            }
            else if (type == typeof(string))
            {
                mode = (value as string);
            }
            else if (type == typeof(double))
            {
                maxValue = (double)(value);
            }

            // Checked on every pass, so a string parameter serves as the mode only while no
            // string is bound. Output keywords such as "BrushOpacity" then compute the default
            // measure of whichever path runs.
            if (parameter is string && mode == "")
            {
                mode = parameter as string;
            }
        }
        var average = Double.NaN;
        try
        {
            // Bound fitting results take priority; the phase path, including Z Score, runs only
            // without them.
            if (fittingResultGroups != null)
            {
                average = RetriveValue(spgp, fittingResultGroups, mode) ?? Double.NaN;
            }
            else
            {
                var ave = RetriveValue(spgp, phase, mode, experimentDataModel);
                if (ave != null)
                {
                    average = ave.Value;
                }
            }
        }
        catch (Exception e)
        {

        }

        // A parameter that names no output falls through to the target-type switch, having only
        // served as the mode.
        if (parameter is string)
        {
            switch (parameter as string)
            {
                case "BrushOpacity":
                    // The magnitude is capped at maxValue and scaled to 0–0.75. For example, −3
                    // with maxValue 2 gives 0.75, and 1 with maxValue 4 gives 0.1875. NaN stays
                    // NaN.
                    return (Math.Min(Math.Abs(average), maxValue)) / maxValue * 0.75;
                case "BrushColor":
                    // Only a positive value is red; zero, negatives and NaN all compare false and
                    // get DodgerBlue.
                    return (average > 0) ? Colors.Red : Colors.DodgerBlue;
                case "ToolTip":
                    return ToolTipMessage(spgp, phase);
                case "ClipboardBinding":
                    // Uses the current culture's default format at full precision, unlike the
                    // two-decimal text below.
                    return average.ToString();
                case "TextColumnBinding":
                    return average.ToString("F2");
            }
        }
        // Matched by the target type's simple name. Any type not listed gets null.
        switch (targetType.Name)
        {
            case "Brush":
                // A fixed red brush, whatever the computed value.
                return new SolidColorBrush(Colors.Red);
            case "String":
                string d = average.ToString("F2");
                // A NaN result shows as an empty cell instead of the NaN text.
                if (d != "NaN")
                {
                    return d;
                }
                return "";
            case "Object":
                // The raw double, NaN included, for bindings that take Object.
                return average;
        }
        return null;
    }

    /// <summary>
    /// Builds a multi-line text: the group name and spot count, the first spot's compound details
    /// when present, how many spots passed screening, then the mean ± SD for association,
    /// dissociation and regeneration in each of the three readout kinds.
    /// </summary>
    public static string ToolTipMessage(IGrouping<string, SampleSpotDisplayModel> spgp, SampleFlowPhase phase)
    {
        if (phase == null || spgp == null)
        {
            return string.Empty;
        }

        var tooltipString = string.Empty;
        // Count() walks the grouping, which the later loops walk again.
        tooltipString = tooltipString + $"Spot Group Name:\n{spgp.Key}\n\n" + $"{spgp.Count()}\tspot(s) in total\n";

        // Compound details come only from the first spot, on the assumption that every spot in the
        // group shares the molecule.
        var chemistry = spgp.First().Molecule;
        if (chemistry != null)
        {
            tooltipString += $"\nCAS: {chemistry.CAS}\n" +
            $"M.w. {chemistry.MolWeight:F2}\n" +
            $"Target: {chemistry.DrugTargets}\n" +
            $"Pathway: {chemistry.PathWays}\n";
            tooltipString += "\n";
        }

        if (phase.AssosiatedFilterResults != null)
        {
            var num = 0;
            foreach (var spot in spgp)
            {
                // A missing filter result reads as not passed, since only a true IsFilterPassed
                // counts.
                if (phase.AssosiatedFilterResults[spot.Row][spot.Col]?.IsFilterPassed == true)
                {
                    num++;
                }
            }
            tooltipString += $"{num}\tspot(s) passed screening\n";
            tooltipString += "\n";
        }

        // Each prefix is joined with each measure name to form the same mode strings RetriveValue
        // and RetriveSTDEVValue switch on, such as "SubtractedDissosiation".
        var prefixes = new string[] { "Subtracted", "Original", "Satellite" };
        foreach (var str in prefixes)
        {
            tooltipString += $"{str}:\n";
            var modes = new string[] { "SpotAssosiation", "Dissosiation", "Regeneration" };
            foreach (var mode in modes)
            {
                // Called without the experiment model; these modes never reach the Z Score branch,
                // so it is not needed.
                var ave = RetriveValue(spgp, phase, str + mode);
                // Pads each name to 18 characters before the tab: 3 spaces after
                // "SpotAssosiation", 6 after "Dissosiation" and "Regeneration".
                var blank = new string(' ', 18 - mode.Length);
                // Null means no spot had a readout, so NaN is printed and the deviation is
                // skipped.
                if (ave == null)
                {
                    tooltipString += $"  {mode}\t{blank}{double.NaN}\n";
                }
                else
                {
                    var sd = RetriveSTDEVValue(spgp, phase, str + mode);
                    tooltipString += $"  {mode}{blank}\t{ave:F2}\t±\t{sd:F2}\n";
                }
            }
        }


        return tooltipString;
    }
    /// <summary>
    /// Same mode-to-property mapping as the phase overload of RetriveValue, but with MathNet's
    /// sample standard deviation. Baseline modes have no arm and fall to the subtracted association
    /// deviation. Groups with fewer than two values give NaN.
    /// </summary>
    public static double RetriveSTDEVValue(IGrouping<string, SampleSpotDisplayModel> spgp, SampleFlowPhase phase, string mode)
    {
        return mode switch
        {
            "OriginalSpotAssosiation" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].AssosiationOriginalReadOut).StandardDeviation(),
            "OriginalDissosiation" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].DissosiationOriginalReadOut).StandardDeviation(),
            "OriginalDissosiationRatio" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].DissosiationOriginalRatio).StandardDeviation(),
            "OriginalRegeneration" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].RegenerationOriginalReadOut).StandardDeviation(),
            "OriginalRegenerationRatio" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].RegenerationOriginalRatio).StandardDeviation(),

            "SubtractedSpotAssosiation" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].AssosiationReadOut).StandardDeviation(),
            "SubtractedDissosiation" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].DissosiationReadOut).StandardDeviation(),
            "SubtractedDissosiationRatio" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].DissosiationRatio).StandardDeviation(),
            "SubtractedRegeneration" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].RegenerationReadOut).StandardDeviation(),
            "SubtractedRegenerationRatio" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].RegenerationRatio).StandardDeviation(),

            "SatelliteSpotAssosiation" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].AssosiationSatelliteReadOut).StandardDeviation(),
            "SatelliteDissosiation" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].DissosiationSatelliteReadOut).StandardDeviation(),
            "SatelliteDissosiationRatio" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].DissosiationSatelliteRatio).StandardDeviation(),
            "SatelliteRegeneration" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].RegenerationSatelliteReadOut).StandardDeviation(),
            "SatelliteRegenerationRatio" => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].RegenerationSatelliteRatio).StandardDeviation(),

            _ => spgp.Select(s => phase.assosiatedFilterResults?[s.Row][s.Col].AssosiationReadOut).StandardDeviation(),
        };
    }


    /// <summary>
    /// Converted values cannot be turned back into spots or phases, so any two-way binding through
    /// this converter fails when the value is written back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
