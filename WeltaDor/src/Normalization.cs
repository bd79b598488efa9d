/*
 * Turns measured response changes into a conversion index against expected responses, and computes
 * the population standard deviation of a whole curve or part of one.
 */
using System;

namespace WeltaDor;

public static class Normalization
{
	public static float ConversionIndex(float concMgMl, float deltaAU, float RUperMgMl = 113f)
	{
		return concMgMl * RUperMgMl / deltaAU;
	}

	/// <summary>
	/// Returns the slope k of an orthogonal least-squares fit of expected = k·delta through the
	/// origin. For one pair it reduces to expected/delta: 1 mg/ml at 113 RU per mg/ml with delta
	/// 226 gives 0.5.
	/// </summary>
	public static float ConversionIndex(float[] concMgMls, float[] deltaAUs, float RUperMgMl = 113f)
	{
		float diffSum = 0f;
		float crossSum = 0f;
		for (int i = 0; i < concMgMls.Length; i++)
		{
			float expected = concMgMls[i] * RUperMgMl;
			diffSum += (expected + deltaAUs[i]) * (expected - deltaAUs[i]);
			crossSum += expected * deltaAUs[i];
		}
		float root = (float)Math.Sqrt(diffSum * diffSum + 4f * crossSum * crossSum);
		return 2f * crossSum / (root - diffSum);
	}

	public static float NoiseDetermination(float[] glycerolResponse)
	{
		float sumSquares = 0f;
		float sum = 0f;
		foreach (float value in glycerolResponse)
		{
			sum += value;
			sumSquares += value * value;
		}
		return (float)Math.Sqrt(sumSquares / glycerolResponse.Length - sum * sum / (glycerolResponse.Length * (float)glycerolResponse.Length));
	}

	/// <summary>
	/// Uses the half-open range [start, end), where end -1 means the array length, and returns
	/// sqrt(mean of squares minus squared mean).
	/// </summary>
	public static double StDev(double[] curve, long start = 0L, long end = -1L)
	{
		if (end == -1)
		{
			end = curve.Length;
		}
		double sumSquares = 0.0;
		double sum = 0.0;
		for (long i = start; i < end; i++)
		{
			sum += curve[i];
			sumSquares += curve[i] * curve[i];
		}
		long count = end - start;
		return Math.Sqrt(sumSquares / count - sum * sum / (count * (double)count));
	}
}
