/*
 * Output side of a pipeline stage: raises OnShutDownCompleted once the stop id has been processed.
 */
using System;

namespace WeltaDor
{
    public interface IPipelineOut<T>
    {
        event Action OnShutDownCompleted;
    }
}
