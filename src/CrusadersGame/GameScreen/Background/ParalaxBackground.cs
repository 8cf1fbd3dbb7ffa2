/*
 * Builds a parallax scene from five scrolling layers (far, far night, mid, center and foreground)
 * that move at fixed fractions of one speed. It also keeps the list of effect regions attached to
 * the center layer's chunks. InitArea or InitBackground loads the graphics, distractions and
 * regions for a background definition; Update then advances every layer, counts down region
 * lifetimes and drops expired ones. Night is shown by tinting three layers and fading in the far
 * night layer, and Pause and Resume stop and restore scrolling while remembering the previous
 * speed.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;

using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Background
{
    public class ParalaxBackground : Drawable
    {
        public Action OnResume;
        public Action OnPause;
        public Action OnEffectRegionsChanged;

        #region Data
        BackgroundDef backgroundDef;
        AreaDef areaDef;
        protected float speed = 30;
        public int DefaultSpeed = 30;
        bool isFixed = false;
        bool night = false;
        bool debugEffectRegions = false;
        
        /// <summary>
        /// Speed saved by Pause and restored by Resume.
        /// </summary>
        float speedBeforePause = 0;
        #endregion

        #region Layers
        ScrollingBackgroundLayer center = new ScrollingBackgroundLayer();
        ScrollingBackgroundLayer mid = new ScrollingBackgroundLayer();
        ScrollingBackgroundLayer far = new ScrollingBackgroundLayer();
        ScrollingBackgroundLayer fore = new ScrollingBackgroundLayer();
        ScrollingBackgroundLayer farNight = new ScrollingBackgroundLayer();

        /// <summary>
        /// Used for updates and static setup; the drawing children are added separately in the
        /// constructor.
        /// </summary>
        List<ScrollingBackgroundLayer> layers = new List<ScrollingBackgroundLayer>();
        #endregion

        /// <summary>
        /// Set to 0 when the background's foreground is fixed, which stops the foreground
        /// scrolling.
        /// </summary>
        float foregroundSpeedMult = 1;

        UnityEngine.Vector3 nightTintMidStart =    new UnityEngine.Vector3(1, 1, 1);
        UnityEngine.Vector3 nightTintMid =         new UnityEngine.Vector3(.1f, .1f, .7f);

        UnityEngine.Vector3 nightTintCenterStart = new UnityEngine.Vector3(1, 1, 1);
        UnityEngine.Vector3 nightTintCenter =      new UnityEngine.Vector3(.2f, .5f, .97f);

        UnityEngine.Vector3 nightTintFarStart =    new UnityEngine.Vector3(1, 1, 1);
        UnityEngine.Vector3 nightTintFar =         new UnityEngine.Vector3(0, 0, .2f);

        /// <summary>
        /// Regions are removed when they expire or are cleared, and OnEffectRegionsChanged fires on
        /// every add, remove and clear.
        /// </summary>
        List<BackgroundEffectRegion> EffectRegions = new List<BackgroundEffectRegion>();

        public ParalaxBackground()
        {
            Paused = false;
            center.SetGameObjectName("Paralax Background Layer (Center)");
            mid.SetGameObjectName("Paralax Background Layer (Mid)");
            far.SetGameObjectName("Paralax Background Layer (Far)");
            fore.SetGameObjectName("Paralax Background Layer (Fore)");
            farNight.SetGameObjectName("Paralax Background Layer (Far Night)");
            layers.Add(center);
            layers.Add(mid);
            layers.Add(far);
            layers.Add(farNight);
            layers.Add(fore);


            // Starts at the default speed before any background is loaded.
            SetSpeed(DefaultSpeed);

            // The far night layer starts invisible; SetNightPercent raises its alpha.
            farNight.SetLayerAlpha(0);

            // Children are added in the order far, far night, mid, center, foreground.
            addChild(far);
            addChild(farNight);
            addChild(mid);
            addChild(center);
            addChild(fore);
        }

        /// <summary>
        /// The setter adds the handler to the center layer's delegate instead of replacing it, so
        /// assigning twice registers two handlers.
        /// </summary>
        public Action<BackgroundDistractionContainer> OnDistractionReady
        {
            get { return center.OnDistractionReady; }
            set { center.OnDistractionReady += value; }
        }

        public float Speed
        {
            get { return speed; }
            set { SetSpeed(value); }
        }

        public ScrollingBackgroundLayer CenterLayer { get { return center; } }
        public ScrollingBackgroundLayer MidLayer { get { return mid; } }
        public ScrollingBackgroundLayer FarLayer { get { return far; } }
        public ScrollingBackgroundLayer ForegroundLayer { get { return fore; } }
        
        /// <summary>
        /// Center moves at the given speed, mid at 0.56 of it, far and far night at 0.333, and the
        /// foreground at twice the speed times the foreground multiplier. At 30 that gives 16.8,
        /// about 10 and 60, or 0 for a fixed foreground.
        /// </summary>
        public void SetSpeed(float speed)
        {
            center.Speed = speed;
            mid.Speed = speed * .56f;
            far.Speed = speed * .333f;
            farNight.Speed = far.Speed;
            fore.Speed = speed * 2 * foregroundSpeedMult;
            this.speed = speed;
        }

        public void InitArea(AreaDef areaDef)
        {
            this.areaDef = areaDef;
            backgroundDef = areaDef.BackgroundDef;
            isFixed = areaDef.IsFixed;
            
            Init();
        }

        public void InitBackground(BackgroundDef backgroundDef)
        {
            // No area is kept when a bare background is loaded.
            this.areaDef = null;
            this.backgroundDef = backgroundDef;
            isFixed = backgroundDef.IsFixed;
            
            Init();
        }

        /// <summary>
        /// Requires backgroundDef and isFixed to be set by InitArea or InitBackground. Only the
        /// center layer gets distractions, and the multiplier is set before SetSpeed so the new
        /// foreground rate applies at once.
        /// </summary>
        private void Init()
        {            
            ClearEffectRegions();
            center.Init(backgroundDef.NearGraphicID);
            
            center.AddDistractions(backgroundDef);

            mid.Init(backgroundDef.MidGraphicID);
            far.Init(backgroundDef.FarGraphicID);
            farNight.Init(backgroundDef.FarNightGraphicID);
            fore.Init(backgroundDef.ForeGraphicID);

            // The foreground layer shows only for graphic IDs above 1.
            fore.Visible = backgroundDef.ForeGraphicID > 1;

            foregroundSpeedMult = backgroundDef.ForegroundFixed ? 0 : 1;

            // Fixed backgrounds also zero the default and the saved speed, so Resume keeps them
            // still; others go back to 30.
            if (isFixed)
            {
                SetSpeed(0);
                DefaultSpeed = 0;
                speedBeforePause = 0;
            }
            else
            {
                DefaultSpeed = 30;
                SetSpeed(DefaultSpeed);
            }

            SetupEffectRegions();
        }

        /// <summary>
        /// Rebuilds one region per def, each placed at offset 0,0 inside the center-layer chunk
        /// found at the region's own x and y.
        /// </summary>
        public void SetupEffectRegions()
        {
            ClearEffectRegions();
            for (int i = 0; i < backgroundDef.EffectRegions.Count; i++)
            {
                var region = new BackgroundEffectRegion(backgroundDef.EffectRegions[i]);
                AddEffectRegion(0, 0, region, true);
            }
        }

        /// <summary>
        /// Each channel moves linearly from the start tint toward the night tint. At percent 0.5
        /// the mid layer gets 1 - 0.9 * 0.5 = 0.55 for red and green and 1 - 0.3 * 0.5 = 0.85 for
        /// blue. The foreground is not tinted.
        /// </summary>
        public void SetNightPercent(float percent)
        {
            Color midColor = new Color(nightTintMidStart.x-((nightTintMidStart.x-nightTintMid.x) * percent), nightTintMidStart.y-((nightTintMidStart.y-nightTintMid.y) * percent), nightTintMidStart.z-((nightTintMidStart.z-nightTintMid.z) * percent));
            Color centerColor = new Color(nightTintCenterStart.x -((nightTintCenterStart.x -nightTintCenter.x) * percent), nightTintCenterStart.y -((nightTintCenterStart.y -nightTintCenter.y) * percent), nightTintCenterStart.z -((nightTintCenterStart.z -nightTintCenter.z) * percent));
            Color farColor = new Color(nightTintFarStart.x - ((nightTintFarStart.x - nightTintFar.x) * percent), nightTintFarStart.y - ((nightTintFarStart.y - nightTintFar.y) * percent), nightTintFarStart.z - ((nightTintFarStart.z - nightTintFar.z) * percent));

            mid.SetLayerTint(midColor);
            center.SetLayerTint(centerColor);
            far.SetLayerTint(farColor);

            farNight.SetLayerAlpha(percent);
        }

        /// <summary>
        /// Only fixed backgrounds respond to width changes.
        /// </summary>
        public void SetVisibleWidth(int width)
        {
            if (isFixed)
            {
                SetStaticWidth(width);
            }
        }
        
        public void SetStaticWidth(int width)
        {
            foreach (var layer in layers)
            {
                layer.SetupAsStatic(width);
            }

            // Regions are rebuilt after the layers are set up, so they attach to the chunks of the
            // new layout and their lifetimes restart.
            SetupEffectRegions();

        }

        /// <summary>
        /// Each call flips the state and starts a tween of length 10 toward full night or back to
        /// day. The tween's finish calls ToggleNight again, so the cycle keeps repeating, and each
        /// extra call starts another chain.
        /// </summary>
        public void ToggleNight()
        {
            night = !night;
            if (night)
            {
                SimpleTween onTween = new SimpleTween(SetNightPercent, SimpleTween.TweenType.QuadEaseIn, 0, 1, 10, false);
                onTween.OnFinish = ToggleNight;
            }
            else
            {
                SimpleTween offTween = new SimpleTween(SetNightPercent, SimpleTween.TweenType.QuadEaseIn, 1, 0, 10, false);
                offTween.OnFinish = ToggleNight;
            }
        }

        /// <summary>
        /// Starts loading each of the five layer graphics whose load state is still None; graphics
        /// already loading or loaded are left alone.
        /// </summary>
        public void PreCache(BackgroundDef background)
        {
            GraphicDef gDef;

            gDef = GraphicFactory.Instance.GetGraphicDefByID(background.NearGraphicID);
            if (gDef.LoadStatus == GraphicDef.LoadState.None)
                GraphicFactory.Instance.LoadGraphicDef(gDef);
            gDef = GraphicFactory.Instance.GetGraphicDefByID(background.MidGraphicID);
            if (gDef.LoadStatus == GraphicDef.LoadState.None)
                GraphicFactory.Instance.LoadGraphicDef(gDef);
            gDef = GraphicFactory.Instance.GetGraphicDefByID(background.FarGraphicID);
            if (gDef.LoadStatus == GraphicDef.LoadState.None)
                GraphicFactory.Instance.LoadGraphicDef(gDef);
            gDef = GraphicFactory.Instance.GetGraphicDefByID(background.FarNightGraphicID);
            if (gDef.LoadStatus == GraphicDef.LoadState.None)
                GraphicFactory.Instance.LoadGraphicDef(gDef);
            gDef = GraphicFactory.Instance.GetGraphicDefByID(background.ForeGraphicID);
            if (gDef.LoadStatus == GraphicDef.LoadState.None)
                GraphicFactory.Instance.LoadGraphicDef(gDef);
        }

        public void Update(float timeElapsed)
        {
            // When GameSettings.ADMIN is set, pressing N toggles night.
            if (GameSettings.ADMIN && Input.GetKeyDown(KeyCode.N))
            {
                ToggleNight();
            }

            layers.ForEach((ScrollingBackgroundLayer layer) => layer.Update(timeElapsed));
            for(int i = 0; i < EffectRegions.Count; i++)
            {
                EffectRegions[i].Update(timeElapsed);
                if(!EffectRegions[i].Active)
                {
                    // i-- keeps the loop on the entry that moved into the removed slot.
                    RemoveEffectRegion(EffectRegions[i--]);
                }
            }
        }

        /// <summary>
        /// A region is listed once however often it is added, but it is repositioned and
        /// OnEffectRegionsChanged fires every time. The chunk is looked up at the given position
        /// plus the region's own offset.
        /// </summary>
        public void AddEffectRegion(int x, int y, BackgroundEffectRegion effectRegion, bool relativeToBackground = false)
        {
            if(!EffectRegions.Contains(effectRegion))
                EffectRegions.Add(effectRegion);

            var chunk = CenterLayer.GetBackgroundChunkHolderAt(x + (int)effectRegion.Region.x, y + (int)effectRegion.Region.y);
            effectRegion.PositionOnBackground(chunk, x, y, relativeToBackground);
            if(OnEffectRegionsChanged != null)
            {
                OnEffectRegionsChanged();
            }

            if (debugEffectRegions)
                chunk.addChild(effectRegion.DebugDisplay);
        }

        public void RemoveEffectRegion(BackgroundEffectRegion effectRegion)
        {
            EffectRegions.Remove(effectRegion);
            if (debugEffectRegions)
                effectRegion.DebugDisplay.RemoveFromParent();

            if (OnEffectRegionsChanged != null)
            {
                OnEffectRegionsChanged();
            }
        }

        public void ClearEffectRegions()
        {
            for(int i = 0; i < EffectRegions.Count; i++)
            {
                if(debugEffectRegions)
                    EffectRegions[i].DebugDisplay.RemoveFromParent();

                // RemoveAt(i--) empties the list one entry at a time; the change event fires once,
                // even when the list was already empty.
                EffectRegions.RemoveAt(i--);
            }
            if (OnEffectRegionsChanged != null)
            {
                OnEffectRegionsChanged();
            }
        }

        /// <summary>
        /// True when any current region pauses the background.
        /// </summary>
        public bool CheckEffectPause()
        {
            for (int i = 0; i < EffectRegions.Count; i++)
            {
                if (EffectRegions[i].PauseBackground) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a new list, empty when no region contains the point, in the order the regions
        /// were added.
        /// </summary>
        public List<BackgroundEffectRegion> GetRegionsAtLocation(int x, int y)
        {
            List<BackgroundEffectRegion> activeEffects = new List<BackgroundEffectRegion>();
            for (int i = 0; i < EffectRegions.Count; i++)
            {
                if (EffectRegions[i].ContainsPoint(x, y))
                {
                    activeEffects.Add(EffectRegions[i]);
                }
            }

            return activeEffects;
        }

        public bool Paused { get; internal set; }

        /// <summary>
        /// Does nothing unless paused. A saved speed of 0 falls back to DefaultSpeed, so a
        /// background paused while stopped starts at 30 unless it is fixed.
        /// </summary>
        public void Resume()
        {
            if (!Paused)
                return;

            Paused = false;

            Speed = speedBeforePause;
            if (Speed == 0)
                Speed = DefaultSpeed;

            if (OnResume != null)
                OnResume();
        }

        /// <summary>
        /// Does nothing when already paused, so a second Pause cannot overwrite the saved speed
        /// with 0.
        /// </summary>
        public void Pause()
        {
            if (Paused)
                return;

            Paused = true;
            speedBeforePause = Speed;
            Speed = 0;

            if (OnPause != null)
                OnPause();
        }

    }
}
