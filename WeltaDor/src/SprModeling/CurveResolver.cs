/*
 * Fits each sample's refractive index so a simulated reflectivity curve matches the measured
 * curves in Data, using gradient descent on TorchSharp tensors; it can also fit layer thicknesses
 * and per-column correction factors. The correction factors live in a shared static dictionary.
 * The static constructor fills it from a local file or an embedded resource, and each new instance
 * copies it into its DataMember properties. SaveParametersToGlobal followed by SaveGlobalDict
 * writes the factors back. GenerateLookupArray runs the same model in prediction mode over a fine
 * grid of indices, reads it at one arm angle, and inverts the brightness-to-index curve into a
 * 65536-entry table.
 */
using System.Numerics;
using TorchSharp;
using TorchSharp.Modules;
using static System.Math;
using static TorchSharp.torch;
using System.Runtime.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Text;

namespace WeltaDor.SprModeling
{
    public class CurveResolver
    {
        /// <summary>
        /// All model tensors use double precision; complexType carries the layer indices and the
        /// sample index once a zero imaginary part is added.
        /// </summary>
        const ScalarType realType = torch.ScalarType.Float64;
        const ScalarType complexType = torch.ScalarType.ComplexFloat64;
        /// <summary>
        /// Builds a smoothing kernel of 2*halfSize+1 taps shaped [1,1,taps] for conv1d, with taps
        /// summing to 1. The exponent is n²/sigma, so sigma must be negative for weights to fall
        /// off from the centre: with sigma -10, the tap three steps out weighs exp(-0.9), about
        /// 0.41 of the centre.
        /// </summary>
        private static Tensor GaussSigmaToKernel(Tensor sigma, int halfSize)
        {
            var n = torch.arange(0 - halfSize, halfSize + 1, realType)[TensorIndex.None, TensorIndex.None, TensorIndex.Ellipsis];
            var gauss = (n * n / sigma).exp();
            return gauss / gauss.sum();
        }
        /// <summary>
        /// Indices run from 1.300 in 2e-5 steps over 10000 values, up to 1.49998. Passing
        /// runPrediction makes FitSPRScanCurve return on its first pass, so the stored correction
        /// factors are used and nothing is optimized.
        /// </summary>
        public static float[] GenerateLookupArray(float armPosition)
        {
            var sp = new CurveResolver();
            var ris = Enumerable.Range(0, 10000).Select(s => 1.300 + s * 2e-5).ToArray();
            var placement = ArmPositionToLightAngle.PositionTransformFilmAngle(armPosition, 0);
            var leftIndex = -1;
            double weightLeft = double.NaN, weightRight = double.NaN;
            // Finds the two working angles that bracket the film angle and gives each a linear
            // weight: a placement a quarter of the way from angle i to i+1 gives weightLeft 0.75
            // and weightRight 0.25.
            for (int i = 0; i < WorkingAngles.Length - 1; i++)
            {
                if ((i == 0 || WorkingAngles[i] < placement) && (i == WorkingAngles.Length - 2 || WorkingAngles[i + 1] >= placement))
                {
                    leftIndex = i;
                    var totalWeight = WorkingAngles[i + 1] - WorkingAngles[i];
                    weightLeft = (WorkingAngles[i + 1] - placement) / totalWeight;
                    weightRight = (placement - WorkingAngles[i]) / totalWeight;
                    break;
                }
            }
            // Data is still its empty default here, so the result has shape [10000,1,250]: one
            // normalized simulated curve per index over the working angles.
            var simulationResult = sp.FitSPRScanCurve(default, null, ris, false, true, true, false, false);
            // Reads each simulated curve at the arm's angle by blending its two bracketing
            // columns, then scales reflectivity to the 0..65535 range of a 16-bit image.
            var simulatedBright = Enumerable.Range(0, 10000).Select(s => (simulationResult[s, 0, leftIndex] * weightLeft + simulationResult[s, 0, leftIndex + 1] * weightRight) * 65535).ToArray();
            return GenerateLookupArray(simulatedBright, ris);
        }
        /// <summary>
        /// Turns the simulated brightness per index, in ris order, into a table whose entry i is
        /// the index assigned to brightness i. The pointer only moves forward, so brightness and
        /// samples are walked in a single pass.
        /// </summary>
        private static float[] GenerateLookupArray(double[] simulatedBright16Bit, double[] ris)
        {
            var reflectiveBrightArray = new float[65536];
            var simulatedPointer = 1;
            // find the first linearly growth location
            for (; simulatedBright16Bit[simulatedPointer - 1] >= simulatedBright16Bit[simulatedPointer]; simulatedPointer++) { }
            // The purpose is to define a function mapping 16-bit image values to refractive indices.
            // We have known some range of 16-bit image values and their corresponding light intensities,
            // we can use the curve fitting results to obtain the light intensities for brightness slightly higher than the known ones.
            // Thus, we have a range including the possible input brightnesses, and known corresponding refractive indices.
            // Linear interpolations are used to draw that function.

            // This for loop for different 16-bit image brightness, using the for loop can make the program run faster.
            for (int i = 0; i < reflectiveBrightArray.Length; i++)
            {
                // When i reaches or passes the current sample, the pointer advances to the first
                // later sample whose brightness is at least i, so samples p-1 and p bracket i.
                if (simulatedPointer >= simulatedBright16Bit.Length || i >= simulatedBright16Bit[simulatedPointer])
                {
                    // Raise the left end by one, if the reflective brightness is not in the known range given
                    while (!(simulatedPointer >= simulatedBright16Bit.Length || i <= simulatedBright16Bit[simulatedPointer])) { simulatedPointer++; }
                }
                else
                {
                    // Brightness below the current sample takes that sample's index directly,
                    // without interpolation; this covers all values under the first rising sample.
                    reflectiveBrightArray[i] = (float)ris[simulatedPointer];
                    continue;
                }
                // The pointer ran past the last sample, so no simulated brightness reaches i.
                if (simulatedPointer >= simulatedBright16Bit.Length)
                {
                    // the brightness is beyond the simulated range, the last ri is assigned.
                    reflectiveBrightArray[i] = (float)ris[ris.Length - 1];
                    continue;
                }
                else
                {
                    // Weights each index by the distance to the other sample: with brightLeft 100
                    // at 1.3300, brightRight 110 at 1.3310 and i 104, distances are 4 and 6,
                    // giving (1.3300*6 + 1.3310*4)/10 = 1.3304.
                    var risLeft = ris[simulatedPointer - 1];
                    var brightLeft = simulatedBright16Bit[simulatedPointer - 1];
                    var distanceLeft = i - brightLeft;
                    var risRight = ris[simulatedPointer];
                    var brightRight = simulatedBright16Bit[simulatedPointer];
                    var distanceRight = brightRight - i;
                    var totalDistance = brightRight - brightLeft;
                    reflectiveBrightArray[i] = (float)((risLeft * distanceRight + risRight * distanceLeft) / totalDistance);
                }
            }
            return reflectiveBrightArray;
        }
        /// <summary>
        /// Runs before the first instance or static access, so Factors is filled before any
        /// constructor copies from it.
        /// </summary>
        static CurveResolver()
        {
            LoadGlobalDict();
        }
        /// <summary>
        /// | Media    |   Non-absorbing Refractive Indices |
        /// | -------- | -- | -- |
        /// | H2O      |   1.33 |
        /// | PDMS     |   1.44 |
        /// | COC      |   1.53 |
        /// | SU-8     |   1.55 |
        /// | SiO2     |   1.46 |
        /// </summary>
        public double GlassRI { get; set; } = 1.51;
        /// <summary>
        /// Wavelength in meters, 660 nm, matching the 660 key used to look up the layer indices.
        /// </summary>
        public double WaveLength { get; set; } = 0.66e-6;
        /// <summary>
        /// Extra simulated angles on each side of the working range; it is also the kernel's half
        /// width, so the 61-tap convolution over 250 + 2*30 angles returns exactly 250 columns.
        /// </summary>
        private int SimulationExtraSteps = 30;

