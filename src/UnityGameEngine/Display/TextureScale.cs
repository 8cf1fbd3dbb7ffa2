using UnityEngine;

namespace UnityGameEngine.Display
{
	public static class TextureScale
	{
		/// <summary>
		/// Resizes the texture in place, each new pixel taking the nearest old one. The texture must
		/// be readable.
		/// </summary>
		public static void Point(Texture2D tex, int newWidth, int newHeight)
		{
			Color[] source = tex.GetPixels();
			int width = tex.width, height = tex.height;
			Color[] scaled = new Color[newWidth * newHeight];
			for (int y = 0; y < newHeight; y++)
				for (int x = 0; x < newWidth; x++)
					scaled[y * newWidth + x] = source[(y * height / newHeight) * width + x * width / newWidth];
			tex.Resize(newWidth, newHeight);
			tex.SetPixels(scaled);
			tex.Apply();
		}
	}
}
