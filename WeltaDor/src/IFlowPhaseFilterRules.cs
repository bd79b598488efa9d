/*
 * The band and ratio limits of the spot filter of a flow phase. SampleFlowPhase implements it;
 * nothing calls through the interface, so it declares no members.
 */
namespace WeltaDor
{
    public interface IFlowPhaseFilterRules
    {
    }
}
