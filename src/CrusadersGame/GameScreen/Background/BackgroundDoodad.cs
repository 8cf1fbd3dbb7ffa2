/*
 * Tracks one decoration drawable on a scrolling layer and re-rolls whether it is shown each time
 * it scrolls past the left edge, so repeated passes show a random mix of decorations. A hidden
 * doodad is still tracked the same way.
 */
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.Background
{
    public class BackgroundDoodad
    {
        protected Drawable doodad;
        public int ChunkIndex;

        ScrollingBackgroundLayer parentLayer;
        Rect bounds;
        bool onScreen = true;

        public BackgroundDoodad(ScrollingBackgroundLayer parentLayer, Drawable doodad)
        {
            this.parentLayer = parentLayer;

            this.doodad = doodad;
            // Bounds are taken once here and reused by every Update.
            bounds = doodad.GetBounds();
            onScreen = true;
            var position = parentLayer.GetRelativePosition(doodad);
            if (position.x + bounds.width < 0 || position.x - bounds.width > parentLayer.VisibleWidth)
                onScreen = false;

            RandomizeVisibility();
        }

        public void Update(float timeElapsed)
        {
            var position = parentLayer.GetRelativePosition(doodad);
            // Visibility is re-rolled only on leaving at the left, never while the doodad is in
            // view.
            if (onScreen && position.x + bounds.width < 0)
            {
                onScreen = false;
                RandomizeVisibility();
            }
            else if (!onScreen && position.x + bounds.width > 0 && position.x - bounds.width < parentLayer.VisibleWidth)
            {
                onScreen = true;
            }
        }

        public bool Visible
        {
            get { return doodad.Visible; }
            set { doodad.Visible = value; }
        }

        public void RandomizeVisibility()
        {
            // Gives roughly a one-in-two chance of being visible.
            doodad.Visible = Utils.RandomDouble() > .5;
        }

    }
}