        /// <summary>
        /// Property initializers run first, so stored DataMember values overwrite defaults such as
        /// GaussSigma -10; properties with no stored entry keep their defaults.
        /// </summary>
        public CurveResolver()
        {
            LoadParametersFromGlobal();
        }
        /// <summary>
        /// Measured reflective light intensity curve
        /// </summary>
        public double[,,] Data { get; set; } = new double[0, 1, 250];
        /// <summary>
        /// A reflectivity threshold value used to calculate the SPR minimum point position. The default value is 0.55.
        /// </summary>
        public double IntersectionY { get; set; } = 0.55;

        /// <summary>
        /// One weight per sample, shaped [n,1,1] so it broadcasts over every angle when multiplied
        /// into the residual.
        /// </summary>
        public double[,,] DataWeight { get; private set; } = new double[0, 0, 0];
        /// <summary>
        /// For each reflective light intensity curve, the count of samples whose SPR minimum point located in the same position
        /// </summary>
        public int[] IntersectionCount { get; set; }
        /// <summary>
        /// For each reflective light intensity curve, the position of its SPR minimum point
        /// </summary>
        public int[] DataIntersection { get; set; }
        /// <summary>
        /// Layer stack passed to the model, each with its complex index at the 660 key and
        /// thickness in meters; FitSPRScanCurve rewrites the thicknesses when thickness fitting is
        /// on.
        /// </summary>
        public List<(string name, Complex riY, double Thickness)> OpticalLayers = new List<(string name, Complex riY, double Thickness)>() {
            ("Adhesion", OpticalMaterial.SupportedMaterials["Ti"][660f], 2e-9),
            ("Gold", OpticalMaterial.SupportedMaterials["Au"][660f], 47e-9),
        };
        /// <summary>
        /// Negative because GaussSigmaToKernel divides n² by it.
        /// </summary>
        [DataMember]
        public double GaussSigma { get; set; } = -10;
        public double[,,] DataFitted { get; set; }

