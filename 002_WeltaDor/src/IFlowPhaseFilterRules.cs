/*
 * The band and ratio limits of the spot filter of a flow phase. SampleFlowPhase implements it.
 */
namespace WeltaDor
{
    public interface IFlowPhaseFilterRules
    {
        float LowCut { get; set; }
        float HighCut { get; set; }
        float EndCut { get; set; }
    }
}
