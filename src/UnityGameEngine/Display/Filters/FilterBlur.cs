/*
 * Blurs a texture in place with a horizontal pass and then a vertical pass for each iteration.
 * Each pass reads from a copy of the image, so values already written in that pass do not feed
 * later averages. It then applies the image and destroys the copy.
 */
using UnityEngine;

namespace UnityGameEngine.Display.Filters
{
	public class FilterBlur : Filter
	{
        private int radius = 2, iterations = 1;
        private float avgR, avgG, avgB, avgA, blurPixelCount;

        public FilterBlur() : base() { }
        public void Init(int radius = 2, int iterations = 1)
        {
            this.radius = radius;
            this.iterations = iterations;
        }

        /// <summary>
        /// Each iteration can spread color radius pixels to either side, so the padding asked for
        /// is 2 * iterations * radius; Init(15, 1) asks for 30.
        /// </summary>
        public override int GetAddedWidth() { return 2 * iterations * radius; }
        public override int GetAddedHeight() { return 2 * iterations * radius; }
        /// <summary>
        /// The name encodes both settings, so each combination is cached as its own graphic.
        /// </summary>
        public override string GetName() { return "Blur" + radius + "i" + iterations; }
        public override void ApplyFilter(Texture2D image)
        {
            for (int i = 0; i < iterations; i++)
            {
                BlurImage(image, radius, true);
                BlurImage(image, radius, false);
            }
        }

        void BlurImage(Texture2D image, int blurSize, bool horizontal)
        {
            Texture2D blurred = new Texture2D(image.width, image.height, TextureFormat.ARGB32, false);
            blurred.SetPixels32(image.GetPixels32());
            blurred.Apply();

            int w = image.width;
            int h = image.height;

            int xx, yy, x, y;

            if (horizontal)
            {
                for (yy = 0; yy < h; yy++)
                {
                    for (xx = 0; xx < w; xx++)
                    {
                        // For pixel xx, the window runs forward from xx to xx + blurSize - 1 and
                        // backward from xx to xx - blurSize + 1, clipped at the edges, and the
                        // backward loop stops above column 0. Pixel xx is added in both loops, so
                        // blurSize 2 at xx 5 averages pixels 5, 6, 5 and 4.
                        ResetPixel();

                        /* Accumulate average for each pixel in blur radius*/
                        for (x = xx; (x < xx + blurSize && x < w); x++)
                        {
                            AddPixel(blurred.GetPixel(x, yy));
                        }

                        /* add additional pixels in the blur radius in the opposite direction if within bounds*/
                        for (x = xx; x > xx - blurSize && x > 0; x--)
                        {
                            AddPixel(blurred.GetPixel(x, yy));
                        }

                        CalcPixel();

                        /* Blur */
                        for (x = xx; (x < xx + blurSize && x < w); x++)
                        {
                            // The average is written over blurSize pixels, but later values of xx
                            // overwrite them, so each pixel keeps the average computed at its own
                            // position. Pixels with alpha exactly 1 in the copy keep full alpha;
                            // all others take the averaged alpha.
                            image.SetPixel(x, yy, new Color(avgR, avgG, avgB, blurred.GetPixel(x, yy).a == 1 ? 1 : avgA));
                        }
                    }


                }
            }
            else
            {
                for (xx = 0; xx < w; xx++)
                {
                    for (yy = 0; yy < h; yy++)
                    {

                        ResetPixel();

                        /* Accumulate average for each pixel in blur radius*/

                        for (y = yy; (y < yy + blurSize && y < h); y++)
                        {
                            AddPixel(blurred.GetPixel(xx, y));
                        }

                        /* add additional pixels in the blur radius in the opposite direction if within bounds*/

                        for (y = yy; y > yy - blurSize && y > 0; y--)
                        {
                            AddPixel(blurred.GetPixel(xx, y));
                        }

                        CalcPixel();

                        /* Blur */

                        for (y = yy; (y < yy + blurSize && y < h); y++)
                        {
                            image.SetPixel(xx, y, new Color(avgR, avgG, avgB, blurred.GetPixel(xx, y).a == 1 ? 1 : avgA));
                        }
                    }
                }
            }

            image.Apply();
            UnityEngine.Object.Destroy(blurred);
        }

        /// <summary>
        /// Transparent pixels add no color but still count, which pulls the average toward clear:
        /// one opaque white pixel and one clear pixel average to 0.5 in every channel.
        /// </summary>
        void AddPixel(Color pixel)
        {
            if (pixel.a > 0)
            {
                avgR += pixel.r;
                avgG += pixel.g;
                avgB += pixel.b;
                avgA += pixel.a;
            }
            blurPixelCount++;
        }

        void ResetPixel()
        {
            avgR = 0;
            avgG = 0;
            avgB = 0;
            avgA = 0;
            blurPixelCount = 0;
        }

        /// <summary>
        /// When blurSize is positive, blurPixelCount is at least 1 here, because the forward loop
        /// always adds pixel xx.
        /// </summary>
        void CalcPixel()
        {
            avgR = avgR / blurPixelCount;
            avgG = avgG / blurPixelCount;
            avgB = avgB / blurPixelCount;
            avgA = avgA / blurPixelCount;
        }
    }

}
