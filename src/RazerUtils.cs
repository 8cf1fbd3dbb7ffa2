/*
 * Converts between Unity's 0–1 float colors and Colore's byte colors and blends between them.
 */
using UnityEngine;
using Color = Corale.Colore.Core.Color;

public static class RazerUtils
{
    public static Color ToCoraleColor (this UnityEngine.Color color) {
        // Channels are scaled by 255 and truncated, so 0.5 becomes 127.
        return new Color((byte) (color.r * 255), (byte) (color.g * 255), (byte) (color.b * 255));
    }

    public static UnityEngine.Color ToUnityEngineColor(this Color color) {
        return new UnityEngine.Color(color.R / 255f, color.G / 255f, color.B / 255f);
    }

    public static Color LerpColoreColor (UnityEngine.Color color1, UnityEngine.Color color2, float progress) {
        progress = Mathf.Clamp(progress, 0f, 1f) ;
        return UnityEngine.Color.Lerp(color1, color2, progress).ToCoraleColor();
    }

    /// <summary>
    /// Progress is clamped to 0–1, the colors are blended as Unity floats, and the result is
    /// converted back to bytes.
    /// </summary>
    public static Color LerpColoreColor(Color color1, Color color2, float progress) {
        progress = Mathf.Clamp(progress, 0f, 1f);
        return UnityEngine.Color.Lerp(color1.ToUnityEngineColor(), color2.ToUnityEngineColor(), progress).ToCoraleColor();
    }
}
