/*
 * The editable time points of a flow phase, relative to its base time. SampleFlowPhase and
 * SampleFlowPhasePlotControl implement it, and the plot control writes every change through it to
 * its linked phases.
 */
namespace WeltaDor
{
    public interface IFlowPhaseTimeControl
    {
        int TStart { get; set; }
        int T1 { get; set; }
        int T2 { get; set; }
        int TPeak { get; set; }
        int T3 { get; set; }
        int T4 { get; set; }
        int TEnd { get; set; }
        int TFin { get; set; }
        int TReBase { get; set; }
    }
}
