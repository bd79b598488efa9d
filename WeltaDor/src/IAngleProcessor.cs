/*
 * Brightness computations over a set of frames of type T; AngleProcessorPlain implements it for
 * byte[,] frames. Nothing calls through the interface, so it declares no members.
 */
namespace WeltaDor
{
    public interface IAngleProcessor<T>
    {
    }
}
