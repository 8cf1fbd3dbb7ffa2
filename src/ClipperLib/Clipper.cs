using System;
using System.Collections.Generic;

namespace ClipperLib
{
	/// <summary>
	/// A point on the integer grid the offset works on; callers scale their coordinates up first.
	/// </summary>
	public struct IntPoint
	{
		public long X;
		public long Y;

		public IntPoint(long x, long y)
		{
			X = x;
			Y = y;
		}
	}

	public enum JoinType { jtSquare, jtRound, jtMiter }

	public enum EndType { etClosedPolygon }

	public static class Clipper
	{
		/// <summary>
		/// Drops every point closer than distance to the last point kept (the last point is also
		/// checked against the first).
		/// </summary>
		public static List<IntPoint> CleanPolygon(List<IntPoint> path, double distance)
		{
			var result = new List<IntPoint>();
			double limit = distance * distance;
			foreach (IntPoint p in path)
			{
				if (result.Count == 0 || DistanceSquared(p, result[result.Count - 1]) >= limit)
					result.Add(p);
			}
			while (result.Count > 1 && DistanceSquared(result[0], result[result.Count - 1]) < limit)
				result.RemoveAt(result.Count - 1);
			return result;
		}

		private static double DistanceSquared(IntPoint a, IntPoint b)
		{
			double dx = a.X - b.X, dy = a.Y - b.Y;
			return dx * dx + dy * dy;
		}
	}

	/// <summary>
	/// Grows closed polygons by a distance (a negative one shrinks them), whatever their winding.
	/// Each edge moves out along its normal; outer corners are joined by an arc (round), a point at
	/// miterLimit times the distance at most (miter) or a cut corner (square), inner corners by
	/// the meeting point of the two moved edges. One result polygon per path; self-overlaps of
	/// deep inner corners are not removed.
	/// </summary>
	public class ClipperOffset
	{
		private readonly double miterLimit;
		private readonly double arcTolerance;
		private readonly List<List<IntPoint>> paths = new List<List<IntPoint>>();
		private readonly List<JoinType> joins = new List<JoinType>();

		public ClipperOffset(double miterLimit = 2, double arcTolerance = 0.25)
		{
			this.miterLimit = miterLimit;
			this.arcTolerance = arcTolerance;
		}

		public void Clear()
		{
			paths.Clear();
			joins.Clear();
		}

		public void AddPath(List<IntPoint> path, JoinType joinType, EndType endType)
		{
			paths.Add(Clipper.CleanPolygon(path, 1));
			joins.Add(joinType);
		}

		public void Execute(ref List<List<IntPoint>> solution, double delta)
		{
			solution.Clear();
			for (int i = 0; i < paths.Count; i++)
			{
				if (paths[i].Count >= 3)
					solution.Add(Offset(paths[i], joins[i], delta));
			}
		}

		private List<IntPoint> Offset(List<IntPoint> path, JoinType join, double delta)
		{
			int n = path.Count;
			double area = 0;
			for (int i = 0; i < n; i++)
			{
				IntPoint a = path[i], b = path[(i + 1) % n];
				area += (double)a.X * b.Y - (double)b.X * a.Y;
			}
			// Normals point right of each edge: outward for a counter-clockwise path.
			double side = area > 0 ? delta : -delta;
			var normals = new double[n, 2];
			for (int i = 0; i < n; i++)
			{
				IntPoint a = path[i], b = path[(i + 1) % n];
				double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
				normals[i, 0] = dy / len;
				normals[i, 1] = -dx / len;
			}
			double r = Math.Abs(delta);
			double stepAngle = r > arcTolerance ? 2 * Math.Acos(1 - arcTolerance / r) : Math.PI / 4;
			var result = new List<IntPoint>();
			for (int i = 0; i < n; i++)
			{
				int prev = (i + n - 1) % n;
				double px = path[i].X, py = path[i].Y;
				double ax = normals[prev, 0], ay = normals[prev, 1], bx = normals[i, 0], by = normals[i, 1];
				double cross = ax * by - ay * bx, dot = ax * bx + ay * by;
				// The corner bulges out when the path turns towards the side it is moved away from.
				bool outer = cross * side > 0;
				if (!outer || Math.Abs(cross) < 1e-9 && dot > 0)
				{
					// Moved edges meet at distance side / cos(half the turn) along the mean normal.
					double k = side / (1 + dot);
					Add(result, px + (ax + bx) * k, py + (ay + by) * k);
				}
				else if (join == JoinType.jtRound)
				{
					double start = Math.Atan2(ay, ax), turn = Math.Atan2(cross, dot);
					int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(turn) / stepAngle));
					for (int s = 0; s <= steps; s++)
					{
						double angle = start + turn * s / steps;
						Add(result, px + Math.Cos(angle) * side, py + Math.Sin(angle) * side);
					}
				}
				else if (join == JoinType.jtMiter && 1 + dot >= 2 / (miterLimit * miterLimit))
				{
					double k = side / (1 + dot);
					Add(result, px + (ax + bx) * k, py + (ay + by) * k);
				}
				else
				{
					Add(result, px + ax * side, py + ay * side);
					Add(result, px + bx * side, py + by * side);
				}
			}
			return result;
		}

		private static void Add(List<IntPoint> result, double x, double y)
		{
			result.Add(new IntPoint((long)Math.Round(x), (long)Math.Round(y)));
		}
	}
}
