/*
 * Static numeric helpers: clamp and round, round to a 1-2-5 step scale, and step to the next
 * multiple of a given size.
 */
using System;
using System.Linq;

namespace Megatester.Common
{
	class M
	{
		public static double BoundRound(double x, double min, double max, int p)
		{
			return Math.Round(Math.Min(Math.Max(x, min), max), p);
		}

		/// <summary>
		/// For positive x, 37 gives 50 and 123 gives 200; a mantissa of exactly 2 also moves up, so
		/// 20 gives 50.
		/// </summary>
		public static double HumRoundUp(double x)
		{
			double o = Math.Pow(10, Math.Floor(Math.Log10(x)));
			double v = x / o;

			if (v < 2) { v = 2; }
			else if (v < 5) { v = 5; }
			else { v = 10; }

			return v * o;
		}

		public static double HumRoundDown(double x)
		{
			double o = Math.Pow(10, Math.Floor(Math.Log10(x)));
			double v = x / o;

			if (v > 5) { v = 5; }
			else if (v > 2) { v = 2; }
			else if (v > 1) { v = 1; }
			else { v = 0.5; }

			return v * o;
		}

		/// <summary>
		/// With v 7 and s 5 the result is 10; an exact multiple still advances, so 10 gives 15.
		/// </summary>
		public static double IncRound(double v, double s)
		{
			return (Math.Floor(v / s) * s) + s;
		}

		public static double DecRound(double v, double s)
		{
			return (Math.Ceiling(v / s) * s) - s;
		}
	}
}
