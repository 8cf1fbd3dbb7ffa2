/*
 * Gives the base class unclamped linear interpolation of Vector2: a=(0,0), b=(4,2) and percent 0.5
 * give (2,1).
 */
using UnityEngine;

namespace UnityGameEngine.Utilities
{
    public class Vector2LerpSet : LerpSet<Vector2>
    {
        public Vector2LerpSet()
            : base()
        {
        }

        protected override Vector2 Lerp(Vector2 a, Vector2 b, float percent) {
            Vector2 c = b - a; // Vector from a to b
            return a + (c * percent);
        }
    }
}
