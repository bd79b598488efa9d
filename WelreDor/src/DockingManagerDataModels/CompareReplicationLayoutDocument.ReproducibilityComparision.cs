/*
 * Declares an internal class that holds no state or behavior.
 */
using WeltaDor;

namespace WelreDor.DockingManagerDataModels
{
    class CompareReplicationLayoutDocument_ReproducibilityComparision
    {

    }
}
