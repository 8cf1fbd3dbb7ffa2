/*
 * Tiles pooled copies of a source graphic side by side along a scrolling layer. Update returns
 * chunks that have scrolled fully past the left edge to the pool and appends new ones at the right
 * until the row reaches the set width plus 50. Init must supply the source before Update, since
 * the graphic and the row height come from it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Background
{
    public class BackgroundWall
    {
        protected Drawable source;
        ScrollingBackgroundLayer parentLayer;
        ObjectPool<Drawable> wallChunks = new ObjectPool<Drawable>();
        List<Drawable> activeWallChunks = new List<Drawable>();
        Drawable wallContainer = new Drawable();
        int width = 1920;
        /// <summary>
        /// Adjacent chunks overlap by this many pixels.
        /// </summary>
        int padding = 1;
        public BackgroundWall(ScrollingBackgroundLayer parentLayer)
        {
            this.parentLayer = parentLayer;
        }

        public Drawable WallDrawable
        {
            get { return wallContainer; }
        }


        public void Init(Drawable source)
        {
            Clear();
            this.source = source;
            Update(0);
        }

        public void SetWidth(int width)
        {
            this.width = width;
        }

        public void Clear()
        {
            for (int i = 0; i < activeWallChunks.Count; ++i)
            {
                wallChunks.ReturnObject(activeWallChunks[i]);
                activeWallChunks[i].RemoveFromParent();
            }

            activeWallChunks.Clear();
        }

        public void Update(float timeElapsed)
        {
            for (int i = 0; i < activeWallChunks.Count; ++i)
            {
                // A chunk is recycled only once its right edge is left of zero; i-- keeps the
                // index on the next chunk after RemoveAt.
                if (parentLayer.GetRelativePosition(activeWallChunks[i]).x + activeWallChunks[i].Width < 0)
                {
                    wallChunks.ReturnObject(activeWallChunks[i]);
                    activeWallChunks[i].Parent.removeChild(activeWallChunks[i]);
                    activeWallChunks.RemoveAt(i--);
                }
            }

            // An empty row restarts at x 0, which also seeds the first chunk after Init.
            if (activeWallChunks.Count == 0)
            {
                AddElementAt(0, (int)source.Y);
            }
            Drawable lastElement = activeWallChunks[activeWallChunks.Count - 1];
            Vector2 lastPos = parentLayer.GetRelativePosition(lastElement);
            // For example, with width 1920 and 400-wide chunks starting at 0, chunks land at 0,
            // 399, 798, 1197 and 1596, and the loop stops when 1596 + 400 - 1 = 1995 reaches 1970.
            while (lastPos.x + lastElement.Width - padding < width + 50)
            {
                AddElementAt((int)(lastPos.x + lastElement.Width - padding), (int)source.Y);
                lastElement = activeWallChunks[activeWallChunks.Count - 1];
                lastPos = parentLayer.GetRelativePosition(lastElement);
            }
        }

        public void AddElementAt(int x, int y)
        {
            Drawable newDoodad = wallChunks.GetNextObject();
            newDoodad.MouseChildren = false;
            newDoodad.MouseEnabled = false;
            newDoodad.SetGraphicDef(source.Graphic);

            // Each chunk gets a random sequence of the source graphic and plays it forwards.
            newDoodad.SetSequence(Utils.GetRandom(0, newDoodad.NumSequences()));
            newDoodad.gotoAndPlay(0, Drawable.PlayMode.Forwards);

            parentLayer.AddToBackground(x, y, newDoodad);

            // The newest chunk is always last in the list, which Update relies on to find the
            // right end of the row.
            activeWallChunks.Add(newDoodad);

        }
    }
}
