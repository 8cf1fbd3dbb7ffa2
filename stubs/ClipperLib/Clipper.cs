// Stands for the Clipper polygon library (namespace ClipperLib): offsetting and cleaning of integer
// polygons, handed on to the Clipper2 package.
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace ClipperLib
{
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

    public enum JoinType { jtRound }

    public enum EndType { etClosedPolygon }

    /// <summary>
    /// Grows or shrinks closed polygons by a distance, with rounded corners.
    /// </summary>
    public class ClipperOffset
    {
        private readonly Clipper2Lib.ClipperOffset offset;

        public ClipperOffset(double miterLimit, double arcTolerance)
        {
            offset = new Clipper2Lib.ClipperOffset(miterLimit, arcTolerance, false, false);
        }

        public void Clear()
        {
            offset.Clear();
        }

        public void AddPath(List<IntPoint> path, JoinType joinType, EndType endType)
        {
            offset.AddPath(ToPath(path), Clipper2Lib.JoinType.Round, Clipper2Lib.EndType.Polygon);
        }

        public void Execute(ref List<List<IntPoint>> solution, double delta)
        {
            var result = new Paths64();
            offset.Execute(delta, result);
            solution = result.Select(FromPath).ToList();
        }

        internal static Path64 ToPath(List<IntPoint> path)
        {
            return new Path64(path.Select(p => new Point64(p.X, p.Y)));
        }

        internal static List<IntPoint> FromPath(Path64 path)
        {
            return path.Select(p => new IntPoint(p.X, p.Y)).ToList();
        }
    }

    public static class Clipper
    {
        /// <summary>
        /// Drops the vertices of a closed polygon that lie within distance of the line through
        /// their neighbours (near duplicates and near-collinear points).
        /// </summary>
        public static List<IntPoint> CleanPolygon(List<IntPoint> poly, double distance)
        {
            return ClipperOffset.FromPath(Clipper2Lib.Clipper.SimplifyPath(ClipperOffset.ToPath(poly), distance, true));
        }
    }
}
