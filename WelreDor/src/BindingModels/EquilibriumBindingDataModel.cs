/*
 * Sets up a one-to-one equilibrium fit with one point per flow phase. Each point pairs the phase's
 * concentration with its plateau response: the mean raw signal from T2 to TPeak minus a
 * pre-injection baseline. A bounded Levenberg–Marquardt search then fits these points over a log10
 * constant and an amplitude. Kinetic-titration input is rejected, and the work runs inside the
 * shared MaxWorker wait/release pair.
 */
using MathNet.Numerics.Optimization;
using WeltaDor;

namespace WelreDor.BindingModels
{
    public class EquilibriumBindingDataModel: BasicBindingDataModel
    {
        public override string ModelName => "1:1 Equilibrium";

        public override string ModelDescription => "1:1 binding equilibrium analysis";

        public override SampleSpotKinetics FitCurve(double[] rawCurve, double[] backgroundCurve, IReadOnlyList<SampleFlowPhase> phases, double frameLength = 0.125)
        {
            AbstractBindingDataModel.MaxWorker.Wait();
            try
            {
                // Only the first phase's flag is checked.
                if (phases.First().IsKineticTitration) throw new NotImplementedException($"Kinetic Titration fitting is not implemented in this model.");

                var concentrations = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfEnumerable(phases.Select(s => (double)s.Concentration));
                // The baseline window is the middle third before TStart: TStart 300 gives frames
                // T0+100..T0+199.
                var responses = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfEnumerable(phases.Select(s =>
                    rawCurve.Skip(s.T0 + s.T2).Take(s.TPeak - s.T2).Average() - rawCurve.Skip(s.T0 + s.TStart / 3).Take(s.TStart / 3).Average()));
                // With no derivative given, the Jacobian is estimated by finite differences of
                // order 2; the null weight makes the fit unweighted.
                var model = ObjectiveFunction.NonlinearModel(EquilibriumResponse, concentrations, responses, null, 2);
                var p = new LevenbergMarquardtMinimizer(0.001, 1e-15, 1e-15, 1e-15, -1).FindMinimum(model, initialGuess, lowerBound, upperBound).MinimizingPoint;
                // KD = 10^p[0] is carried as PKOff1 - PKOn1 = -p[0]; RMax is the amplitude p[1].
                return new SampleSpotKinetics((float)p[1], float.NaN, 0, -(float)p[0]);
            }
            finally
            {
                AbstractBindingDataModel.MaxWorker.Release();
            }
        }

        /// <summary>
        /// p[0] is log10 of n, starting at -8 and bounded to -12..-2; p[1] is the amplitude,
        /// starting at 2 and bounded to 0.01..100.
        /// </summary>
        private static MathNet.Numerics.LinearAlgebra.Vector<double> initialGuess = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(new[] { -8.0, 2.0 });
        private static MathNet.Numerics.LinearAlgebra.Vector<double> lowerBound = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(new[] { -12.0, 0.01 });
        private static MathNet.Numerics.LinearAlgebra.Vector<double> upperBound = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(new[] { -2.0, 100.0 });


        /// <summary>
        /// Computes p[1]*x/(x+n) with n = 10^p[0]. For p = [-8, 2], x = 0 gives 0 and x = 1e-8
        /// gives 1.
        /// </summary>
        private static MathNet.Numerics.LinearAlgebra.Vector<double> EquilibriumResponse(MathNet.Numerics.LinearAlgebra.Vector<double> p, MathNet.Numerics.LinearAlgebra.Vector<double> x)
        {
            var c = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(x.Count);
            var n = Math.Pow(10, p[0]);
            for(var i = 0; i < x.Count; i++)
            {
                c[i] = p[1] * x[i] /(x[i] + n);
            }
            return c;

        }
    }
}
