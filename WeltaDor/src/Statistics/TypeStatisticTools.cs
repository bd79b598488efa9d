/*
 * Declares the static class TypeStatisticTools, which has no members.
 */
using ScottPlot;

namespace WeltaDor.Statistics
{
    public static class TypeStatisticTools
    {
    }
}
