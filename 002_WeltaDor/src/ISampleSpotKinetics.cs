/*
 * Result of a kinetic fit of one spot. SampleSpotKineticsBase implements it, and
 * SampleSpotDisplayModel forwards it to its kinetics object.
 */
using ScottPlot;
using System.Collections.Generic;

namespace WeltaDor
{
    public interface ISampleSpotKinetics
    {
        bool IsFittingSuccessful { get; }
        float KD { get; }
        float RMax { get; }
        float PKD { get; }
        string Discription { get; }

        IEnumerable<Plot> GetPlots();
    }
}
