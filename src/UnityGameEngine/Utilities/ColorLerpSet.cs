/*
 * Blends two colors for the lerp set by interpolating only their red, green and blue channels as a
 * vector.
 */
using UnityEngine;

namespace UnityGameEngine.Utilities
{
    public class ColorLerpSet : LerpSet<Color>
    {
        public ColorLerpSet() : base() { }

        protected override Color Lerp(Color a, Color b, float percent)
        {
            var v = Vector3LerpSet.V3Lerp(new Vector3(a.r, a.g, a.b), new Vector3(b.r, b.g, b.b), percent);
            // The three-argument Color constructor sets alpha to 1, so the inputs' alpha never
            // reaches the result.
            return new Color(v.x, v.y, v.z);
        }
    }
}
