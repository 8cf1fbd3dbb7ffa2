/*
 * Scrolls a background made of three side-by-side copies of one graphic. Each copy (a chunk) sits
 * inside a holder drawable that Update moves left and wraps to the right end, so the strip never
 * runs out. Init swaps in a new graphic and tears down the previous doodads, walls and
 * distractions; it also keeps a two-entry cache of recent graphics, which PreCache feeds too. When
 * a chunk finishes loading, GraphicLoaded pulls out its animated doodads and wall pieces, runs the
 * registered preprocessors and lines the holders up again. Distractions and other added drawables
 * go into the holders, so they move with the chunk under them.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Background
{
    public class ScrollingBackgroundLayer : Drawable
    {
        /// <summary>
        /// Holders are what gets moved and wrapped. The chunks inside them carry the graphic, and
        /// doodads, distractions and drawables from AddToBackground sit beside the chunk within a
        /// holder.
        /// </summary>
        private Drawable[] backgroundChunkHolders;
        private Drawable[] backgroundChunks;
        private GraphicDef currentGraphicDef;
        /// <summary>
        /// Starts at zero. Init returns early when asked for this same id, and
        /// BackgroundClipsNeedReload sets it back to zero so the next Init reloads.
        /// </summary>
        private int currentlyLoadedGraphicID;
        private ObjectPool<BackgroundWall, ScrollingBackgroundLayer> wallPool = new ObjectPool<BackgroundWall, ScrollingBackgroundLayer>();

        private List<BackgroundWall> walls = new List<BackgroundWall>();
        public float Speed = 30f;

        /// <summary>
        /// Kept oldest first. Init and PreCache append here and unload a front entry once the count
        /// passes maxCachedGraphics.
        /// </summary>
        private List<GraphicDef> recentBackgrounds = new List<GraphicDef>();

        private List<GraphicDef> adjustedDefs = new List<GraphicDef>();

        private int maxCachedGraphics = 2;

        /// <summary>
        /// Never added to the display list; it only holds a graphic so the factory loads it ahead
        /// of time.
        /// </summary>
        private Drawable precacheDrawable = new Drawable();

        public delegate void BackgroundProcessor(ScrollingBackgroundLayer layer, Drawable chunk);

        /// <summary>
        /// Each processor runs on a chunk when its graphic loads, and on already loaded chunks at
        /// the moment it is registered.
        /// </summary>
        private List<BackgroundProcessor> backgroundLoadedCallbacks = new List<BackgroundProcessor>();


        private List<BackgroundDoodad> doodads = new List<BackgroundDoodad>();

        /// <summary>
        /// AddDistractions attaches whatever value this has when it runs, so it must be set before
        /// that call to reach the containers.
        /// </summary>
        public Action<BackgroundDistractionContainer> OnDistractionReady;

        private ObjectPool<BackgroundDistractionContainer> distractionPool =
            new ObjectPool<BackgroundDistractionContainer>();

        private List<BackgroundDistractionContainer> activeDistractions = new List<BackgroundDistractionContainer>();

        public ScrollingBackgroundLayer()
        {
            // Three copies let one chunk leave on the left while the other two still cover the
            // view.
            this.backgroundChunks = new Drawable[3];
            this.backgroundChunkHolders = new Drawable[this.backgroundChunks.Length];
            for (int cnt = 0; cnt < backgroundChunks.Length; cnt++)
            {
                backgroundChunks[cnt] = new Drawable();
                backgroundChunkHolders[cnt] = new Drawable();
                this.addChild(backgroundChunkHolders[cnt]);

                // put the background chunks in the holders so we can make them shake
                backgroundChunkHolders[cnt].addChild(backgroundChunks[cnt]);



            }
        }

        /// <summary>
        /// Returns the middle holder, the one GraphicLoaded places at x = 0.
        /// </summary>
        public Drawable GetStaticBackgroundChunk()
        {
            if (backgroundChunkHolders.Length >= 2 && backgroundChunkHolders[1] != null)
            {
                return backgroundChunkHolders[1];
            }

            return null;
        }

        /// <summary>
        /// Tint and alpha are set on the holders, not on the layer itself, so they also reach the
        /// doodads and distractions placed in them.
        /// </summary>
        public void SetLayerTint(Color color)
        {
            for (int cnt = 0; cnt < backgroundChunkHolders.Length; cnt++)
            {
                backgroundChunkHolders[cnt].Tint = color;
            }
        }

        public void SetLayerAlpha(float alpha)
        {
            for (int cnt = 0; cnt < backgroundChunkHolders.Length; cnt++)
            {
                backgroundChunkHolders[cnt].Alpha = alpha;
            }
        }

        public void Init(int graphic_id)
        {
            if (currentlyLoadedGraphicID == graphic_id)
            {
                return;
            }

            currentlyLoadedGraphicID = graphic_id;
            GraphicDef def = GraphicFactory.Instance.GetGraphicDefByID(graphic_id);
            currentGraphicDef = def;

            // Removing the def here and appending it again below marks it as the most recent, so
            // it is not the next one unloaded.
            if (recentBackgrounds.Contains(def))
            {
                recentBackgrounds.Remove(def);
            }

            // cleanup previous background
            doodads.Clear();
            for (int i = 0; i < walls.Count; i++)
            {
                walls[i].Clear();
                wallPool.ReturnObject(walls[i]);
            }

            walls.Clear();

            // Distractions are detached and pooled before the holders are emptied below; otherwise
            // that loop would Destroy them while the pool still owns them.
            RemoveAllDistractions();

            // clear all graphics and add back in base background chunks
            for (int i = 0; i < this.backgroundChunkHolders.Length; i++)
            {
                // Everything in a holder except its own chunk is destroyed, such as doodads moved
                // there by GraphicLoaded or drawables from AddToBackground.
                while (backgroundChunkHolders[i].NumChildren > 0)
                {
                    Drawable child = backgroundChunkHolders[i].getChildAt(0);
                    this.backgroundChunkHolders[i].removeChild(child);
                    if (child != backgroundChunks[i])
                    {
                        child.Destroy();
                    }
                }

                // each background chunk can be a compound drawable
                while (backgroundChunks[i].NumChildren > 0)
                {
                    Drawable child = backgroundChunks[i].getChildAt(0);
                    this.backgroundChunks[i].removeChild(child);
                    child.Destroy();
                }
                // The loop above detached the chunk, so it is put back as the holder's only child.
                backgroundChunkHolders[i].addChild(backgroundChunks[i]);
            }


            for (int cnt = 0; cnt < backgroundChunks.Length; cnt++)
            {
                // GraphicLoaded unsubscribes itself, so subscribing on every Init still gives one
                // call per chunk per load.
                this.backgroundChunks[cnt].OnGraphicLoaded += GraphicLoaded;
                this.backgroundChunks[cnt].SetGraphicDef(def);
            }

            this.recentBackgrounds.Add(def);
            // Example: with [A, B] cached, Init(C) makes the list [A, B, C] and A is unloaded.
            if (this.recentBackgrounds.Count > this.maxCachedGraphics)
            {
                GraphicDef oldBg = this.recentBackgrounds[0];
                this.recentBackgrounds.RemoveAt(0);

                if (oldBg != def)
                {
                    GraphicFactory.Instance.UnloadGraphicDef(oldBg);
                }
            }
        }

        /// <summary>
        /// Forces the next Init, even one with the same id, to rebuild the chunks.
        /// </summary>
        public void BackgroundClipsNeedReload()
        {
            this.currentlyLoadedGraphicID = 0;
        }

        /// <summary>
        /// Loads the def into a hidden drawable so a later Init finds it ready. It counts toward
        /// the same two-entry cache, so the oldest entry other than the one on screen is unloaded
        /// when a third arrives.
        /// </summary>
        public void PreCache(int graphic_id)
        {
            GraphicDef def = GraphicFactory.Instance.GetGraphicDefByID(graphic_id);

            this.precacheDrawable.SetGraphicDef(def);

            if (!recentBackgrounds.Contains(def))
            {
                this.recentBackgrounds.Add(def);
            }

            if (this.recentBackgrounds.Count > this.maxCachedGraphics)
            {
                // Example: with [current, A] cached, precaching B makes the list [current, A, B].
                // Index 0 is the def on screen, so A at index 1 is unloaded instead.
                int evictIndex = this.recentBackgrounds[0] == currentGraphicDef ? 1 : 0;
                GraphicDef oldBg = this.recentBackgrounds[evictIndex];
                this.recentBackgrounds.RemoveAt(evictIndex);

                GraphicFactory.Instance.UnloadGraphicDef(oldBg);
            }
        }

        /// <summary>
        /// Returns 0 when nothing has been precached.
        /// </summary>
        public int GetPrecachedGraphicID()
        {
            if (precacheDrawable != null && precacheDrawable.Graphic != null)
            {
                return precacheDrawable.Graphic.ID;
            }

            return 0;
        }

        /// <summary>
        /// A null callback is ignored. A non-null one is applied right away to every chunk whose
        /// graphic is already loaded, then stored for later loads.
        /// </summary>
        public void AddBackgroundPreprocessor(BackgroundProcessor callback)
        {
            if (callback == null)
            {
                return;
            }

            backgroundLoadedCallbacks.Add(callback);

            foreach (var chunk in backgroundChunks)
            {
                if (chunk.Graphic != null && chunk.Graphic.LoadStatus == GraphicDef.LoadState.Loaded)
                {
                    callback(this, chunk);
                }
            }
        }

        /// <summary>
        /// Removes every stored entry equal to the callback, so one call undoes repeated
        /// registrations.
        /// </summary>
        public void RemoveBackgroundPreprocessor(BackgroundProcessor callback)
        {
            backgroundLoadedCallbacks.RemoveAll(c => c.Equals(callback));
        }

        /// <summary>
        /// Runs once per chunk load. chunkIndex stays 0 if loadedGraphic is not one of the chunks.
        /// </summary>
        private void GraphicLoaded(Drawable loadedGraphic)
        {
            loadedGraphic.OnGraphicLoaded -= this.GraphicLoaded;

            int chunkIndex = 0;
            for (int cnt = 0; cnt < backgroundChunks.Length; cnt++)
            {
                if (backgroundChunks[cnt] == loadedGraphic)
                {
                    chunkIndex = cnt;
                }
            }

            IEnumerable<Drawable> targetBgList = loadedGraphic.GetAllChildren();

            HashSet<Drawable> foundDoodads = new HashSet<Drawable>();
            // Doodads are collected first because moving them into the holder below changes loadedGraphic's
            // child list.
            foreach (Drawable child in targetBgList)
            {
                // A child whose name contains "doodad", or any child with more than one frame,
                // counts as a doodad.
                if (child.name.Contains("doodad") || child.TotalFrames > 1)
                {
                    foundDoodads.Add(child);
                }
            }

            foreach (Drawable child in foundDoodads)
            {
                BackgroundDoodad doodad = new BackgroundDoodad(this, child);
                doodad.ChunkIndex = chunkIndex;
                doodads.Add(doodad);

                // add to holder so we can scroll it later
                this.backgroundChunkHolders[chunkIndex].addChild(child);
            }

            List<Drawable> wallDrawables = loadedGraphic.childrenByPartialName("wall");

            foreach (Drawable child in wallDrawables)
            {
                // Only the third chunk turns its wall pieces into BackgroundWall objects sized to
                // visibleWidth; in the other chunks the wall pieces are just hidden.
                if (chunkIndex == 2)
                {
                    BackgroundWall wall = this.wallPool.GetNextObject(this);
                    wall.Init(child);
                    wall.SetWidth(visibleWidth);
                    walls.Add(wall);
                }

                child.Visible = false;
            }

            // Run all pre processors against background
            foreach (var backgroundLoadedCallback in backgroundLoadedCallbacks)
            {
                backgroundLoadedCallback(this, backgroundChunks[chunkIndex]);
            }

            this.backgroundChunks[chunkIndex].SetGameObjectName("ChunkedBG_" + chunkIndex);

            // Every chunk load puts the holders back at -1918, 0 and 1918. This undoes scroll
            // progress and leaves the three chunks edge to edge with the middle one at zero.
            paddedBackgroundWidth = 1920 - 2;
            for (int i = 0; i < backgroundChunkHolders.Length; i++)
            {
                backgroundChunkHolders[i].SetXYUnrounded((i - 1) * paddedBackgroundWidth, 0);
            }
        }

        public void AddDistractions(CrusadersGame.Defs.BackgroundDef background)
        {
            RemoveAllDistractions();

            // Each kept distraction gets one container in every holder, giving three copies that
            // scroll with the three chunks.
            for (int i = 0; i < background.distractions.Count; i++)
            {
                // Don't show distractions outside the bg
                if (background.distractions[i].X <= 0 && background.distractions[i].Y <= 0)
                {
                    // A distraction is skipped only when both X and Y are zero or less; one
                    // negative coordinate alone still shows.
                    continue;
                }
                foreach (var chunk in backgroundChunkHolders)
                {
                    BackgroundDistractionContainer dist = distractionPool.GetNextObject();
                    dist.RemoveFromParent();
                    chunk.addChild(dist);
                    dist.Init(background.distractions[i]);
                    dist.OnScreenEnter += OnDistractionReady;
                    activeDistractions.Add(dist);
                }
            }
        }

        /// <summary>
        /// Each active container is torn down, detached and returned to the pool, leaving the
        /// active list empty.
        /// </summary>
        private void RemoveAllDistractions()
        {
            foreach (var dist in activeDistractions)
            {
                dist.TearDown();
                dist.RemoveFromParent();
                distractionPool.ReturnObject(dist);
            }
            activeDistractions.Clear();
        }

        private int visibleWidth = 1920;
        public int VisibleWidth
        {
            get
            {
                return visibleWidth;
            }
            set
            {
                SetVisibleWidth(value);
            }
        }

        /// <summary>
        /// Walls that GraphicLoaded creates later also pick up this width through visibleWidth.
        /// </summary>
        public void SetVisibleWidth(int width)
        {
            visibleWidth = width;
            for (int i = 0; i < walls.Count; i++)
            {
                walls[i].SetWidth(width);
            }
        }

        private float randomizeTimer = 10f;
        private int paddedBackgroundWidth = 1918;
        public void Update(float timeElapsed)
        {
            // Example: Speed 30 and a 0.5 s frame move every holder 15 units left.
            float dist = timeElapsed * this.Speed *1f;
            for (int cnt = 0; cnt < backgroundChunkHolders.Length; cnt++)
            {
                this.backgroundChunkHolders[cnt].SetXYUnrounded(
                    this.backgroundChunkHolders[cnt].X - dist,
                    0f);

                // A holder that passes -1.5 widths (-2877 at width 1918) jumps to +1.5 widths. The
                // other two are snapped to -0.5 and +0.5 widths, so all three stay exactly one
                // width apart; after holder 0 wraps, the order left to right is 1, 2, 0.
                if (this.backgroundChunkHolders[cnt].X < -1.5f * paddedBackgroundWidth)
                {
                    this.backgroundChunkHolders[cnt].X = 1.5f * paddedBackgroundWidth;

                    if (cnt == 0)
                    {
                        this.backgroundChunkHolders[2].X = 0.5f * paddedBackgroundWidth;
                        this.backgroundChunkHolders[1].X = -0.5f * paddedBackgroundWidth;
                    }
                    else if (cnt == 1)
                    {
                        this.backgroundChunkHolders[0].X = 0.5f * paddedBackgroundWidth;
                        this.backgroundChunkHolders[2].X = -0.5f * paddedBackgroundWidth;
                    }
                    else // ==2
                    {
                        this.backgroundChunkHolders[1].X = 0.5f * paddedBackgroundWidth;
                        this.backgroundChunkHolders[0].X = -0.5f * paddedBackgroundWidth;
                    }
                    // At most one holder wraps per frame.
                    break;
                }
            }

            for (int i = 0; i < doodads.Count; i++)
            {
                doodads[i].Update(timeElapsed);
            }

            for (int i = 0; i < walls.Count; i++)
            {
                walls[i].Update(timeElapsed);
            }

            activeDistractions.ForEach(dist =>
            {
                dist.Update(timeElapsed);
            });


        }

        /// <summary>
        /// Places a drawable given in layer coordinates inside a holder and converts x and y into
        /// that holder's local space. Of the holders under its left and right edges, it picks the
        /// one later in this layer's child list.
        /// </summary>
        public void AddToBackground(int x, int y, Drawable drawable)
        {
            Drawable holder1 = this.GetBackgroundChunkHolderAt(x, y);
            Drawable holder2 = this.GetBackgroundChunkHolderAt(x + (int)drawable.Width, y);

            List<Drawable> nearestPlaceholders = new List<Drawable>();

            Drawable targetHolder = this.getChildIndex(holder1) > this.getChildIndex(holder2) ? holder1 : holder2;

            for (int cnt = 0; cnt < targetHolder.NumChildren; cnt++)
            {
                Drawable child = targetHolder.getChildAt(cnt);
                // Children narrower than 1000 count as placeholders for depth ordering; wider
                // ones, such as the chunk, are left out.
                if (child.Width < 1000)
                {
                    nearestPlaceholders.Add(child);
                }
            }

            drawable.X = x - targetHolder.X;
            drawable.Y = y - targetHolder.Y;

            // The drawable goes just before the first placeholder lower on screen (larger Y), so
            // items further down draw over it. If no placeholder is lower, it is appended at the
            // end.
            nearestPlaceholders.Sort((a, b) => (a.Y.CompareTo(b.Y)));
            for (int cnt = 0; cnt < nearestPlaceholders.Count; cnt++)
            {
                if (nearestPlaceholders[cnt].Y > drawable.Y)
                {
                    targetHolder.addChildAt(drawable, targetHolder.getChildIndex(nearestPlaceholders[cnt]));
                    break;
                }
            }

            if (drawable.Parent == null)
            {
                targetHolder.addChild(drawable);
            }
        }

        /// <summary>
        /// Adds only the direct parent's offset. For something inside a holder, that gives a
        /// position in this layer's coordinates.
        /// </summary>
        public Vector2 GetRelativePosition(Drawable d)
        {
            Vector2 position = new Vector2(d.X, d.Y);
            if (d.Parent != null)
            {
                position.x += d.Parent.X;
                position.y += d.Parent.Y;
            }

            return position;
        }

        /// <summary>
        /// Returns the first holder whose span, from X to X plus one chunk width, contains x.
        /// Returns null when x lies outside all three; y is not used.
        /// </summary>
        public Drawable GetBackgroundChunkHolderAt(int x, int y)
        {
            for (int cnt = 0; cnt < backgroundChunkHolders.Length; cnt++)
            {
                if (x >= backgroundChunkHolders[cnt].X &&
                    x <= backgroundChunkHolders[cnt].X + paddedBackgroundWidth)
                {
                    return backgroundChunkHolders[cnt];
                }
            }

            return null;
        }

        /// <summary>
        /// Only doodads from the middle chunk stay visible. Holders shift by width minus 1918, e.g.
        /// width 2000 gives an offset of 82 and holders at -1836, 82 and 2000.
        /// </summary>
        public void SetupAsStatic(int width)
        {
            for (int cnt = 0; cnt < doodads.Count; cnt++)
            {
                doodads[cnt].Visible = doodads[cnt].ChunkIndex == 1;
            }

            int padding = width - 1918;
            for (int i = 0; i < backgroundChunkHolders.Length; i++)
            {
                backgroundChunkHolders[i].SetXYUnrounded((i - 1) * paddedBackgroundWidth + padding, 0);
            }
        }
    }
}
