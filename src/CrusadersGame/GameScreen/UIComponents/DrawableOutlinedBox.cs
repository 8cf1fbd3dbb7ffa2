/*
 * Lays out pooled drawables either around a rectangle's border or at evenly spaced points along a
 * Path, cycling through a list of graphics. Each Init returns the previous pieces to the pool
 * before building new ones. A timer then calls Animate, which sets every piece to the same frame
 * and alternates between frames 0 and 1. The first call comes after 1 and later calls repeat every
 * 0.5, so the outline blinks.
 */
using System.Collections.Generic;
using UnityEngine;
using CrusadersGame.GameUtils;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class DrawableOutlinedBox : Drawable
    {
        /// <summary>
        /// The frame that the next Animate call applies; it alternates between 0 and 1.
        /// </summary>
        int frame = 0;
        int width, height;

        List<Drawable> items = new List<Drawable>();
        ObjectPool<Drawable> drawablepool = new ObjectPool<Drawable>();

        List<int> graphicSequence = new List<int>();
        Drawable bg = new Drawable();

        SimpleTimer animateTimer = new SimpleTimer();
        public DrawableOutlinedBox()
        {

        }

        /// <summary>
        /// Restarts its own timer, so once started it keeps toggling the frame indefinitely.
        /// </summary>
        public void Animate()
        {
            foreach (Drawable d in items)
            {
                d.gotoAndStop(this.frame);
            }

            frame = frame == 0 ? 1 : 0;

            animateTimer.Start(0.5f, Animate);
        }

        /// <summary>
        /// Returns without any change for null or empty graphics. A background of -1 means no
        /// background; otherwise the background is sized to the box once its graphic loads.
        /// </summary>
        public void Init(int width, int height, int spacing, List<int> graphics, int background = -1)
        {
            if (graphics == null || graphics.Count == 0)
                return;

            this.width = width;
            this.height = height;

            if (background != -1)
            {
                this.addChild(bg);
                bg.OnGraphicLoaded += Bg_OnGraphicLoaded;

                bg.LoadFromGraphicID(background);
            }

            for (int i = 0; i < items.Count; i++)
            {
                drawablepool.ReturnObject(items[i]);
            }
            items.Clear();

            this.graphicSequence = graphics;

            // Integer division gives the number of pieces per side, and the float spacing then
            // spreads them evenly. Example: width 100 with spacing 30 gives 3 pieces, 33.33 apart.
            int box_height_b = (int)(height / spacing);
            int box_width_b = (int)(width / spacing);

            float height_spacing = (float)height / (float)box_height_b;
            float width_spacing = (float)width / (float)box_width_b;

            float placex = 0;
            float placey = 0f;

            int graphic_place = 0;

            // Pieces go clockwise: the top edge left to right from (0,0), the right edge downward
            // at x = width, the bottom edge right to left at y = height, and the left edge upward
            // at x = 0. Each corner therefore gets exactly one piece.
            for (int i = 0; i < box_width_b; i++)
            {
                Drawable newDrawable = drawablepool.GetNextObject();

                // graphic_place keeps counting across all four edges, so the graphic sequence runs
                // continuously around the perimeter. With 3 graphics and 3 top pieces, the right
                // edge starts again at graphic 0.
                newDrawable.LoadFromGraphicID(graphics[(graphic_place++) % graphics.Count]);

                items.Add(newDrawable);

                newDrawable.X = placex;
                newDrawable.Y = placey;

                placex += width_spacing;

                this.addChild(newDrawable);
            }

            // Resetting the start avoids drift from float accumulation, so each edge begins
            // exactly on its corner.
            placex = width;

            for (int i = 0; i < box_height_b; i++)
            {
                Drawable newDrawable = drawablepool.GetNextObject();

                newDrawable.LoadFromGraphicID(graphics[(graphic_place++) % graphics.Count]);

                items.Add(newDrawable);

                newDrawable.X = placex;
                newDrawable.Y = placey;

                placey += height_spacing;

                this.addChild(newDrawable);
            }

            placey = height;

            for (int i = 0; i < box_width_b; i++)
            {
                Drawable newDrawable = drawablepool.GetNextObject();

                newDrawable.LoadFromGraphicID(graphics[(graphic_place++) % graphics.Count]);

                items.Add(newDrawable);

                newDrawable.X = placex;
                newDrawable.Y = placey;

                placex -= width_spacing;

                this.addChild(newDrawable);
            }

            placex = 0f;

            for (int i = 0; i < box_height_b; i++)
            {
                Drawable newDrawable = drawablepool.GetNextObject();

                newDrawable.LoadFromGraphicID(graphics[(graphic_place++) % graphics.Count]);

                items.Add(newDrawable);

                newDrawable.X = placex;
                newDrawable.Y = placey;

                placey -= height_spacing;

                this.addChild(newDrawable);
            }

            animateTimer.Start(1f, Animate);
        }

        /// <summary>
        /// Uses graphic names from sGraphics only when the ID list is null or empty and names are
        /// given; with neither list, it returns without any change.
        /// </summary>
        public void Init(Path path, int spacing, List<int> graphics, List<string> sGraphics = null)
        {            
            bool useSGraphics = false;
            if (graphics == null || graphics.Count == 0) {
                if (sGraphics != null) {
                    useSGraphics = true;
                } else {
                    return;
                }
            }

            for (int i = 0; i < items.Count; i++) {
                drawablepool.ReturnObject(items[i]);
            }
            items.Clear();

            this.graphicSequence = graphics;

            int graphic_place = 0;

            // Each Move(spacing) call yields the next placement point, and one piece is placed
            // there until the path reports Complete.
            while(path.Complete == false) {
                Vector2 point = path.Move(spacing);

                Drawable newDrawable = drawablepool.GetNextObject();
                if (useSGraphics) {
                    newDrawable.LoadFromGraphicName(sGraphics[(graphic_place++) % sGraphics.Count]);
                } else {
                    newDrawable.LoadFromGraphicID(graphics[(graphic_place++) % graphics.Count]);
                }
                

                items.Add(newDrawable);

                newDrawable.X = point.x;
                newDrawable.Y = point.y;

                this.addChild(newDrawable);
            }

            animateTimer.Start(1f, Animate);
        }

        /// <summary>
        /// Runs after the background graphic has loaded, then stretches it with the default
        /// nine-slice to the size stored by Init.
        /// </summary>
        private void Bg_OnGraphicLoaded(Drawable obj) 
        {
            bg.NineRect = Drawable.DefaultNineRect;
            bg.Width = this.width;
            bg.Height = this.height;
        }
    }
}
