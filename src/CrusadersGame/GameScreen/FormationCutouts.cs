/*
 * Dims the character layer with a tint overlay and can cut holes in it around chosen slots.
 * SetOverlayTint keeps one alpha per source and shows the highest. SetOverlayCutoutSlots rebuilds
 * the mask from pooled cut-out graphics and can jitter their scale. Cut-outs follow slots only
 * when positions are refreshed, which CheckUpdateTintCutouts does during screen transitions and
 * drags.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen {
    public partial class Formation {      
        struct CutoutInfo
        {
            public Drawable Cutout;
            public Vector2 Offset;
            /// <summary>
            /// Base scale that flicker jitters around, so repeated flickers do not drift.
            /// </summary>
            public Vector2 Scale;
            public bool Flicker;
        }

        private Dictionary<FormationSlot, CutoutInfo> overlayCutoutSlots = new Dictionary<FormationSlot, CutoutInfo>();
        /// <summary>
        /// Pools keyed by graphic name; cut-outs go back to the pool for their graphic when the
        /// slot set is rebuilt.
        /// </summary>
        private Dictionary<string, ObjectPool<Drawable, string>> slotCutoutPool = new Dictionary<string, ObjectPool<Drawable, string>>();

        /// <summary>
        /// The holder contains the mask at index 0 and the tint drawable, which the mask cuts into
        /// once any cut-out exists.
        /// </summary>
        private Drawable overlayTintHolder = new Drawable();
        private Drawable overlayTintMask = new Drawable();
        private Drawable overlayTintDrawable = new Drawable();
        private SimpleTimer flickerTimer = new SimpleTimer();
        
        /// <summary>
        /// Alpha per requesting source; the darkest one wins.
        /// </summary>
        private Dictionary<object, double> tintOverlays = new Dictionary<object, double>();
        private bool overlayTintMasked = false;

        private SimpleTimer fadeAllSlotsTimer = new SimpleTimer();

        /// <summary>
        /// Returns every previous cut-out to its pool before building the new set; a slot listed
        /// twice gets one cut-out. An empty set removes the mask, and the flicker timer restarts
        /// only when flicker is asked for.
        /// </summary>
        public void SetOverlayCutoutSlots(IEnumerable<FormationSlot> slots, string graphicName, bool flicker, float offsetX = 0, float offsetY = 0, float scaleX = 1f, float scaleY = 1f)
        {
            overlayCutoutSlots.Clear();
            while(overlayTintMask.NumChildren > 0)
            {
                Drawable child = overlayTintMask.getChildAt(0);
                overlayTintMask.removeChildAt(0);
                if (slotCutoutPool.ContainsKey(child.Graphic.Name))
                    slotCutoutPool[child.Graphic.Name].ReturnObject(child);
            }

            flickerTimer.Stop();
            foreach(var slot in slots)
            {
                if (!overlayCutoutSlots.ContainsKey(slot))
                {
                    if (!slotCutoutPool.ContainsKey(graphicName))
                        slotCutoutPool.Add(graphicName, new ObjectPool<Drawable, string>());

                    Drawable cutout = slotCutoutPool[graphicName].GetNextObject(graphicName);
                    cutout.ScaleX = scaleX;
                    cutout.ScaleY = scaleY;
                    overlayCutoutSlots.Add(slot, new CutoutInfo()
                    {
                        Cutout = cutout,
                        Offset = new Vector2(offsetX, offsetY),
                        Scale = new Vector2(scaleX, scaleY),
                        Flicker = flicker
                    });
                }
            }

            if (overlayCutoutSlots.Count == 0)
            {
                if (overlayTintMasked)
                {
                    overlayTintMasked = false;
                    overlayTintMask.RemoveFromParent();
                    overlayTintDrawable.ClearMasked();
                }
            }
            else
            {
                if (!overlayTintMasked)
                {
                    overlayTintMasked = true;
                    overlayTintHolder.addChildAt(overlayTintMask, 0);
                    overlayTintDrawable.SetMaskedBy(overlayTintMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Cutout);
                }

                foreach(var cutout in overlayCutoutSlots.Values)
                    overlayTintMask.addChild(cutout.Cutout);

                overlayTintMask.SetMask(ArtDef.MaskCutout.BLUR_DARK);

                if (flicker)
                    StartFlickerTimer();

                UpdateTintCutoutPositions();
            }
        }

        void StartFlickerTimer()
        {
            // Cubing the random fraction favours short delays: 0.5 gives 0.125 * 0.15, about 0.019
            // seconds.
            var rand = Math.Pow(Utils.RandomDouble(), 3);
            flickerTimer.Start((float)rand * .15f, DoFlicker);
        }

        /// <summary>
        /// Sets each cut-out to between 97.5% and 102.5% of its base scale per axis, then schedules
        /// the next flicker, repeating until the timer is stopped.
        /// </summary>
        void DoFlicker()
        {
            foreach (var cutout in overlayCutoutSlots.Values)
            {
                cutout.Cutout.ScaleX = cutout.Scale.x * (float)(Utils.RandomDouble() * .05 + .975);
                cutout.Cutout.ScaleY = cutout.Scale.y * (float)(Utils.RandomDouble() * .05 + .975);
            }

            StartFlickerTimer();
        }

        public void UpdateTintCutoutPositions()
        {
            foreach (var slot in overlayCutoutSlots.Keys)
                UpdateSlotTintCutout(slot);
        }

        /// <summary>
        /// A dragged slot's cut-out follows its drag clip; otherwise it sits on the slot position,
        /// plus the offset in both cases.
        /// </summary>
        public void UpdateSlotTintCutout(FormationSlot slot)
        {
            if (overlayCutoutSlots.ContainsKey(slot))
            {
                var cutout = overlayCutoutSlots[slot];
                if (slot.IsDragging)
                {
                    cutout.Cutout.X = slot.DragClip.X + cutout.Offset.x;
                    cutout.Cutout.Y = slot.DragClip.Y + cutout.Offset.y;
                }
                else
                {
                    Vector2 heroPos = slot.GetHeroGlobalPosition();
                    cutout.Cutout.X = slot.SlotPosition.x + cutout.Offset.x;
                    cutout.Cutout.Y = slot.SlotPosition.y + cutout.Offset.y;
                }
            }
        }

        /// <summary>
        /// A zero alpha removes a known source; for an unknown source it is stored but cannot raise
        /// the maximum.
        /// </summary>
        public void SetOverlayTint(object source, double alpha)
        {
            if (tintOverlays.ContainsKey(source) && alpha == 0)
            {
                tintOverlays.Remove(source);
            }
            else
            {
                tintOverlays[source] = alpha;
            }

            UpdateTintOverlay();
        }

        /// <summary>
        /// The box is sized to the screen divided by PlayerAreaScale so it covers the screen in the
        /// layer's units: width 1920 at scale 1.5 gives 1280. A maximum of 0 removes the holder
        /// entirely.
        /// </summary>
        void UpdateTintOverlay()
        {
            double maxAlpha = 0;
            foreach (var dictAlpha in tintOverlays.Values)
            {
                if (dictAlpha > maxAlpha)
                    maxAlpha = dictAlpha;
            }

            if (maxAlpha == 0)
                overlayTintHolder.RemoveFromParent();
            else
            {
                overlayTintDrawable.GetSprite().SetAsBox((int)Math.Ceiling(GameSettings.ScreenWidth / gameController.GameScreen.PlayerAreaScale),
                                                         (int)Math.Ceiling(GameSettings.ScreenHeight / gameController.GameScreen.PlayerAreaScale),
                                                         new Color(0, 0, 0, (float)maxAlpha),
                                                         new Color(0, 0, 0, (float)maxAlpha));
                                overlayTintDrawable.Alpha = (float)maxAlpha;
                gameController.GameScreen.CharacterLayer.addChild(overlayTintHolder);
            }
        }

        public void CheckUpdateTintCutouts()
        {
            if (gameController.Transistioning)
            {
                UpdateTintCutoutPositions();
            }              
            if (IsDragging && draggingSlot != null && draggingSlot.IsRealSlot)
            {
                UpdateSlotTintCutout(draggingSlot);
            }
        }
    }
}
