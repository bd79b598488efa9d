/*
 * Input side of a pipeline stage: items are fed in with their running id, and a stop id ends the
 * stage. PipelinePart is the implementation; its downstream parts are held through this interface.
 */
namespace WeltaDor
{
    public interface IPipelineIn<T>
    {
        void Feed(T data, long idCheck);

        void ShutDown(long stopid);

        void WaitAllSubsequent();
    }
}
