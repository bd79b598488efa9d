/*
 * The concentration of a flow phase in its several forms. SampleFlowPhase implements it.
 */
namespace WeltaDor
{
    public interface IFlowPhaseConcentrationInfo
    {
        float Concentration { get; set; }
        float ConcentrationMgMl { get; set; }
        float ConcentrationMicroMolar { get; set; }
        string ConcentrationWithUnit { get; set; }
    }
}
