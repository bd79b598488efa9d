/*
 * The concentration of a flow phase in its several forms. SampleFlowPhase implements it; nothing
 * calls through the interface, so it declares no members.
 */
namespace WeltaDor
{
    public interface IFlowPhaseConcentrationInfo
    {
    }
}
