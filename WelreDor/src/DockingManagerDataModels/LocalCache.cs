/*
 * Static slots for the current processor and experiment, shared across the application; both may
 * be null.
 */
using WeltaDor;

namespace WelreDor.DockingManagerDataModels
{
    public static class LocalCache
    {
        public static CPUBasedProcessor? CurrentDataAccessor { get; set; }
        public static SpriExperiment? CurrentDataModel { get; set; }
    }
}
