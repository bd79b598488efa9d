/*
 * Creates a one-stage pipeline whose single PipelinePart is returned as both its input and its
 * output interface. The one-type feeder passes each item through unchanged, ignoring its long id.
 */
using System;
using System.Collections.Concurrent;

using IODataType = System.Object;

namespace WeltaDor
{
    public static class Pipline
    {
        public static (IPipelineIn<T>, IPipelineOut<T>) CreateFeeder<T>()
        {
            var tmp = new PipelinePart<T, T>((T i, long id) => i, 1, -1);
            return (tmp, tmp);
        }
        public static (IPipelineIn<Tin>, IPipelineOut<Tout>) CreateFeeder<Tin, Tout>(Func<Tin, long, Tout> processor)
        {
            var tmp = new PipelinePart<Tin, Tout>(processor, 1, -1);
            return (tmp, tmp);
        }

    }
}
