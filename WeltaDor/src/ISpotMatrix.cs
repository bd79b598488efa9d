/*
 * A grid of spot centres looked up by row and column. SpotMatrixLookupable implements it; nothing
 * calls through the interface, so it declares no members.
 */
namespace WeltaDor
{
    public interface ISpotMatrix
    {
    }
}
