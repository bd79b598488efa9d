/*
 * Unit in which spot curves are read out and plotted. Default means "use the experiment's own
 * setting" (CPUBasedProcessor.DefaultUnitCalibrationMode, then AU). AU leaves the readings as they
 * were recorded; every other mode applies the spot's unit-correction polynomial, and RU scales
 * its result by 100. delta_AU and delta_mRIU, the plot viewer's names, are AU and dmRIU.
 */
namespace WeltaDor
{
    public enum UnitMode
    {
        Default = 0,
        AU,
        RU,
        dmRIU,
        RIU,
        DRU,
        Raw,
        RawData,
        RefinedSignal,
        ResponseUnit,
        FixedPlateau,
        FixedTick,
        CorrectionsByPanel,
        CorrectionsByPeakHeightsScaled100,
        delta_AU = AU,
        delta_mRIU = dmRIU,
    }
}
