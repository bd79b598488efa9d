/*
 * Where a spot's mark sits on the report's spot map. The map draws each spot as a circle at its
 * ratio position and ratio radius scaled to 2840 pixels (the 2940-pixel canvas less its margin),
 * and SplitMarkPixmaps is the pixel box that circle covers there.
 */
using WeltaDor;

namespace WelreDor;

public static class SpotMarkExtensions
{
    extension(SampleSpotDisplayModel spot)
    {
        /// <summary>
        /// A ratio radius of 0.01 gives a box 56 pixels wide and high; a spot without a radius
        /// (NaN) gives no usable box.
        /// </summary>
        public OpenCvSharp.Rect SplitMarkPixmaps
        {
            get
            {
                const int mapScale = 2840;
                var radius = spot.RatioRadius * mapScale;
                return new OpenCvSharp.Rect((int)(spot.RatioPositionX * mapScale - radius), (int)(spot.RatioPositionY * mapScale - radius), (int)(2 * radius), (int)(2 * radius));
            }
        }
    }
}
