/*
 * Loads refractive-index tables embedded in the assembly and serves them at 0.1 nm resolution. On
 * first access, SupportedMaterials builds one OpticalMaterial for each resource named
 * WeltaDor.SprModeling.Materials.<name>.txt and keys it by <name>. Each constructor parses its
 * table and resamples it by linear interpolation into a fixed array, which the indexer then reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace WeltaDor.SprModeling
{
    /// <summary>
    /// 光学材质
    /// </summary>
    public class OpticalMaterial : IOpticalMaterial
    {
        /// <summary>
        /// 本程序支持的材料
        /// </summary>
        static Dictionary<string, OpticalMaterial> supportedMaterials = null;


        public static IReadOnlyDictionary<string, OpticalMaterial> SupportedMaterials
        {
            get
            {
                // Built once and cached; later reads return the same dictionary.
                if (supportedMaterials == null)
                {
                    supportedMaterials = new Dictionary<string, OpticalMaterial>();

                    var fileIndex = new Regex(@"^WeltaDor\.SprModeling\.Materials\.(?<m>.+)\.txt$");
                    var assembly = Assembly.GetAssembly(typeof(OpticalMaterial));
                    var files = assembly.GetManifestResourceNames();

                    foreach (var filename in files)
                    {
                        var match = fileIndex.Match(filename);
                        if (match.Success)
                        {
                            string material = match.Groups["m"].Value;
                            using (var stream = assembly.GetManifestResourceStream(filename))
                            using (var sr = new StreamReader(stream))
                            {
                                supportedMaterials.Add(material, new OpticalMaterial(sr, material));
                            }
                        }
                    }
                }
                return supportedMaterials;
            }
        }

        /// <summary>
        /// 材料名字
        /// </summary>
        public string Name { get; private set; } = "";
        /// <summary>
        /// 7700 samples at 330.0, 330.1 … 1099.9 nm.
        /// </summary>
        private Complex[] Values = new Complex[7700];
        /// <summary>
        /// 以单位纳米
        /// </summary>
        /// <param name="wavelength"></param>
        /// <returns></returns>
        public Complex this[float wavelength]
        {
            get
            {
                if (wavelength < 330 || wavelength >= 1100)
                    throw new ArgumentOutOfRangeException("wavelength only supports 330nm-1100nm");
                // Truncates to the sample at or below the request: 632.87 nm gives 6328 − 3300 =
                // index 3028, the 632.8 nm sample.
                int index = (int)(wavelength * 10) - 3300;
                // Stored values hold the negated third column, so flipping the sign returns n +
                // i·k with k as written in the file.
                return new Complex(Values[index].Real, -Values[index].Imaginary);
            }
        }

        /// <summary>
        /// 从数据表格流中读入
        /// </summary>
        /// <param name="source"></param>
        public OpticalMaterial(StreamReader source, string material)
        {
            Name = material;
            var s = source.ReadLine();
            List<(float, Complex)> datas = new List<(float, Complex)>();
            for (; s != null; s = source.ReadLine())
            {
                // Rows are a tab-separated wavelength, real part and optional imaginary part;
                // lines that don't match, such as headers, are skipped, and an empty third column
                // becomes 0.
                var match = indexLine.Match(s);
                if (match.Success)
                {
                    var wavelength = float.Parse(match.Groups["wl"].Value, CultureInfo.InvariantCulture);
                    var rel = float.Parse(match.Groups["rl"].Value, CultureInfo.InvariantCulture);
                    float img = 0.0f;
                    if (float.TryParse(match.Groups["im"].Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float im))
                    {
                        img = im;
                    }
                    datas.Add((wavelength, new Complex(rel, -img)));
                }
            }
            // Rows must be sorted by wavelength, there must be at least two, and the last must
            // reach 1099.9 nm, or the scan runs past the list and throws. Below the first row's
            // wavelength, values are extrapolated from the first two rows.
            int it = 1;
            for (int nm = 0; nm < 7700; nm++)
            {
                float wavelength = (3300f + nm) / 10.0f;


                for (; datas[it].Item1 < wavelength; it++) ;
                float lambda_1 = datas[it - 1].Item1;
                float lambda_2 = datas[it].Item1;
                float Dlambda = lambda_2 - lambda_1;

                // Linear interpolation: with rows at 630 nm (0.20) and 640 nm (0.22), 632.0 nm
                // gives (0.20·8 + 0.22·2)/10 = 0.204.
                var l_1 = datas[it - 1].Item2 * (lambda_2 - wavelength);
                var l_2 = datas[it].Item2 * (wavelength - lambda_1);
                Values[nm] = (l_1 + l_2) / Dlambda;

            }
        }

        static Regex indexLine = new Regex(@"^(?<wl>[0-9.eE\-]+)\t(?<rl>[0-9.eE\-]+)\t(?<im>[0-9.eE\-]*)");
    }
}
