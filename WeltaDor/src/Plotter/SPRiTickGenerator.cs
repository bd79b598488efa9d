/*
 * Builds ScottPlot time-axis ticks where the coordinates are frame indices. GenerateTicks derives
 * a tick count from the axis pixel length and picks the smallest listed interval in seconds that
 * is wide enough. It converts that interval to frames through FPS and labels each position, and
 * Regenerate then keeps only the ticks inside the visible range.
 */
using System;
using System.Linq;
using ScottPlot;

namespace WeltaDor.Plotter
{
	public class SPRiTickGenerator : ITickGenerator
	{
		public Tick[] Ticks { get; set; } = new Tick[0];

		public int FPS { get; set; } = 8;

		public int MaxTickCount { get; set; } = 1000;

		public int MinTickPixelLength { get; set; } = 40;

		public void Regenerate(CoordinateRange range, Edge edge, PixelLength size, Paint paint, LabelStyle labelStyle)
		{
			// A fixed 12-pixel label length is passed, so with the default MinTickPixelLength of
			// 40 each tick gets 40 pixels.
			this.Ticks = (from x in this.GenerateTicks(range, edge, size, new PixelLength(12f), paint, labelStyle, 0)
			where range.Contains(x.Position)
			select x).ToArray<Tick>();
		}

		private Tick[] GenerateTicks(CoordinateRange range, Edge edge, PixelLength axisLength, PixelLength maxLabelLength, Paint paint, LabelStyle labelStyle, int depth = 0)
		{
			int tickCount = (int)(axisLength.Length / Math.Max(maxLabelLength.Length, MinTickPixelLength));
			tickCount = Math.Max(1, Math.Min(this.MaxTickCount, tickCount));
			double minFramesPerTick = range.Span / tickCount;
			// Example: 800 px gives 20 ticks, and a span of 4800 frames then needs more than 240
			// frames per tick; at FPS 8 the first cut point whose frame count exceeds 240 is 60,
			// so ticks fall every 480 frames.
			double tickFrameInterval = (from s in this.tickFrameCutPoints
			where s * FPS > minFramesPerTick
			select s).DefaultIfEmpty(this.tickFrameCutPoints.Max()).Min() * FPS;
			double[] tickPositions = (from s in Enumerable.Range((int)(range.Min / tickFrameInterval), (int)(range.Span / tickFrameInterval) + 1)
			select s * tickFrameInterval).ToArray<double>();
			string[] majorTickLabels = new string[tickPositions.Length];
			for (int i = 0; i < tickPositions.Length; i++)
			{
				int frame = (int)tickPositions[i];
				if (frame == 0)
				{
					majorTickLabels[i] = "0";
				}
				else
				{
					int seconds = frame / this.FPS;
					if (seconds % 3600 == 0)
					{
						majorTickLabels[i] = string.Format("{0}h", seconds / 3600);
					}
					else if (seconds % 60 == 0)
					{
						// Minutes are counted within the hour, so 5400 s prints 30'.
						majorTickLabels[i] = string.Format("{0}'", seconds / 60 % 60);
					}
					else if (frame % this.FPS == 0)
					{
						majorTickLabels[i] = string.Format("{0}″", seconds % 60);
					}
					else
					{
						majorTickLabels[i] = string.Format("{0}/{1}″", frame % this.FPS, this.FPS);
					}
				}
			}
			return tickPositions.Select((s, i) => Tick.Major(s, majorTickLabels[i])).ToArray<Tick>();
		}

		private double[] tickFrameCutPoints = new double[]
		{
			1.0,
			5.0,
			10.0,
			60.0,
			300.0,
			600.0,
			3600.0,
			7200.0,
			18000.0,
			360000.0
		};
	}
}
