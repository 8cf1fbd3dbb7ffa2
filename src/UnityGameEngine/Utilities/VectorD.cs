using UnityEngine;
using System;

namespace UnityGameEngine.Utilities {
    /// <summary>
    /// Double-precision 2D vector. Converting to Vector2 narrows each component to float.
    /// </summary>
    public struct VectorD {
        public double x;
        public double y;

        public VectorD(double x, double y) {
            this.x = x;
            this.y = y;
        }

        public double Length {
             get{
                return System.Math.Sqrt(x * x + y * y);
            }
        }

        public double LengthSqr {
            get {
                return x * x + y * y;
            }
        }
        /// <summary>
        /// Returns true if this vector is identical to the argument.
        /// </summary>
        public bool Equals(VectorD b) {
            return x == b.x && y == b.y;
        }

        /// <summary>
        /// Returns true if this vector is within err distance of the argument.
        /// </summary>
        public bool Equals(VectorD b, double err) {
            // The test is strictly less than, so an err of zero never matches, even for identical
            // vectors.
            return (this - b).Length < err;
        }

        /// <summary>
        /// Normalize this vector.
        /// </summary>
        public void Normalize() {
            // Vectors of length 1E-06 or less are left unchanged, which avoids dividing by a
            // near-zero length.
            if (Length > 1E-06) {
                double multConst = Length;
                x /= multConst;
                y /= multConst;
            }
        }

        /// <summary>
        /// Returns this vector with a magnitude of 1.
        /// </summary>
        public VectorD Normalized() {
            VectorD result;

            // Same threshold as Normalize. A near-zero vector comes back as it was, not with
            // length 1.
            if (Length > 1E-06) {
                result.x = x / Length;
                result.y = y / Length;
            }
            else {
                result.x = x;
                result.y = y;
            }

            return result;
        }

        /// <summary>
        /// Converts to Vector2
        /// </summary>
        public static implicit operator Vector2(VectorD v) {
            // Doubles beyond float precision or range lose detail here.
            return new Vector2((float)v.x, (float)v.y);
        }

        /// <summary>
        /// Converts from Vector2
        /// </summary>
        public static implicit operator VectorD(Vector2 v) {
            return new VectorD(v.x, v.y);
        }

        /// <summary>
        /// Returns a + b.
        /// </summary>
        public static VectorD operator +(VectorD a, VectorD b) {
            VectorD result;

            result.x = a.x + b.x;
            result.y = a.y + b.y;

            return result;
        }

        /// <summary>
        /// Returns a - b.
        /// </summary>
        public static VectorD operator -(VectorD a, VectorD b) {
            VectorD result;

            result.x = a.x - b.x;
            result.y = a.y - b.y;

            return result;
        }

        /// <summary>
        /// Unary negation flips both components.
        /// </summary>
        public static VectorD operator -(VectorD a) {
            VectorD result;

            result.x = -a.x;
            result.y = -a.y;

            return result;
        }

        /// <summary>
        /// Multiplies v by s.
        /// </summary>
        public static VectorD operator *(VectorD v, double s) {
            VectorD result;

            result.x = v.x * s;
            result.y = v.y * s;

            return result;
        }

        /// <summary>
        /// Multiplies v by s.
        /// </summary>
        public static VectorD operator *(double s, VectorD v) {
            VectorD result;

            result.x = v.x * s;
            result.y = v.y * s;

            return result;
        }

        /// <summary>
        /// Divides v by s.
        /// </summary>
        public static VectorD operator /(VectorD v, double s) {
            VectorD result;

            result.x = v.x / s;
            result.y = v.y / s;

            return result;
        }

        /// <summary>
        /// Returns the scalar product of a and b.
        /// </summary>
        public static double operator *(VectorD a, VectorD b) {
            // Dot product, not a component-wise multiply. (1,2)*(3,4) = 3 + 8 = 11.
            return a.x * b.x + a.y * b.y;
        }

        /// <summary>
        /// Returns a vector perpendicular to this one. Rotated to the LEFT
        /// </summary>
        public VectorD PerpLeft() {
            // Returns (y, -x). For example, (1, 0) gives (0, -1).
            VectorD result;

            result.x = y;
            result.y = -x;

            return result;
        }

        /// <summary>
        /// Returns (-y, x), the opposite of PerpLeft. For example, (1, 0) gives (0, 1).
        /// </summary>
        public VectorD PerpRight() {
            VectorD result;

            result.x = -y;
            result.y = x;

            return result;
        }
    }
}
