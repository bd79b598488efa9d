/*
 * Signal quality levels a replicate comparison counts by their integer codes.
 */
namespace WelreDor.DockingManagerDataModels
{
    public enum SignalLevels
    {
        Bad,
        Good,
    }
}