        protected static double[] workingAngles = null;
        protected static double[] WorkingAngles
        {
            get
            {
                if (workingAngles == null)
                {
                    var workingStart = ArmPositionToLightAngle.PositionTransformFilmAngle(0, 0);
                    var availableEnd = ArmPositionToLightAngle.PositionTransformFilmAngle(24.9, 0);
                    // The range is split into 250 steps but only 250 points are taken, so the last
                    // angle stops one step short of the arm 24.9 angle: a range of 60 to 70 gives
                    // step 0.04 and ends at 69.96.
                    var step = (availableEnd - workingStart) / 250;
                    workingAngles = Enumerable.Range(0, 250).Select(s => workingStart + s * step).ToArray();
                }
                return workingAngles;
            }
        }

        /// <summary>
        /// WorkingAngles padded by SimulationExtraSteps on both sides; rebuilt on every fit.
        /// </summary>
        private double[] SimulationAngles { get; set; }
        /// <summary>
        /// Current index per sample; fitting starts from it, defaulting every sample to 1.331, and
        /// writes fitted values back when optimizing indices.
        /// </summary>
        public double[] RIs { get; set; }
        /// <summary>
        /// Per-column gain, offset and reciprocal terms applied to the simulated curve; null means
        /// the neutral values 1, 0 and 0.
        /// </summary>
        [DataMember]
        public double[] ModiK { get; set; }
        [DataMember]
        public double[] ModiB { get; set; }
        [DataMember]
        public double[] ModiFactor { get; set; }

