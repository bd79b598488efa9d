/*
 * Smooths a sampled curve in place over several scales. At each scale, points a growing spacing
 * apart are averaged. A point that lies closer to that average than a threshold taken from the
 * given standard deviation is pulled onto it, while larger jumps are kept. Each method returns its
 * input array.
 */
using System;

namespace WeltaDor;

public static class 哈尔工具
{
	private const int TimeFacotr = 8;

	public static float[] 独立哈尔小波变换(ref float[] 原始数据, float 标准差, int FPS = 8)
	{
		// source is the input array itself, so each level works on the previous level's output.
		float[] source = 原始数据;
		float[] smoothed = new float[原始数据.Length];
		int step = 1;
		int level = 0;
		while (step <= TimeFacotr * FPS)
		{
			if (step > 原始数据.Length)
			{
				break;
			}
			for (int i = 0; i < step; i++)
			{
				smoothed[i] = source[i];
			}
			for (int j = step; j < 原始数据.Length; j++)
			{
				smoothed[j] = (source[j] + source[j - step]) / 2f;
			}
			float threshold = 标准差 / (level + 1);
			for (int k = step; k < 原始数据.Length; k++)
			{
				float detail = source[k] - smoothed[k];
				if (Math.Abs(detail) < threshold)
				{
					// This sets the point to the pair mean: 10 then 12 at step 1 give mean 11 and
					// detail 1, so 12 becomes 11.
					原始数据[k] -= detail;
				}
			}
			step *= 2;
			level++;
		}
		return 原始数据;
	}

	public static float[] 三段类哈尔变换(ref float[] 返回数据, float 标准差, float FPS)
	{
		float[] source = 返回数据;
		float[] smoothed = new float[返回数据.Length];
		int step = 1;
		int level = 0;
		while (step <= TimeFacotr * FPS)
		{
			if (step > 返回数据.Length)
			{
				break;
			}
			int innerEnd = 返回数据.Length - step;
			for (int i = 0; i < step; i++)
			{
				smoothed[i] = source[i];
			}
			for (int j = step; j < innerEnd; j++)
			{
				smoothed[j] = (source[j] + source[j - step] + source[j + step]) / 3f;
			}
			for (int l = innerEnd; l < 返回数据.Length; l++)
			{
				smoothed[l] = source[l];
			}
			// Each level divides the threshold by a further 2^(2/3), so level 3 uses a quarter of
			// the standard deviation.
			double threshold = 标准差 / Math.Pow(2.0, 2.0 * level / 3.0);
			for (int m = step; m < 返回数据.Length; m++)
			{
				float detail = source[m] - smoothed[m];
				if (Math.Abs(detail) < threshold)
				{
					// The cosine tapers the pull: a detail near zero is removed fully, a detail at
					// half the threshold loses about 71 percent, and a detail near the threshold
					// barely moves.
					返回数据[m] -= detail * (float)Math.Cos((double)detail * 0.5 * Math.PI / threshold);
				}
			}
			step *= 3;
			level++;
		}
		return 返回数据;
	}

	public static double[] 三段类哈尔变换(ref double[] 返回数据, double 标准差, float FPS)
	{
		double[] source = 返回数据;
		double[] smoothed = new double[返回数据.Length];
		int step = 1;
		int level = 0;
		while (step <= TimeFacotr * FPS)
		{
			if (step > 返回数据.Length)
			{
				break;
			}
			int innerEnd = 返回数据.Length - step;
			for (int i = 0; i < step; i++)
			{
				smoothed[i] = source[i];
			}
			for (int j = step; j < innerEnd; j++)
			{
				smoothed[j] = (source[j] + source[j - step] + source[j + step]) / 3.0;
			}
			for (int l = innerEnd; l < 返回数据.Length; l++)
			{
				smoothed[l] = source[l];
			}
			double threshold = 标准差 / Math.Pow(2.0, 2.0 * level / 3.0);
			for (int m = step; m < 返回数据.Length; m++)
			{
				double detail = source[m] - smoothed[m];
				if (Math.Abs(detail) < threshold)
				{
					返回数据[m] -= detail * (double)((float)Math.Cos(detail * 0.5 * Math.PI / threshold));
				}
			}
			step *= 3;
			level++;
		}
		return 返回数据;
	}
}
