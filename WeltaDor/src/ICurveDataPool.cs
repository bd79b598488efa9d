/*
 * Per-spot curve store read by spot position, with the phase filter applied to readings the caller
 * already holds. CurveDataPoolMemory implements it for float samples.
 */
namespace WeltaDor
{
    public interface ICurveDataPool<T>
    {
        T[] this[(int i, int j) ptrc] { get; }

        bool[,] ApplyFilter(SampleFlowPhase sampleDefi, in T[,,] readOuts);
    }
}
