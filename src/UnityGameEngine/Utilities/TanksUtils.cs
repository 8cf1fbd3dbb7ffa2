/*
 * Collects static helpers for hex formatting, colour unpacking, angle conversion, rounding,
 * quadratic roots, byte loading and Catmull-Rom curves. SplineEvaluate and SplineEvaluateDeriv
 * evaluate one segment as a cubic Hermite curve through p2 and p3, with tangents taken from the
 * neighbouring points, and the other curve helpers build on them. FollowSingleCurve measures
 * distance along one segment by stepping t, and FollowCurve chains it across the segments of a
 * point list. GetCatmullRom samples a segment into a caller's list and can add normals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace UnityGameEngine.Utilities
{
	public class TanksUtils
	{
		public static uint GradientTop = 736768u;

		public static uint GradientBot = 3957504u;

		/// <summary>
		/// Each byte becomes two uppercase digits, high nibble first, so 0x3C gives 3C; an empty
		/// array gives an empty string.
		/// </summary>
		public static string HexFromBytes(byte[] bytes)
		{
			string hex = string.Empty;
			for (int i = 0; i < bytes.Length; i++)
			{
				byte highNibble = (byte)((bytes[i] & 240) >> 4);
				byte lowNibble = (byte)(bytes[i] & 15);
				hex += TanksUtils.hexValues[highNibble];
				hex += TanksUtils.hexValues[lowNibble];
			}
			return hex;
		}

		public static string DtoH(double i)
		{
			// Bytes come in BitConverter's machine order, so the text depends on the platform's
			// endianness.
			return TanksUtils.HexFromBytes(BitConverter.GetBytes(i));
		}

		public static Color ColorFromHex(uint hex)
		{
			// Reads 0xAARRGGBB with alpha in the top byte: 0x80FF0000 gives red 1, green 0, blue 0
			// and alpha about 0.502, and a value with an empty top byte is fully transparent.
			return new Color((float)(hex >> 16 & 255u) / 255f, (float)(hex >> 8 & 255u) / 255f, (float)(hex >> 0 & 255u) / 255f, (float)(hex >> 24 & 255u) / 255f);
		}

		public static double R2D(double radians)
		{
			return radians * 180.0 / Math.PI;
		}

		public static byte[] LoadOrStreamBytes(string path)
		{
			// A file under StreamingAssets wins; otherwise the path is loaded as a TextAsset from
			// Resources, and if that is absent too, reading .bytes from the null result throws.
			if (File.Exists(Application.dataPath + "/StreamingAssets/" + path))
			{
				return File.ReadAllBytes(Application.dataPath + "/StreamingAssets/" + path);
			}
			return (Resources.Load(path, typeof(TextAsset)) as TextAsset).bytes;
		}

		public static double Round(double a)
		{
			// Exact halves round up, so 2.5 gives 3 and -2.5 gives -2; every other value goes to
			// Math.Round.
			if (Math.Abs(a - Math.Truncate(a)) == 0.5)
			{
				return Math.Ceiling(a);
			}
			return Math.Round(a);
		}

		public static double D2R(double degrees)
		{
			return degrees * Math.PI / 180.0;
		}

		/// <summary>
		/// Walks |offset| along a Catmull-Rom path, forward when offset &gt;= 0. It starts at t =
		/// 0.5 of the segment that uses points[segment..segment+3] and returns a position and its
		/// derivative. Past either end it returns the end control point and the outer segment's
		/// derivative there (t = 0 at the start, t = 1 at the end).
		/// </summary>
		public static RefPair<VectorD, VectorD> FollowCurve(List<VectorD> points, int segment, double offset)
		{
			double travelled = 0.0;
			bool forward = offset >= 0.0;
			double? startT = new double?(0.5);
			int count = points.Count;
			if (offset == 0.0)
			{
				return new RefPair<VectorD, VectorD>(TanksUtils.SplineEvaluate(points[segment], points[segment + 1], points[segment + 2], points[segment + 3], 0.5, null, null), TanksUtils.SplineEvaluateDeriv(points[segment], points[segment + 1], points[segment + 2], points[segment + 3], 0.5, null, null));
			}
			while (travelled < Math.Abs(offset))
			{
				// Segment i uses points[i..i+3], so valid indices run from 0 to count-4; walking
				// off either end stops at the end control point.
				if (segment < 0)
				{
					return new RefPair<VectorD, VectorD>(points[1], TanksUtils.SplineEvaluateDeriv(points[0], points[1], points[2], points[3], 0.0, null, null));
				}
				if (segment >= count - 3)
				{
					return new RefPair<VectorD, VectorD>(points[count - 2], TanksUtils.SplineEvaluateDeriv(points[count - 4], points[count - 3], points[count - 2], points[count - 1], 1.0, null, null));
				}
				// Only the first segment starts mid-way. startT is then cleared, so later segments
				// start from the end they are entered at: 0 going forward and 1 going back.
				Pair<double?, double?> segmentResult = TanksUtils.FollowSingleCurve(points[segment], points[segment + 1], points[segment + 2], points[segment + 3], Math.Abs(offset) - travelled, 0.01, startT, forward);
				startT = null;
				if (segmentResult.First == null)
				{
					// The whole segment was shorter than the distance left, so its measured length
					// is added and the walk moves to the next segment.
					segment += ((offset >= 0.0) ? 1 : -1);
					travelled += Math.Abs(segmentResult.Second.Value);
				}
				else
				{
					VectorD position = TanksUtils.SplineEvaluate(points[segment], points[segment + 1], points[segment + 2], points[segment + 3], segmentResult.First.Value, null, null);
					return new RefPair<VectorD, VectorD>(position, TanksUtils.SplineEvaluateDeriv(points[segment], points[segment + 1], points[segment + 2], points[segment + 3], segmentResult.First.Value, null, null));
				}
			}
			// Reached when a segment's measured length exactly equals the distance that was left,
			// and then the result is null.
			return null;
		}

		public static Pair<double?, double?> FollowSingleCurve(VectorD p1, VectorD p2, VectorD p3, VectorD p4, double dist, double interval = 0.01, double? startT = null, bool forward = true)
		{
			double t;
			if (startT != null)
			{
				t = startT.Value;
			}
			else
			{
				t = (forward ? 0.0 : 1.0);
			}
			// The tangents are fixed for the segment, so they are computed once instead of at
			// every sample.
			VectorD tangent1 = (p3 - p1) * 0.5;
			VectorD tangent2 = (p4 - p2) * 0.5;
			VectorD previousPoint = TanksUtils.SplineEvaluate(p1, p2, p3, p4, t, new VectorD?(tangent1), new VectorD?(tangent2));
			double length = 0.0;
			for (;;)
			{
				// Each step moves t by interval, clamped to 0..1, and adds the straight distance
				// between samples, which never exceeds the true arc length.
				t += interval * (double)(forward ? 1 : -1);
				t = Math.Min(Math.Max(t, 0.0), 1.0);
				VectorD point = TanksUtils.SplineEvaluate(p1, p2, p3, p4, t, new VectorD?(tangent1), new VectorD?(tangent2));
				length += (previousPoint - point).Length;
				previousPoint = point;
				// Returns the first t whose accumulated length exceeds dist, so the result can
				// overshoot by up to one step; reaching either end first returns null with the
				// length covered. From startT 0.5 with interval 0.01, at most 50 steps are taken.
				if (length > dist)
				{
					return new Pair<double?, double?>(new double?(t), new double?(length));
				}
				if (t >= 1.0)
				{
					break;
				}
				if (t <= 0.0)
				{
					break;
				}
			}
			return new Pair<double?, double?>(null, new double?(length));
		}

		public static VectorD SplineEvaluateDeriv(VectorD p1, VectorD p2, VectorD p3, VectorD p4, double t)
		{
			return TanksUtils.SplineEvaluateDeriv(p1, p2, p3, p4, t, null, null);
		}

		public static VectorD SplineEvaluateDeriv(VectorD p1, VectorD p2, VectorD p3, VectorD p4, double t, VectorD? tangent1, VectorD? tangent2)
		{
			if (tangent1 == null)
			{
				tangent1 = new VectorD?((p3 - p1) * 0.5);
			}
			if (tangent2 == null)
			{
				tangent2 = new VectorD?((p4 - p2) * 0.5);
			}
			// Derivative of the Hermite basis: at t = 0 it equals tangent1, and at t = 1 it equals
			// tangent2.
			return (6.0 * t * t - 6.0 * t) * p2 + (3.0 * t * t - 4.0 * t + 1.0) * tangent1.Value + (-6.0 * t * t + 6.0 * t) * p3 + (3.0 * t * t - 2.0 * t) * tangent2.Value;
		}

		public static VectorD SplineEvaluate(VectorD p1, VectorD p2, VectorD p3, VectorD p4, double t)
		{
			return TanksUtils.SplineEvaluate(p1, p2, p3, p4, t, null, null);
		}

		public static VectorD SplineEvaluate(VectorD p1, VectorD p2, VectorD p3, VectorD p4, double t, VectorD? tangent1, VectorD? tangent2)
		{
			if (tangent1 == null)
			{
				tangent1 = new VectorD?((p3 - p1) * 0.5);
			}
			if (tangent2 == null)
			{
				tangent2 = new VectorD?((p4 - p2) * 0.5);
			}
			// Hermite form with Catmull-Rom tangents: t = 0 gives p2 and t = 1 gives p3, so p1 and
			// p4 only shape the tangents.
			return (2.0 * t * t * t - 3.0 * t * t + 1.0) * p2 + (t * t * t - 2.0 * t * t + t) * tangent1.Value + (-2.0 * t * t * t + 3.0 * t * t) * p3 + (t * t * t - t * t) * tangent2.Value;
		}

		public static void GetCatmullRom(VectorD p1, VectorD p2, VectorD p3, VectorD p4, List<VectorD> points, int? useSegments = null, List<VectorD> normals = null)
		{
			VectorD tangent1 = (p3 - p1) * 0.5;
			VectorD tangent2 = (p4 - p2) * 0.5;
			// Samples t from 1/n up to 1 and skips t = 0, so joining consecutive segments does not
			// repeat the shared point. 10 segments give t = 0.1, 0.2, ..., 1.0, and zero or fewer
			// add nothing.
			int segments = (useSegments == null) ? 10 : useSegments.Value;
			for (int i = 0; i < segments; i++)
			{
				double t = (double)(i + 1) * (1.0 / (double)segments);
				points.Add(TanksUtils.SplineEvaluate(p1, p2, p3, p4, t, new VectorD?(tangent1), new VectorD?(tangent2)));
				if (normals != null)
				{
					normals.Add(TanksUtils.SplineEvaluateDeriv(p1, p2, p3, p4, t, new VectorD?(tangent1), new VectorD?(tangent2)).Normalized().PerpLeft());
				}
			}
		}

		public static RefPair<double, double> SolveQuad(double a, double b, double c)
		{
			// A negative discriminant gives null; otherwise First uses +sqrt. For a = 1, b = -3, c
			// = 2 the discriminant is 1 and the roots are 2 and 1. With a = 0 the double division
			// gives infinity or NaN rather than an exception.
			if (b * b - 4.0 * a * c < 0.0)
			{
				return null;
			}
			double first = (-b + Math.Sqrt(b * b - 4.0 * a * c)) / (2.0 * a);
			double second = (-b - Math.Sqrt(b * b - 4.0 * a * c)) / (2.0 * a);
			return new RefPair<double, double>(first, second);
		}

		/// <summary>
		/// Indexed by a nibble from 0 to 15 in HexFromBytes.
		/// </summary>
		public static char[] hexValues = "0123456789ABCDEF".ToCharArray();
	}
}
