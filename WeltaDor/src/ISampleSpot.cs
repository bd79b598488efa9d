/*
 * Grid position of a spot; spots compare by it. SampleSpot implements it.
 */
namespace WeltaDor
{
    public interface ISampleSpot
    {
        int Row { get; }
        int Col { get; }
    }
}
