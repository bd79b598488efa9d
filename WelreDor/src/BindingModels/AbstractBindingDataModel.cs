/*
 * Base class for binding models: it holds protocol and simulation settings whose changes also
 * announce Plot, leaves the name, description, plot and curve fitting to subclasses, and adds
 * helpers for a detection limit and a regeneration residual. On first use, its static constructor
 * creates one instance of every subclass in the assembly and keeps them in AvaliableModels, sorted
 * by ModelName, which the selector lists. Models compare equal by ModelName alone, so the
 * separately created Default matches its list entry. A shared semaphore caps concurrent work at 64
 * slots across all models.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ScottPlot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using WeltaDor;
using MathNet.Numerics.Statistics;
using System.Threading;

namespace WelreDor.BindingModels
{
    public abstract partial class AbstractBindingDataModel : ObservableObject
    {
        /// <summary>
        /// Each generated property also raises a change for Plot, so a control bound to Plot
        /// re-reads it whenever a setting moves.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Plot))]
        int simulationSteps = 300;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(Plot))]
        int timeOut = 30;

        [ObservableProperty]
        double renderTime;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(Plot))]
        double baslineDuration = 180;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(Plot))]
        double associationDuration = 300;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(Plot))]
        double dissociationDuration = 300;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(Plot))]
        double riseTime = 30;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(Plot))]
        double dropTime = 30;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(Plot))]
        double dilutionFactor = 0.5;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(Plot))]
        int dilutionNumber = 3;

        /// <summary>
        /// The value is stored in micromolar; MaxConcentrationMolar divides by 1e6, so 10 becomes
        /// 1e-5 M, and it is re-announced on each change.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Plot)), NotifyPropertyChangedFor(nameof(MaxConcentrationMolar))]
        double maxConcentration = 10; // μM

        public double MaxConcentrationMolar => MaxConcentration / 1e6;


        public abstract string ModelName { get; }
        public abstract string ModelDescription { get; }

        public abstract Plot Plot { get; }

        public abstract SampleSpotKinetics FitCurve(double[] rawCurve, double[] backgroundCurve, IReadOnlyList<SampleFlowPhase> phases, double frameLength = 0.125);

        public static List<AbstractBindingDataModel> AvaliableModels { get; private set; } = new List<AbstractBindingDataModel>();

        public static AbstractBindingDataModel Default { get; private set; } = new BasicBindingDataModel();

        /// <summary>
        /// One pool of 64 slots is shared by every model instance, and subclasses take slots
        /// through MaxWorker.
        /// </summary>
        private static SemaphoreSlim maxWorker = new SemaphoreSlim(64);

        protected static SemaphoreSlim MaxWorker => maxWorker;

        static AbstractBindingDataModel()
        {
            var abstractType = typeof(AbstractBindingDataModel);
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (var t in assembly.GetTypes())
            {
                if (t.IsSubclassOf(abstractType))
                {
                    // Each subclass is built with no constructor arguments, and that single
                    // instance stands for the model in the selector list.
                    if (t.FullName is not null && assembly.CreateInstance(t.FullName) is AbstractBindingDataModel instance)
                    {
                        AvaliableModels.Add(instance);
                    }
                }
            }

            AvaliableModels.Sort((x, y) => x.ModelName.CompareTo(y.ModelName));
        }

        public override bool Equals(object obj)
            => obj is AbstractBindingDataModel model
            && model.ModelName == ModelName;

        public override int GetHashCode()
            => ModelName.GetHashCode();


        public virtual bool IsKineticTitration => false;

        /// <summary>
        /// Gives log10 of the smallest off-rate whose decay over tDissociation rises above the
        /// noise: with maxSignal 100, stdev 5 and tDissociation 300, ratio is 0.95, -ln(0.95)/300
        /// is about 1.71e-4, and the result is about -3.77.
        /// </summary>
        protected double ComputeTheoreticalMinLog10Koff(double maxSignal, double stdev, double tDissociation)
        {
            // 計測ノイズに埋もれてしまうようなkdを計算するための理論式．

            double theoreticalMinKd = double.NaN;


            /*
             * 解離が解離過程が始まって最大 * (1 - 標準偏差/最大) になった頃には計測ノイズに埋もれてしまう．
             * 
             * 標準偏差 = 最大 * exp(-kd*tDissociation) の仮定から
             * 
             * tDiss_Min_SN := tDissociation + ln(1- standard_deviation / max_signal) / kd > tDissociation とすると計算できる．
             */


            double ratio = 1- stdev / maxSignal;

            // Outside (0, 1), for example when stdev is not positive or not below maxSignal, the
            // value stays NaN and Log10 returns NaN.
            if (0 < ratio && ratio < 1)
            {
                theoreticalMinKd = -Math.Log(ratio) / tDissociation;
            }

            theoreticalMinKd = Math.Log10(theoreticalMinKd);

            return theoreticalMinKd;
        }

        protected double ComputeRegenerationResidual(double[] curve, SampleFlowPhase phase0, SampleFlowPhase phaseToCompute)
        {
            return ComputeRegenerationResidual(curve, phase0, phaseToCompute, out _, out _, out _);
        }

        /// <summary>
        /// Offsets are sample indices into curve and use integer division. Baseline is the middle
        /// third of the first T1 samples after phase0.T0. Peak is a window of (T3-T2)/4 samples
        /// that starts a quarter of the way from TPeak toward T2. The residual spans TFin to
        /// TReBase. Peak and residual are both measured from the baseline mean.
        /// </summary>
        protected double ComputeRegenerationResidual(double[] curve, SampleFlowPhase phase0, SampleFlowPhase phaseToCompute, out double baselineMean, out double baselineStdev, out double peak)
        {
            double regenerationResidualsArrived;

            // ベースラインは解離が始まってしばらくしたとき．
            (baselineMean, baselineStdev) = MathNet.Numerics.Statistics.Statistics.MeanStandardDeviation(curve.Skip((phase0.T0) + (phase0.T1) / 3).Take((phase0.T1) / 3));

            // 最大はperturbationが始まって少し経ったとき
            peak = MathNet.Numerics.Statistics.Statistics.Mean(curve.Skip((phaseToCompute.T0) + (3 * phaseToCompute.TPeak + phaseToCompute.T2) / 4).Take((phaseToCompute.T3 - phaseToCompute.T2) / 4)) - baselineMean;

            // 回復が完了してしばらくすぎたとき
            regenerationResidualsArrived = MathNet.Numerics.Statistics.Statistics.Mean(curve.Skip((phaseToCompute.T0) + (phaseToCompute.TFin)).Take(phaseToCompute.TReBase - phaseToCompute.TFin)) - baselineMean;

            // The result is the residual as a fraction of the peak, so 5 over 50 gives 0.1; a peak
            // at or below baseline yields NaN instead.
            if (peak > 0) return regenerationResidualsArrived / peak;
            return double.NaN;
        }
    }
}