        /// <summary>
        /// Values for DataMember properties keyed by property name; a scalar is kept as a
        /// one-element array.
        /// </summary>
        private static SortedDictionary<string, double[]> Factors = new SortedDictionary<string, double[]>();
        /// <summary>
        /// Writes each entry as a 4-byte key length taken from the key's character count, the key's
        /// UTF-8 bytes, a 4-byte value count, then 8 bytes per value, in the machine's byte order.
        /// A null array is written with count 0 and reads back as an empty array.
        /// </summary>
        private static void SaveGlobalDict(Stream st)
        {
            foreach (var kp in Factors)
            {
                var data = BitConverter.GetBytes(kp.Key.Length);
                st.Write(data, 0, data.Length);
                var data2 = Encoding.UTF8.GetBytes(kp.Key);
                st.Write(data2, 0, data2.Length);
                var data3 = BitConverter.GetBytes(kp.Value?.Length ?? 0);
                st.Write(data3, 0, data3.Length);
                if (kp.Value != null)
                {
                    foreach (var item in kp.Value)
                    {
                        var data4 = BitConverter.GetBytes(item);
                        st.Write(data4, 0, data4.Length);
                    }
                }
            }
        }
        /// <summary>
        /// Replaces Factors with entries read in the SaveGlobalDict layout and stops when fewer
        /// than four bytes remain for a key length. The 1024-byte buffer caps a key at 1024 bytes,
        /// and a repeated key makes Add throw.
        /// </summary>
        private static void LoadGlobalDict(Stream st)
        {
            var data = new byte[1024];
            Factors.Clear();
            while (st.Read(data, 0, sizeof(int)) == sizeof(int))
            {
                var strLength = BitConverter.ToInt32(data, 0);
                var strLength2 = st.Read(data, 0, strLength);
                var str = Encoding.UTF8.GetString(data, 0, strLength2);
                st.Read(data, 0, sizeof(int));
                var dictionaryLength = BitConverter.ToInt32(data, 0);
                var dictionaryValue = new double[dictionaryLength];
                for (int i = 0; i < dictionaryLength; i++)
                {
                    st.Read(data, 0, sizeof(double));
                    dictionaryValue[i] = BitConverter.ToDouble(data, 0);
                }
                Factors.Add(str, dictionaryValue);
            }
        }
        /// <summary>
        /// Persists Factors as they stand, so call SaveParametersToGlobal first to capture an
        /// instance's values.
        /// </summary>
        public static void SaveGlobalDict()
        {
            using (var st = File.Create(Environment.GetEnvironmentVariable("AppData") + "\\PlexArrayHT\\SPRCurveCorrectionFactor"))
            {
                SaveGlobalDict(st);
            }
        }
        /// <summary>
        /// Prefers the local file and falls back to the embedded default set. Every exception is
        /// swallowed, so Factors keeps whatever entries were read before a failure, possibly none.
        /// </summary>
        public static void LoadGlobalDict()
        {
            var path = Environment.GetEnvironmentVariable("AppData") + "\\PlexArrayHT\\SPRCurveCorrectionFactor";
            try
            {
                if (new FileInfo(path).Exists)
                    using (var st = File.OpenRead(path))
                    {
                        LoadGlobalDict(st);
                    }
                else
                    using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("WeltaDor.SprModeling.SPRCurveCorrectionFactor"))
                    {
                        LoadGlobalDict(st);
                    }
            }
            catch { }
        }
        /// <summary>
        /// Replaces the whole dictionary: double properties are wrapped in a one-element array, and
        /// array properties are stored as they are, including null.
        /// </summary>
        public void SaveParametersToGlobal()
        {
            Factors.Clear();
            foreach (var property in typeof(CurveResolver).GetProperties())
            {
                if (property.GetCustomAttribute<DataMemberAttribute>() != null)
                {
                    if (property.PropertyType == typeof(double))
                    {
                        Factors.Add(property.Name, new[] { (double)property.GetValue(this) });
                    }
                    else
                    {
                        Factors.Add(property.Name, property.GetValue(this) as double[]);
                    }
                }
            }
        }
        /// <summary>
        /// A missing or null entry leaves the property unchanged; a double property takes the first
        /// stored value.
        /// </summary>
        public void LoadParametersFromGlobal()
        {
            foreach (var property in typeof(CurveResolver).GetProperties())
            {
                if (property.GetCustomAttribute<DataMemberAttribute>() != null)
                {
                    if (Factors.TryGetValue(property.Name, out var value) && value != null)
                    {
                        if (property.PropertyType == typeof(double))
                        {
                            property.SetValue(this, value[0]);
                        }
                        else
                        {
                            property.SetValue(this, value);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Unless runPrediction is given, RMSProp steps repeat until improvement stalls, 100000
        /// iterations pass or ct is cancelled. With runPrediction, the indices come from that array
        /// and the first output, shaped [runPrediction.Length,1,250], is returned without any step.
        /// Fitting needs Data shaped [samples,1,250].
        /// </summary>
        public double[,,] FitSPRScanCurve(CancellationToken ct, Action<int, Tensor, IReadOnlyList<double>> callBack = null, double[] runPrediction = null, bool weightData = false,
            bool normalizeOutput = true, bool optimizeRIs = true, bool optimizeThickness = false, bool optimizeFactors = false)
        {
            var lossTrack = new List<double>();
            using (torch.NewDisposeScope())
            {
                var dataTensor = torch.tensor(Data);
                var nColumn = Data.GetLength(2);
                var nSample = Data.GetLength(0);

                if (RIs == null)
                {
                    RIs = Enumerable.Repeat(1.331, nSample).ToArray();
                };
                var stepLength = WorkingAngles[1] - WorkingAngles[0];
                var stepStart = WorkingAngles.First() - stepLength * SimulationExtraSteps;
                // 250 working angles plus 30 on each side, 310 in all, evenly spaced at the
                // working step.
                SimulationAngles = Enumerable.Range(0, WorkingAngles.Length + SimulationExtraSteps * 2).Select(s => stepStart + s * stepLength).ToArray();
                var simulationAnglesTensor = torch.tensor(SimulationAngles);

                DataWeight = new double[Data.GetLength(0), 1, 1];
                IntersectionCount = new int[Data.GetLength(2)];
                DataIntersection = new int[Data.GetLength(0)];
                // If a curve drops through IntersectionY more than once, the last crossing is
                // kept, though every crossing is counted.
                for (int i = 0; i < Data.GetLength(0); i++)
                {
                    for (int j = 0; j < Data.GetLength(2) - 1; j++)
                    {
                        if (Data[i, 0, j] > IntersectionY && Data[i, 0, j + 1] < IntersectionY)
                        {
                            DataIntersection[i] = j;
                            IntersectionCount[j]++;
                        }
                    }
                }
                // A curve with no crossing, or one at column 0, gets weight 0. Otherwise the
                // weight is the inverse square root of the crossings sharing its column: four
                // curves at one column get 0.5 each, which squares to 1/4 in the loss, so each
                // column counts about equally.
                for (int i = 0; i < Data.GetLength(0); i++)
                {
                    if (DataIntersection[i] == 0)
                    {
                        DataWeight[i, 0, 0] = 0;
                    }
                    else
                    {
                        DataWeight[i, 0, 0] = Math.Sqrt(1d / IntersectionCount[DataIntersection[i]]);
                    }
                }

                var weightTensor = torch.tensor(DataWeight);
                List<torch.optim.Optimizer> optimizers = new List<torch.optim.Optimizer>();
                Action afterCallback = null;
                (string name, Tensor riReal, Parameter modiPow2, Tensor modiFactor)[] optialLayerTensorList = OpticalLayers.Select(s =>
                {
                    var _riReal = torch.tensor(s.riY, complexType);
                    // The exponent starts at 0 so the first thickness equals the stored one;
                    // thickness is 2^exponent times it and stays positive, so 0.1 turns 47 nm into
                    // about 50.4 nm.
                    var _modiPow2 = new Parameter(torch.tensor(0d, realType), optimizeThickness);
                    var _modiFactor = torch.tensor(s.Thickness, realType);
                    return (s.name, _riReal, _modiPow2, _modiFactor);
                }).ToArray();
                if (optimizeThickness)
                {
                    // Thickness exponents use learning rate 1e-2, far above the 1e-5 used for
                    // indices and factors.
                    optimizers.Add(torch.optim.RMSProp(optialLayerTensorList.Select(s => (s.name, s.modiPow2)), 1e-2, 0.99));
                    // Runs only when the loop stops, so the next call starts from the fitted
                    // thickness with the exponent back at 0.
                    afterCallback += () =>
                    {
                        for (int i = 0; i < OpticalLayers.Count; i++)
                        {
                            var o = OpticalLayers[i];
                            OpticalLayers[i] = (o.name, o.riY, Math.Pow(2, optialLayerTensorList[i].modiPow2.ToDouble()) * optialLayerTensorList[i].modiFactor.ToDouble());
                        }
                    };
                }

                var riExpected = runPrediction == null ? new Parameter(torch.tensor(RIs, realType), optimizeRIs)
                    : new Parameter(torch.tensor(runPrediction, realType), optimizeRIs);

                if (optimizeRIs)
                {
                    optimizers.Add(torch.optim.RMSProp(new[] { ("riExpected", riExpected) }, 1e-5, 0.99));
                    afterCallback += () =>
                    {
                        using (var data = riExpected.data<double>())
                            RIs = data.ToArray();
                    };
                }
                var gaussSigma = new Parameter(torch.tensor(GaussSigma, realType), optimizeFactors);
                var modiK = new Parameter(ModiK != null ? ModiK : torch.ones(nColumn, realType), optimizeFactors);
                var modiB = new Parameter(ModiB != null ? ModiB : torch.zeros(nColumn, realType), optimizeFactors);
                var modiPow2Factor = new Parameter(ModiFactor != null ? ModiFactor : torch.zeros(nColumn, realType), optimizeFactors);


                if (optimizeFactors)
                {
                    optimizers.Add(torch.optim.RMSProp(new[] { ("gaussSigma", gaussSigma), ("modiK", modiK), ("modiB", modiB), ("modiPow2Factor", modiPow2Factor) }, 1e-5, 0.99));
                    afterCallback += () =>
                    {
                        using (var modiKData = modiK.data<double>())
                            using (var modiBData = modiB.data<double>())
                                using (var modiPow2FactorData = modiPow2Factor.data<double>())
                        {
                            ModiK = modiKData.ToArray();
                            ModiB = modiBData.ToArray();
                            ModiFactor = modiPow2FactorData.ToArray();
                            GaussSigma = gaussSigma.ToDouble();
                        }
                    };
                }
                var lastBestLoss = double.MaxValue;
                for (int i = 0; ; i++)
                {
                    using (var nds = torch.NewDisposeScope())
                    {
                        // The index tensor becomes [n,1,1] and complex, and each layer's thickness
                        // is rebuilt from its exponent.
                        var bright = OpticalCalculationTools.ReflectiveIndexToSPRIntensity(
                            riExpected[TensorIndex.Ellipsis, TensorIndex.None, TensorIndex.None] + new Complex(), optialLayerTensorList.Select(s => (s.riReal, s.modiPow2.exp2() * s.modiFactor)).ToArray()
                            , GlassRI, simulationAnglesTensor, WaveLength);
                        // Valid convolution trims the 30 padding angles from each side, leaving
                        // 250 columns.
                        bright = torch.nn.functional.conv1d(bright, GaussSigmaToKernel(gaussSigma, SimulationExtraSteps));
                        // The reciprocal term uses the smoothed curve before the gain, so each
                        // column becomes K*s + B + F/s.
                        var bright2 = modiPow2Factor / bright;
                        bright *= modiK;
                        bright = bright + modiB + bright2;
                        if (normalizeOutput)
                        {
                            // Every curve is scaled to start at 1 in its first column.
                            bright /= bright[TensorIndex.Ellipsis, TensorIndex.Slice(0, 1)];
                        }
                        if (runPrediction != null)
                        {
                            using (var result = bright.data<double>())
                            {
                                return result.ToNDArray() as double[,,];
                            }
                        }
                        var loss = bright - dataTensor;
                        if (weightData)
                        {
                            loss *= weightTensor;
                        }
                        loss = loss.reshape(1, -1);
                        // Sum of squared residuals over all samples and columns, computed as a row
                        // vector times its transpose.
                        loss = loss.matmul(loss.T);
                        // lossTrack holds the best loss so far, so it never rises.
                        lastBestLoss = Min(loss.ToDouble(), lastBestLoss);
                        lossTrack.Add(lastBestLoss);
                        // bright belongs to this iteration's dispose scope and is freed when the
                        // iteration ends.
                        callBack?.Invoke(i, bright, lossTrack);
                        var shouldQuit = false;
                        var trackDistance = 200;
                        // Stops when the best loss improved by less than 2% over the last 199
                        // iterations: 10.0 falling only to 9.9 gives 0.99 and ends the fit.
                        if (lossTrack.Count > trackDistance && lossTrack[lossTrack.Count - 1] / lossTrack[lossTrack.Count - trackDistance] > 0.98)
                        {
                            shouldQuit = true;
                        }

                        // The break comes before backward, so this iteration's loss takes no step.
                        if (i >= 100000 || ct.IsCancellationRequested || shouldQuit)
                        {
                            afterCallback?.Invoke();
                            using (var _bright = bright.data<double>())
                            {
                                DataFitted = _bright.ToNDArray() as double[,,];
                            }
                            break;
                        }
                        // Every optimizer steps on gradients from the same loss, then clears them
                        // so the next iteration does not accumulate onto them.
                        loss.backward();
                        foreach (var optimizer in optimizers)
                        {
                            optimizer.step();
                            optimizer.zero_grad();
                        }
                    }
                }
                return DataFitted;
            }
        }
    }
}
