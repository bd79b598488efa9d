/*
 * One statistic over a set of readouts: its name, mean and spread, and how many values passed or
 * were abnormal. StatisticBase implements it.
 */
using System;

namespace WeltaDor
{
    public interface IStatisticPice
    {
        String ValueName { get; }
        float Mean { get; }
        float StanderDeviation { get; }
        Int32 TotalCount { get; }
        Int32 AbnormalCount { get; }
        Int32 PassedCount { get; }
    }
}
