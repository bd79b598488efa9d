/*
 * Holder of the image-subtraction views kept with a recording. CPUBasedProcessor implements it;
 * nothing calls through the interface, so it declares no members.
 */
namespace WeltaDor
{
    public interface IImgSubList
    {
    }
}
