/*
 * Extends Texture2D with pixel, line, rectangle, circle and flood-fill drawing. Outlines are built
 * from Bresenham lines and a midpoint circle that end in DrawPixel. Filled circles draw horizontal
 * lines, while the filled rectangle and flood fill write pixel blocks directly. These calls change
 * only the texture's CPU-side pixels, so the caller must call Apply to see the result, and the
 * texture must be readable.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace UnityGameEngine.Display {
    /// <summary>
    /// Drawing helpers that take y measured from the top; each y is flipped to Unity's bottom-based
    /// rows as height - 1 - y.
    /// </summary>
    public static class BitmapDrawingExtensions {
        
        #region DrawPixel
        /// <summary>
        /// Points outside the range are skipped rather than written; the check runs on top-based
        /// coordinates, before the flip.
        /// </summary>
        public static void DrawPixel(this Texture2D texture, int x, int y, Color color)
        {
            if (x < 0 || x > texture.width || y < 0 || y > texture.height)
            {
                return;
            }
            texture.SetPixel(x, TransformToLeftTop_y(y, texture.height), color);
        }

        /// <summary>
        /// Takes the size as arguments, so Line can pass values it read once per line instead of
        /// querying the texture for every pixel.
        /// </summary>
        public static void DrawPixel(this Texture2D texture, int x, int y, int width, int height, Color color)
        {
            if (x < 0 || x > width || y < 0 || y > height)
            {
                return;
            }
            texture.SetPixel(x, TransformToLeftTop_y(y, height), color);
        }
        #endregion

        #region Circle
        public static void DrawCircle(this Texture2D texture, int x, int y, int radius, Color color)
        {
            Circle(texture, x, y, radius, color, false);
        }

        public static void DrawFilledCircle(this Texture2D texture, int x, int y, int radius, Color color)
        {
            Circle(texture, x, y, radius, color, true);
        }

        /// <summary>
        /// Midpoint circle: f walks inward from radius while g climbs from 0, and ddF_y decides at
        /// each step whether f also drops. For radius 3 it visits (3,0), (3,1) and (2,2), then
        /// stops when f falls below g. The mirrored calls cover the other seven octants.
        /// </summary>
        private static void Circle(Texture2D texture, int x, int y, int radius, Color color, bool filled = false)
        {
            int f = radius;
            int g = 0;
            int ddF_y = 1 - f;

            while (f >= g)
            {
                if (!filled)
                {
                    PlotCircle(texture, f, x, g, y, color);
                }
                else
                {
                    ScanLineCircle(texture, f, x, g, y, color);
                }
                g = g + 1;
                if (ddF_y < 0)
                {
                    ddF_y += 2 * g + 1;
                }
                else
                {
                    f = f - 1;
                    ddF_y += 2 * (g - f + 1);
                }
            }
        }

        /// <summary>
        /// cx and cy are the octant offsets, and x and y are the centre; each call mirrors one
        /// offset pair into all eight octants.
        /// </summary>
        private static void PlotCircle(Texture2D texture, int cx, int x, int cy, int y, Color color)
        {
            DrawPixel(texture, cx + x, cy + y, color);
            DrawPixel(texture, cy + x, cx + y, color);
            DrawPixel(texture, -cx + x, cy + y, color);
            DrawPixel(texture, -cy + x, cx + y, color);
            DrawPixel(texture, -cx + x, -cy + y, color);
            DrawPixel(texture, -cy + x, -cx + y, color);
            DrawPixel(texture, cx + x, -cy + y, color);
            DrawPixel(texture, cy + x, -cx + y, color);
        }

        /// <summary>
        /// Draws four horizontal spans between mirrored points, which together fill the disc's rows
        /// for this offset pair.
        /// </summary>
        private static void ScanLineCircle(Texture2D texture, int cx, int x, int cy, int y, Color color)
        {
            DrawLine(texture, cx + x, cy + y, -cx + x, cy + y, color);
            DrawLine(texture, cy + x, cx + y, -cy + x, cx + y, color);
            DrawLine(texture, -cx + x, -cy + y, cx + x, -cy + y, color);
            DrawLine(texture, -cy + x, -cx + y, cy + x, -cx + y, color);
        }
        #endregion

        #region FloodFill

        /// <summary>
        /// Breadth-first fill of the 4-connected region that shares the start pixel's colour. It
        /// works on the GetPixels array and writes it back with one SetPixels at the end. Each
        /// pixel is recoloured when it is queued, so it cannot be queued twice.
        /// </summary>
        public static void FloodFill(this Texture2D texture, int startX, int startY, Color newColor)
        {
            // Get image pixel data and valid fill zone.
            Point t = new Point(startX, TransformToLeftTop_y(startY, texture.height)); // Because Flat2DArray treats y down.
            // GetPixels rows run bottom-up, which matches the already flipped t.Y, so the array
            // and GetPixel read the same pixel.
            Flat2DArray texturePixels = new Flat2DArray(texture.height, texture.width, texture.GetPixels());
            Color oldColor = texture.GetPixel(t.X, t.Y);
            int width = texture.width;
            int height = texture.height;

            // Check image test pixel for already being replacement color (done when finished).
            if (oldColor == newColor)
            {
                // Without this exit, recoloured pixels would still match oldColor and keep being
                // queued.
                return;
            }


            // Do flood fill.

            texturePixels[t.X, t.Y] = newColor;

            Queue<Point> que = new Queue<Point>();
            que.Enqueue(t);

            // Failsafe against infinite loops.
            int maxSize = width * height;
            // If the cap is hit, the method returns before SetPixels, so none of the fill is
            // written.
            int count = 0;

            while (que.Count > 0)
            {
                count++;
                if (count > maxSize)
                {
                    // Error: Too many iterations.
                    return;
                }

                Point point = que.Dequeue();
                int x = point.X;
                int y = point.Y;

                // Left/west.
                if (x - 1 >= 0)
                {
                    if (texturePixels[x - 1, y] == oldColor)
                    {
                        texturePixels[x - 1, y] = newColor;
                        que.Enqueue(new Point(x - 1, y));
                    }
                }

                // Right/east.
                if (x + 1 < width)
                {
                    if (texturePixels[x + 1, y] == oldColor)
                    {
                        texturePixels[x + 1, y] = newColor;
                        que.Enqueue(new Point(x + 1, y));
                    }
                }

                // Up/north (right, because Flat2DArray is upside-down).
                if (y - 1 >= 0)
                {
                    if (texturePixels[x, y - 1] == oldColor)
                    {
                        texturePixels[x, y - 1] = newColor;
                        que.Enqueue(new Point(x, y - 1));
                    }
                }

                // Down/south (left, because Flat2DArray is upside-down).
                if (y + 1 < height)
                {
                    if (texturePixels[x, y + 1] == oldColor)
                    {
                        texturePixels[x, y + 1] = newColor;
                        que.Enqueue(new Point(x, y + 1));
                    }
                }
            }

            // Set image pixel data.
            texture.SetPixels(texturePixels.data);
        }

        #endregion

        #region Rectangle

        /// <summary>
        /// Corners use top-based y, so upperLeftY plus the height is the lower edge; each side is
        /// drawn with DrawLine.
        /// </summary>
        public static void DrawRectangle(this Texture2D texture, Rect rectangle, Color color)
        {
            int upperLeftX = (int)rectangle.x;
            int upperLeftY = (int)rectangle.y;
            int rectangleHeight = (int)rectangle.height;
            int rectangleWidth = (int)rectangle.width;

            // Left side.
            DrawLine(texture, upperLeftX, upperLeftY, upperLeftX, upperLeftY + rectangleHeight, color);

            // Bottom side.
            DrawLine(texture, upperLeftX, upperLeftY + rectangleHeight, upperLeftX + rectangleWidth, upperLeftY + rectangleHeight, color);

            // Right side.
            DrawLine(texture, upperLeftX + rectangleWidth, upperLeftY + rectangleHeight, upperLeftX + rectangleWidth, upperLeftY, color);

            // Top side.
            DrawLine(texture, upperLeftX + rectangleWidth, upperLeftY, upperLeftX, upperLeftY, color);
        }

        public static void DrawFilledRectangle(this Texture2D texture, Rect rectangle, Color color)
        {
            // The size comes from the truncated width and height, and every entry gets the same
            // colour.
            Color[] pixels = new Color[(int)rectangle.width * (int)rectangle.height];

            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = color;
            }
            // The float overload gives the row just past the top edge, and subtracting the height
            // lands on the bottom row. For example, texture height 64, y 10 and height 5 give 49,
            // covering Unity rows 49 to 53, which are top-based rows 14 to 10.
            int converted_y = TransformToLeftTop_y(rectangle.y, texture.height) - (int)rectangle.height;
            texture.SetPixels((int)rectangle.x, converted_y, (int)rectangle.width, (int)rectangle.height, pixels);
        }
        #endregion

        #region Line
        /// <summary>
        /// The z component is ignored, and coordinates are truncated toward zero.
        /// </summary>
        public static void DrawLine(this Texture2D texture, Vector3 start, Vector3 end, Color color)
        {
            Line(texture, (int)start.x, (int)start.y, (int)end.x, (int)end.y, color);
        }

        public static void DrawLine(this Texture2D texture, Vector2 start, Vector2 end, Color color)
        {
            Line(texture, (int)start.x, (int)start.y, (int)end.x, (int)end.y, color);
        }

        public static void DrawLine(this Texture2D texture, int x0, int y0, int x1, int y1, Color color)
        {
            Line(texture, x0, y0, x1, y1, color);
        }

        /// Bresenham's line algorithm.
        private static void Line(Texture2D texture, int x0, int y0, int x1, int y1, Color color)
        {
            // Steep lines swap x and y so the loop always steps along the longer axis, and the
            // ends are ordered so x increases.
            int width = texture.width;
            int height = texture.height;
            bool steep = Math.Abs(y1 - y0) > Math.Abs(x1 - x0);
            if (steep)
            {
                Swap(ref x0, ref y0);
                Swap(ref x1, ref y1);
            }
            if (x0 > x1)
            {
                Swap(ref x0, ref x1);
                Swap(ref y0, ref y1);
            }
            int dx = x1 - x0;
            int dy = Math.Abs(y1 - y0);
            // Error starts at dx/2, and y steps each time it goes negative. From (0,0) to (4,2),
            // dx is 4, dy is 2 and error starts at 2, and the loop plots (0,0), (1,0), (2,1),
            // (3,1).
            int error = dx / 2;
            int ystep;
            int y = y0;
            if (y0 < y1)
            {
                ystep = 1;
            }
            else
            {
                ystep = -1;
            }

            for (int x = x0; x < x1; x++)
            {
                if (steep)
                {
                    // For steep lines the coordinates are swapped back when plotting.
                    DrawPixel(texture, y, x, width, height, color);
                }
                else
                {
                    DrawPixel(texture, x, y, width, height, color);
                }

                error = error - dy;
                if (error < 0)
                {
                    y += ystep;
                    error += dx;
                }
            }
        }

        private static void Swap(ref int x, ref int y)
        {
            int t = x;
            x = y;
            y = t;
        }
        #endregion

        /// <summary>
        /// For example, height 64 and y 10 give 53.
        /// </summary>
        private static int TransformToLeftTop_y(int y, int height)
        {
            return height - 1 - y;
        }

        /// <summary>
        /// Returns height - y, one more than the int overload; it is used for the top edge of a
        /// filled rectangle.
        /// </summary>
        private static int TransformToLeftTop_y(float y, int height)
        {
            return height - (int)y;
        }

        private struct Point {
            public int X;
            public int Y;

            public Point(int x, int y) {
                X = x;
                Y = y;
            }
        }

        /// <summary>
        /// Views the flat row-major array from GetPixels as [x, y] without copying; data is the
        /// same array that FloodFill writes back.
        /// </summary>
        class Flat2DArray
        {
            private readonly int height;
            private readonly int width;
            public Color[] data;

            public Flat2DArray(int height, int width, Color[] data)
            {
                this.height = height;
                this.width = width;
                this.data = data;
            }
            public Color this[int x, int y]
            {
                // Row-major indexing: with width 64, (3, 2) maps to 3 + 2*64 = 131.
                get { return data[x + y * width]; }
                set { data[x + y * width] = value; }
            }
        }
    }
}
