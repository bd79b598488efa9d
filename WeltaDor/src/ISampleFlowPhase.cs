/*
 * Read-only view of one injection's timing (offsets from T0) and molar concentration, as the
 * kinetic fits read it. SampleFlowPhase implements it.
 */
namespace WeltaDor
{
    public interface ISampleFlowPhase
    {
        int T0 { get; }
        int TStart { get; }
        int T1 { get; }
        int T2 { get; }
        int TPeak { get; }
        int T3 { get; }
        int T4 { get; }
        float Concentration { get; }
    }
}
