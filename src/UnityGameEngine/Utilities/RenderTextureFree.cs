/*
 * Copies screen pixels into a new Texture2D; by default it copies the whole screen.
 */
using UnityEngine;

namespace UnityGameEngine.Utilities
{
    public class RenderTextureFree
    {
        static Texture2D tex2D;
        static Texture tex;

        public static Texture Capture()
        {
            return Capture(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
        }

        public static Texture Capture(Rect captureZone, int destX, int destY)
        {
            // Each call makes a new texture, sized to hold the zone shifted by (destX, destY), and
            // the caller owns it.
            var tex = new Texture2D(Mathf.RoundToInt(captureZone.width) + destX,
                Mathf.RoundToInt(captureZone.height) + destY, TextureFormat.RGB24, false);
            tex.ReadPixels(captureZone, destX, destY);
            // Uploads the pixels and drops the CPU-side copy, so the texture can no longer be read
            // back.
            tex.Apply(false, true);
            return tex;
        }
    }
}
