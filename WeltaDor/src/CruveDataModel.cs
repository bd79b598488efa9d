/*
 * Holds one stored batch row and decodes its sat and plain blobs back into float arrays.
 */
using System;

namespace WeltaDor
{
    public class CruveDataModel
    {
        public int SaveIndex { get; set; }
        public byte[] Sat { get; set; }
        public byte[] Plain { get; set; }

        public float[] SatArray
        {
            get
            {
                // Each read decodes anew: a 1920-byte blob gives 480 floats, and trailing bytes
                // too few for a float are dropped.
                var arr = new float[Sat.Length / sizeof(float)];
                Buffer.BlockCopy(Sat, 0, arr, 0, arr.Length * sizeof(float));

                return arr;
            }
        }

        public float[] PlainArray
        {
            get
            {
                var arr = new float[Plain.Length / sizeof(float)];
                Buffer.BlockCopy(Plain, 0, arr, 0, arr.Length * sizeof(float));

                return arr;
            }
        }
    }
}
