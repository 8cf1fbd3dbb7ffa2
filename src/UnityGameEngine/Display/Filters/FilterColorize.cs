/*
 * Replaces the red, green and blue of every pixel in a texture with one stored colour, keeping
 * each pixel's alpha, and uploads the result.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace UnityGameEngine.Display.Filters
{
    public class FilterColorize : Filter
    {
        private Color color = Color.white;

        public FilterColorize()
        {
        }

        public override string GetName()
        {
            // The name includes the colour's channels, so filters with different colours get
            // different names.
            return "Colorizer" + color.r + "g" + color.g + "b" + color.b;
        }

        public void Init(Color color)
        {
            this.color = color;
        }

        public override void ApplyFilter(Texture2D image)
        {
            Color[] pixels = image.GetPixels();
			for (int i = 0; i < pixels.Length; i++)
			{
				pixels[i].r = this.color.r; 
				pixels[i].g = this.color.g; 
				pixels[i].b = this.color.b; 
			}
			image.SetPixels(pixels);
			image.Apply();
		}
	}
}
