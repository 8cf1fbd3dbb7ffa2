/*
 * Gives the base class Vector3 interpolation through static V3Lerp, which can be called without an
 * instance. A percent outside 0 to 1 extrapolates: 2 gives a+2(b−a).
 */
using UnityEngine;

namespace UnityGameEngine.Utilities
{
    public class Vector3LerpSet : LerpSet<Vector3>
    {
        public Vector3LerpSet() : base()
        {
        }

        public static Vector3 V3Lerp(Vector3 a, Vector3 b, float percent) {
            Vector3 c = b - a; // Vector from a to b
            return a + (c * percent);
        }

        protected override Vector3 Lerp(Vector3 a, Vector3 b, float percent) {
            return V3Lerp(a, b, percent);
        }
    }
}
