/*
 * Locates circular spots in an image and moves each spot's stored position and radius onto the
 * circle found. AlignSpots crops around each expected spot, stretches its contrast and builds a
 * Canny edge map. It passes that map to the rectangle-based HoughDivision, which calls the
 * grid-based overload again and again, narrowing the center cell and the radius interval on each
 * pass. All HoughDivision variants vote the same way: every nonzero pixel votes for each candidate
 * center and radius bin that matches its distance, votes are damped by the fourth root of the
 * radius, and the strongest bin wins.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;

namespace WeltaDor.ImageProcessor
{
	public static class SpotAligner
	{
		/// <summary>
		/// MeanStdDev writes CV_64F results, so reading the first double gives the first channel's
		/// mean and deviation.
		/// </summary>
		private static unsafe ( double average, double deviation ) MatMeanStdev(this Mat img)
		{
			// Must Use Gray Image with CV_8UC1
			using (var average = new Mat())
			{
				using (var deviation = new Mat())
				{
					img.MeanStdDev(average, deviation);
					var avg = ((double*) average.DataStart)[0];
					var dev = ((double*) deviation.DataStart)[0];
					return (avg, dev);
				}
			}
		}
		private static Stack<Point> OutterContor( CommunityToolkit.HighPerformance.ReadOnlySpan2D<byte> data, bool[,] accessed,
			Stack<Point> searchQueue, int threshold)
		{
			var derived = new Stack<Point>();
			while(searchQueue.Count > 0)
			{
				var current = searchQueue.Pop();
				byte blackCount = 0, whiteCount = 0;
				if (data[current.Y, current.X] < threshold)
				{
					blackCount++;
				}
				else
				{
					whiteCount++;
				}
				if (data[current.Y - 1, current.X ] < threshold)
				{
					blackCount++;
				}
				else
				{
					whiteCount++;
				}
				if (data[current.Y + 1, current.X] < threshold)
				{
					blackCount++;
				}
				else
				{
					whiteCount++;
				}
				if (data[current.Y, current.X - 1] < threshold)
				{
					blackCount++;
				}
				else
				{
					whiteCount++;
				}
				if (data[current.Y, current.X + 1] < threshold)
				{
					blackCount++;
				}
				else
				{
					whiteCount++;
				}
			}
			return derived;
		}
		public static ( OpenCvSharp.Rect2d roughBoudingBox, int roughRadius )
			HoughDivision(CommunityToolkit.HighPerformance.Span2D<byte> image, OpenCvSharp.Rect2d divisionArea,
			int divisionNumber, int minRadius, int radiusStep, int stepNumber)
		{
			// divisionArea is in fractions of the image size. Example: image width 200,
			// divisionArea.Width 0.5 and divisionNumber 10 give divisionWidth 10 pixels, with the
			// first candidate column at Left*200+5.
			var houghAccumulator = new float[divisionNumber, divisionNumber, stepNumber];
			var divisionWidth = divisionArea.Width * image.Width / divisionNumber;
			var boundingLeft = divisionArea.Left * image.Width + divisionWidth / 2;
			var divisionheight = divisionArea.Height * image.Height / divisionNumber;
			var boundingTop = divisionArea.Top * image.Height + divisionheight / 2;
			for (var xx = 0; xx < image.Width; xx++)
			{
				for (var yy = 0; yy < image.Height; yy++)
				{
					if (image[yy, xx] == 0)
					{
						continue;
					}
					for (var x = 0; x < divisionNumber; x++)
					{
						for (var y = 0; y < divisionNumber; y++)
						{
							var dx = boundingLeft + divisionWidth * x - xx + .5d;
							var dy = boundingTop + divisionheight * y - yy + .5d;
							// Rounds the distance to the nearest bin. Example: minRadius 10,
							// radiusStep 2 and distance 14.6 give 2.3+0.5, so bin 2; distances
							// outside the range cast no vote.
							var radius = (int)((Math.Sqrt(dx * dx + dy * dy) - minRadius) / radiusStep + .5d);
							if (radius < 0 || radius >= stepNumber)
							{
								continue;
							}
							houghAccumulator[x, y, radius ] += 1;
						}
					}
				}
			}
			// Avoid big circle
			for (var r = 0; r < stepNumber; r++)
			{
				// Larger circles have more perimeter pixels to vote. Example: radius 16 divides
				// the votes by 2, radius 81 by 3.
				var division = (float)Math.Sqrt(Math.Sqrt(minRadius + r * radiusStep));
				for (var x = 0; x < divisionNumber; x++)
				{
					for (var y = 0; y < divisionNumber; y++)
					{
						houghAccumulator[x, y, r] /= division;
					}
				}
			}
			// Find Max Position
			var maxFilled = 0d;
			(int x, int y, int radiusStep) maxPasition = (0, 0, 0);
			// The strict comparison in r, x, y order keeps the first of tied cells; with no votes
			// the result stays at cell (0,0) and minRadius.
			for (var r = 0; r < stepNumber; r++)
			{
				float maxInStep = 0f;
				for (var x = 0; x < divisionNumber; x++)
				{
					for (var y = 0; y < divisionNumber; y++)
					{
						if (houghAccumulator[x, y, r] > maxFilled)
						{
							maxFilled = houghAccumulator[x, y, r];
							maxPasition = (x, y, r);
						}
						maxInStep = Math.Max(houghAccumulator[x, y, r], maxInStep);
					}
				}
			}
			return (new OpenCvSharp.Rect2d((boundingLeft
				+ maxPasition.x * divisionWidth - divisionWidth/2)/image.Width,
				(boundingTop + maxPasition.y * divisionheight - divisionheight/2)/image.Height,
				divisionWidth/image.Width, divisionheight/image.Height),
				maxPasition.radiusStep * radiusStep + minRadius);
		}

		/// <summary>
		/// Cell (x, y) spans xStep by yStep pixels from xStart+x*xStep, and its center is the
		/// candidate. Returns that cell, the lower and upper radius of the range the winning bin covers,
		/// and r2, the damped winning vote count divided by the cell area.
		/// </summary>
		public static (Rect roughBoudingBox, int find, int maxRadius, double r2) 
			HoughDivision(CommunityToolkit.HighPerformance.Span2D<byte> image, int xDivNumber, int xStart, int xStep, 
			int yDivNumber, int yStart, int yStep, int radiusDivNumber, int minRadius, int radiusStep)
		{
			var houghAccumulator = new float[xDivNumber, yDivNumber, radiusDivNumber];
			for (var xx = 0; xx < image.Width; xx++)
			{
				for (var yy = 0; yy < image.Height; yy++)
				{
					if (image[yy, xx] == 0)
					{
						continue;
					}
					for (var x = 0; x < xDivNumber; x++)
					{
						for (var y = 0; y < yDivNumber; y++)
						{
							var dx = xStart + xStep * (x + .5d) - xx;
							var dy = yStart + yStep * (y + .5d) - yy;
							var radius = (int)((Math.Sqrt(dx * dx + dy * dy) - minRadius) / radiusStep + .5d);
							if (radius < 0 || radius >= radiusDivNumber)
							{
								continue;
							}
							houghAccumulator[x, y, radius] += 1;
						}
					}
				}
			}
			// Avoid big circle
			for (var r = 0; r < radiusDivNumber; r++)
			{
				var division = (float)Math.Sqrt(Math.Sqrt(minRadius + r * radiusStep));
				for (var x = 0; x < xDivNumber; x++)
				{
					for (var y = 0; y < yDivNumber; y++)
					{
						houghAccumulator[x, y, r] /= division;
					}
				}
			}
			// Find Max Position
			var maxFilled = 0d;
			(int x, int y, int radiusStep) maxPasition = (0, 0, 0);
			for (var r = 0; r < radiusDivNumber; r++)
			{
				float maxInStep = 0f;
				for (var x = 0; x < xDivNumber; x++)
				{
					for (var y = 0; y < yDivNumber; y++)
					{
						if (houghAccumulator[x, y, r] > maxFilled)
						{
							maxFilled = houghAccumulator[x, y, r];
							maxPasition = (x, y, r);
						}
						maxInStep = Math.Max(houghAccumulator[x, y, r], maxInStep);
					}
				}
			}
			return (new OpenCvSharp.Rect(
				xStart + maxPasition.x * xStep, yStart + maxPasition.y * yStep, xStep, yStep),
				maxPasition.radiusStep * radiusStep + minRadius - radiusStep / 2,
				maxPasition.radiusStep * radiusStep + minRadius + (radiusStep + 1) / 2,
				maxFilled / (xStep * yStep));
		}
		/// <summary>
		/// Same search over a list of points, each point voting whatever the image content; no r2
		/// is returned.
		/// </summary>
		public static (Rect roughBoudingBox, int find, int maxRadius) 
			HoughDivision(IEnumerable<Point> contourPoints, 
			int xDivNumber, int xStart, int xStep, int yDivNumber, int yStart, int yStep, int radiusDivNumber, int minRadius, int radiusStep)
		{
			var houghAccumulator = new float[xDivNumber, yDivNumber, radiusDivNumber];
			foreach(var point in contourPoints)
			{
				for (var x = 0; x < xDivNumber; x++)
				{
					for (var y = 0; y < yDivNumber; y++)
					{
						var dx = xStart + xStep * (x + .5d) - point.X;
						var dy = yStart + yStep * (y + .5d) - point.Y;
						var radius = (int)((Math.Sqrt(dx * dx + dy * dy) - minRadius) / radiusStep + .5d);
						if (radius < 0 || radius >= radiusDivNumber)
						{
							continue;
						}
						houghAccumulator[x, y, radius] += 1;
					}
				}
			}
			// Avoid big circle
			for (var r = 0; r < radiusDivNumber; r++)
			{
				var division = (float)Math.Sqrt(Math.Sqrt(minRadius + r * radiusStep));
				for (var x = 0; x < xDivNumber; x++)
				{
					for (var y = 0; y < yDivNumber; y++)
					{
						houghAccumulator[x, y, r] /= division;
					}
				}
			}
			// Find Max Position
			var maxFilled = 0d;
			(int x, int y, int radiusStep) maxPasition = (0, 0, 0);
			for (var r = 0; r < radiusDivNumber; r++)
			{
				float maxInStep = 0f;
				for (var x = 0; x < xDivNumber; x++)
				{
					for (var y = 0; y < yDivNumber; y++)
					{
						if (houghAccumulator[x, y, r] > maxFilled)
						{
							maxFilled = houghAccumulator[x, y, r];
							maxPasition = (x, y, r);
						}
						maxInStep = Math.Max(houghAccumulator[x, y, r], maxInStep);
					}
				}
			}
			return (new OpenCvSharp.Rect(
				xStart + maxPasition.x * xStep, yStart + maxPasition.y * yStep, xStep, yStep),
				maxPasition.radiusStep * radiusStep + minRadius,
				(maxPasition.radiusStep + 1) * radiusStep + minRadius);
		}
		/// <summary>
		/// The radius starts at expectedRadius minus an eighth up to plus a sixteenth, e.g. 20
		/// gives 18 to 21. Each pass splits the rectangle and the radius interval into at most 16
		/// parts and keeps the winner. Passes stop once the rectangle is at most 1 by 1 and the
		/// interval at most 1; r2 stays NaN if no pass runs.
		/// </summary>
		public static (Point center, int radius, double r2) HoughDivision(CommunityToolkit.HighPerformance.Span2D<byte> data, Rect expectedCenter, int expectedRadius)
		{
			var minRadius = expectedRadius - expectedRadius/8;
			var maxRadius = Math.Max(expectedRadius + expectedRadius / 16, minRadius + 1);
			var r2 = double.NaN;
			var step = 16;
			while (expectedCenter.Width > 1 || expectedCenter.Height > 1 || maxRadius - minRadius > 1)
			{
				var radiusDivisionNumber = Math.Min(step, maxRadius - minRadius);
				// The step rounds up and the count is recomputed so that no more than 16 cells
				// cover the range. Example: width 40 gives step 3 and 14 cells spanning 42 pixels;
				// the next pass, at width 3, gets step 1.
				var radiusStep = (int)Math.Ceiling((double)(maxRadius - minRadius) / radiusDivisionNumber);
				radiusDivisionNumber = (int)Math.Ceiling((double)(maxRadius - minRadius) / radiusStep);
				var xDivisionNumber = Math.Min(step, expectedCenter.Width);
				var xStep = (int)Math.Ceiling((double)expectedCenter.Width / xDivisionNumber);
				xDivisionNumber = (int)Math.Ceiling((double)expectedCenter.Width / xStep);
				var yDivisionNumber = Math.Min(step, expectedCenter.Height);
				var yStep = (int)Math.Ceiling((double)expectedCenter.Height / yDivisionNumber);
				yDivisionNumber = (int)Math.Ceiling((double)expectedCenter.Height / yStep);
				var temp = HoughDivision(data, xDivisionNumber, expectedCenter.X, xStep, yDivisionNumber, expectedCenter.Y, yStep, radiusDivisionNumber, minRadius, radiusStep);
				expectedCenter = temp.roughBoudingBox;
				minRadius = temp.find;
				maxRadius = temp.maxRadius;
				r2 = temp.r2;
			}
			// The center is the final cell's top-left corner; the radius is the lower end of the
			// final interval.
			return (new Point(expectedCenter.X, expectedCenter.Y), minRadius, r2);
		}



		private static void ShowBig(this Mat img)
		{
			using (var big = new Mat())
			{
				Cv2.Resize(img, big, new OpenCvSharp.Size(256, 256), 0, 0, InterpolationFlags.Linear);
				Cv2.ImShow("ToShow", big);
				Cv2.WaitKey(0);
			}
		}
		/// <summary>
		/// Returns the number of spots moved; X and radius are fractions of image width, Y of image
		/// height. A spot stays unchanged if its crop leaves the image, is nearly flat, has an edge
		/// density out of range, or its best circle has r2 of 10 or less.
		/// </summary>
		public static unsafe int AlignSpots(Mat oriImage, IEnumerable<SampleSpot> spots)
		{
			using (var gray = oriImage.ExtractChannel(0))
			{
				var grayImage = new CommunityToolkit.HighPerformance.Span2D<byte>((void*)gray.DataStart, gray.Height, gray.Width, 0);
				var findCount = 0;
				foreach (var spot in spots)
				{
					// Exrract Rectangle
					double diameter = gray.Width * spot.RatioRadiusOrDefault * 2;
					double cx = gray.Width * spot.RatioPositionX;
					double cy = gray.Height * spot.RatioPositionY;
					Rect crop = default(Rect);
					Mat mat;
					double average, deviation;
					int left = (int)(cx - diameter), right = (int)(cx + diameter);
					int top = (int)(cy - diameter), bottom = (int)(cy + diameter);
					if (left >= 0 && right < gray.Width && top >= 0 && bottom < gray.Height)
					{
						crop = new Rect(left, top, right - left, bottom - top);
						mat = gray[crop];
					}
					else
					{
						continue;
					}
					using (mat)
					{
						(average, deviation) = mat.MatMeanStdev();
						if (deviation <= 4)
						{
							continue;
						}
						using (var grayMat = new Mat())
						{
							// Maps the mean to 128 and one deviation to 32 levels, so four
							// deviations saturate; crops with deviations of 4 or less were skipped
							// above as nearly uniform.
							mat.ConvertTo(grayMat, MatType.CV_8UC1, 32/deviation, 128 - average * 32/ deviation);
							using (var border = new Mat())
							{
								using (var xSobel = new Mat())
								{
									using (var ySobel = new Mat())
									{
										using (var xSobelMat = new Mat())
										{
											using (var ySobelMat = new Mat())
											{
												Cv2.Sobel(grayMat, xSobelMat, MatType.CV_16SC1, 1, 0, 7, 1, 0, BorderTypes.Replicate);
												Cv2.Sobel(grayMat, ySobelMat, MatType.CV_16SC1, 0, 1, 7, 1, 0, BorderTypes.Replicate);
												var division = grayMat.Width + grayMat.Height;
												Cv2.Canny(xSobelMat, ySobelMat, border, 2048, 8192, true);

												// border holds 0 or 255, so its mean is 255 times
												// the edge fraction, here divided by Width+Height.
												// Example: an 80 by 80 crop with a 126-pixel circle
												// edge scores about 5.0/160 = 0.031.
												var score = border.Mean().ToDouble() / division;
												// Too many edges: retry with the upper threshold
												// doubled so only strong edges remain.
												if(score > .2d)
												{
													Cv2.Canny(xSobelMat, ySobelMat, border, 2048, 16384, true);
													score = border.Mean().ToDouble() / division;
												}
												if (score < .4 && score > .001)
												{
													var grayBorder = new CommunityToolkit.HighPerformance.Span2D<byte>((void*)border.DataStart, border.Height, border.Width, 0);
													// Searches for centers in a window a quarter of the
													// crop wide around its middle, with an expected
													// radius of a quarter of the crop width, i.e. the
													// nominal spot radius. For an 80-pixel crop that is
													// a 20 by 20 window at (30,30) and radius 20.
													var expectPosition = new Point(border.Width / 2, border.Height / 2);
													var expectRadius = new Point(border.Width / 8, border.Height / 8);
													var expectRect = new Rect(
														expectPosition.X - expectRadius.X,
														expectPosition.Y - expectRadius.Y,
														expectRadius.X * 2, expectRadius.Y * 2);
													var maxRadius = border.Width / 4;
													var result = HoughDivision(grayBorder, expectRect, maxRadius);
													// Crop-relative results are shifted by the crop
													// origin and stored as fractions of the image.
													if(result.r2 > 10)
													{
														findCount++;
														spot.RatioRadius = (double)result.radius / gray.Width;
														spot.RatioPositionX = (double)(crop.Left + result.center.X) / gray.Width;
														spot.RatioPositionY = (double)(crop.Top + result.center.Y) / gray.Height;
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
				return findCount;
			}
		}
	}
}
