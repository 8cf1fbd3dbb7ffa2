/*
 * Draws an endlessly scrolling background from three side-by-side copies of one graphic, shifted
 * left by a shared offset each Update unless this object or the controller is paused. Init
 * switches to a new graphic and PreCache loads the next one into a hidden drawable; both keep a
 * short list of recent defs and unload the oldest beyond maxCachedGraphics. When a tile's graphic
 * first loads, its def's source rect is trimmed once to limit bleeding at the edges.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using CrusadersGame.GameScreen;

namespace CrusadersGame
{
    public class ScrollingBackground : Drawable
    {
        private int scrollRatePixelsPerSecond = 30;
        private float backgroundPosition;
        private int backgroundWidth = 1000;
        private float backgroundScale = 1f;
        private Drawable[] backgrounds;
        private CrusadersGameController controller;
        private GraphicDef currentGraphicDef;
        /// <summary>
        /// At most maxCachedGraphics defs stay loaded. The oldest other than the one on screen is
        /// unloaded on overflow.
        /// </summary>
        private List<GraphicDef> recentBackgrounds = new List<GraphicDef>();
        /// <summary>
        /// Defs whose rect has already been trimmed; the def is edited in place, so trimming it
        /// again would shrink it further.
        /// </summary>
        private List<GraphicDef> adjustedDefs = new List<GraphicDef>();
        private int maxCachedGraphics = 2;
        private Drawable precacheDrawable = new Drawable();

        public Action OnPause;
        public Action OnResume;

        public ScrollingBackground(CrusadersGameController controller)
        {
            this.controller = controller;

            SetGameObjectName("Scrolling Background");

            // Create our three backgrounds.
            backgrounds = new Drawable[3];
            // Three tiles are enough to fill the view while the offset runs from 0 up to one loop
            // width.
            for (int i = 0; i < backgrounds.Length; i++)
            {
                backgrounds[i] = new Drawable();
                addChild(backgrounds[i]);
            }
        }

        public void Init(int graphic_id)
        {
            GraphicDef def = GraphicFactory.Instance.GetGraphicDefByID(graphic_id);
            currentGraphicDef = def;

            // Try to find this one in the list of recent backgrounds already, so we don't just
            // put in it again if it's already in there.
            // It's possible that this happens because the user quickly went back and forth between areas.
            // So without this check, if this background was set to be the oldest item, it would actually
            // be unloaded.
            if (recentBackgrounds.Contains(def))
            {
                recentBackgrounds.Remove(def);
            }

            for (int i = 0; i < backgrounds.Length; i++)
            {
                // GraphicLoaded removes this handler after it runs, so each tile reacts to one
                // load.
                backgrounds[i].OnGraphicLoaded += GraphicLoaded;
                backgrounds[i].SetGraphicDef(def);
            }

            recentBackgrounds.Add(def);

            // The current def was just appended, so evicting index 0 never unloads it. Example:
            // [A, B] then Init(C) gives [A, B, C] and unloads A.
            if (recentBackgrounds.Count > maxCachedGraphics)
            {
                GraphicDef g = recentBackgrounds[0];
                recentBackgrounds.RemoveAt(0);
                GraphicFactory.Instance.UnloadGraphicDef(g);
            }
        }

        public void PreCache(int graphic_id)
        {
            GraphicDef def = GraphicFactory.Instance.GetGraphicDefByID(graphic_id);
            precacheDrawable.SetGraphicDef(def); // "OnLoaded" is unnecessary since it's just precaching.

            // A def already in the list keeps its position and is not moved to the end.
            if (!recentBackgrounds.Contains(def))
            {
                recentBackgrounds.Add(def);
            }

            if (recentBackgrounds.Count > maxCachedGraphics)
            {
                // Skips the def on screen. Example: [A current, B], PreCache(C) gives [A, B, C];
                // index 0 is current, so B is unloaded, leaving [A, C].
                int evictIndex = recentBackgrounds[0] == currentGraphicDef ? 1 : 0;
                GraphicDef g = recentBackgrounds[evictIndex];
                recentBackgrounds.RemoveAt(evictIndex);
                GraphicFactory.Instance.UnloadGraphicDef(g);
            }
        }

        /// <summary>
        /// Returns 0 when nothing has been precached yet.
        /// </summary>
        public int GetPrecachedGraphicID()
        {
            if (precacheDrawable != null && precacheDrawable.Graphic != null)
            {
                return precacheDrawable.Graphic.ID;
            }

            return 0;
        }

        private void GraphicLoaded(Drawable drawable)
        {
            // Fix potential bleeding issues caused by quantizing.
            drawable.OnGraphicLoaded -= GraphicLoaded;

            GraphicDef def = drawable.Graphic;

            // Stops a def shared by all three tiles from being trimmed once per tile.
            if (adjustedDefs.Contains(def))
            {
                return;
            }

            adjustedDefs.Add(def);

            // Rect is a struct, so the edited copy must be written back into the sequence.
            Rect r = def.Sequences[0].Rects[0];
            r.xMax -= 1f / 256;
            r.x = r.x + 1f / 256;
            def.Sequences[0].Rects[0] = r;

            // All tiles share the edited def, so each one's sprite frame is reset.
            for (int i = 0; i < backgrounds.Length; i++)
            {
                backgrounds[i].GetSprite().ResetCurrentFrame();
            }
        }

        public bool Paused
        {
            get { return paused; }
        }

        private bool paused = false;

        /// <summary>
        /// OnPause and OnResume fire only when the state actually changes, so repeated calls are
        /// harmless.
        /// </summary>
        public void Pause()
        {
            if (!paused)
            {
                paused = true;

                if (OnPause != null)
                {
                    OnPause();
                }
            }
        }

        public void Resume()
        {
            if (paused)
            {
                paused = false;

                if (OnResume != null)
                {
                    OnResume();
                }
            }
        }

        public void Update(float timeElapsed)
        {
            backgroundScale = 1f;

            int backgroundLoopWidth = (int)(backgroundWidth * backgroundScale);
            // The loop width used is the first tile's drawn width minus 2, so neighbouring tiles
            // overlap by two pixels; a 1002-pixel tile gives a loop of 1000.
            backgroundLoopWidth = (int)backgrounds[0].Width - 2;

            bool contollerIsPaused = controller != null && controller.Paused;
            if (!paused && !contollerIsPaused)
            {
                backgroundPosition += timeElapsed * scrollRatePixelsPerSecond;
            }

            // Wraps the offset by one loop width; with a loop of 1000, an offset of 1003 becomes
            // 3.
            if (backgroundPosition >= backgroundLoopWidth)
            {
                backgroundPosition -= backgroundLoopWidth;
            }

            for (int i = 0; i < backgrounds.Length; i++)
            {
                // Tiles sit one loop width apart, for a loop of 1000 at 0, 1000 and 2000, minus
                // the offset.
                backgrounds[i].X = backgroundLoopWidth * i - backgroundPosition;
                backgrounds[i].ScaleX = backgroundScale;
                backgrounds[i].ScaleY = backgroundScale;
            }
        }
    }
}
