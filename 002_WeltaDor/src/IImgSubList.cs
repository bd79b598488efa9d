/*
 * Holder of the image-subtraction views kept with a recording.
 */
using System.Collections.ObjectModel;

namespace WeltaDor
{
    public interface IImgSubList
    {
        ObservableCollection<ImageSubstractionView> ImgSubList { get; }
    }
}
