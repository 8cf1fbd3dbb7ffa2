/*
 * Loads a layered background graphic and, once it has loaded, moves its parts into four parallax
 * containers, starts the star and fire animations and a looping fire flicker, and raises OnLoaded.
 * Loading is asynchronous, so UpdateFire and UpdatePosition do nothing until the layers exist.
 * PositionBasedOnScreenSize scales the whole background to the screen width and sets the pan
 * distance. PanUp and PanDown run a 0→1 tween through PanUpPercent and raise OnPanComplete at the
 * end.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ResetScreen
{
    public class ResetBackground : Drawable
    {
        public Action OnLoaded;
        public Action OnPanComplete;

        private Drawable background = new Drawable();
        private List<List<Drawable>> paralaxLayerItems = new List<List<Drawable>>();
        private List<Drawable> paralaxLayers = new List<Drawable>();
        private List<Drawable> fireParts;
        /// <summary>
        /// Pan distance in unscaled units; PositionBasedOnScreenSize replaces this default.
        /// </summary>
        private int panMaxYOffset = 1080;
        private bool loaded = false;

        private SimpleTween fireTween = new SimpleTween();
        private SimpleTween panTween = new SimpleTween();

        public ResetBackground()
        {
            background.OnGraphicLoaded += GraphicLoaded;
            background.LoadFromGraphicID(748, -1, -1);
        }

        public void PositionBasedOnScreenSize(int width, int height)
        {
            // Example, 1915 x 1080: scale 1, Y = -2200 + 1080 = -1120, panMaxYOffset = -(-1120 +
            // 5) / 1 = 1115. The offset is divided by scale because the layers move inside this
            // scaled container.
            float scale = width/1915f;

            ScaleX = scale;
            ScaleY = scale;

            X = -1;
            Y = -2200 * scale + height;

            panMaxYOffset = -(int)((Y+5)/scale);
        }

        void GraphicLoaded(Drawable graphic)
        {
            loaded = true;

            // Container order matters to UpdatePosition: 0 is background plus stars, 1 farground,
            // 2 midground plus fire, 3 foreground.
            paralaxLayerItems.Add(background.childrenByPartialName("background"));
            var stars = background.childrenByPartialName("star");
            paralaxLayerItems[0].AddRange(stars);
            foreach (Drawable star in stars)
            {
                star.gotoAndPlay(0);
            }

            paralaxLayerItems.Add(background.childrenByPartialName("farground"));
            paralaxLayerItems.Add(background.childrenByPartialName("midground"));
            paralaxLayerItems[2].AddRange(background.childrenByPartialName("fire"));
            paralaxLayerItems.Add(background.childrenByPartialName("foreground"));

            fireParts = background.childrenByPartialName("fire");
            foreach (Drawable fire in fireParts)
            {
                fire.gotoAndPlay(0);
            }

            foreach (List<Drawable> layer in paralaxLayerItems)
            {
                Drawable container = new Drawable();

                foreach (Drawable item in layer)
                {
                    container.addChild(item);
                }

                paralaxLayers.Add(container);
                addChild(container);
            }

            StartFire();

            if (OnLoaded != null)
            {
                OnLoaded();
            }
        }

        public void StartFire()
        {
            // Runs from 0 to 20π over 2 seconds, which is ten sine cycles, and restarts itself
            // from OnFinish, so the flicker loops until StopFire.
            fireTween.Init(UpdateFire, SimpleTween.EaseLinear, 0f, (float)Math.PI * 2f * 10f, 2f);
            fireTween.OnFinish = StartFire;
        }

        public void StopFire()
        {
            fireTween.Stop();
        }

        public void UpdateFire(float x)
        {
            if(!loaded)
            {
                return;
            }

            foreach (Drawable fire in fireParts)
            {
                // Alpha swings between 0.9 and 1.1 as sin(x) goes from 1 to -1.
                fire.Alpha = 1f - (float) Math.Sin(x) * 0.1f;
            }
        }

        public void PanUp(float time)
        {
            // Restarts the flicker in case StopFire was called before the pan.
            StartFire();

            panTween.Init(PanUpPercent, SimpleTween.EaseLinear, 0f, 1f, time);
            panTween.OnFinish = PanComplete;
        }

        void PanComplete()
        {
            if (OnPanComplete != null)
            {
                OnPanComplete();
            }
        }

        public void PanUpPercent(float percent)
        {
            float yOffset = panMaxYOffset*percent;

            UpdatePosition(yOffset);
        }

        public void UpdatePosition(float offset)
        {
            if(!loaded)
            {
                return;
            }
            
            // Nearer layers move more. Example, offset 1115: 1115, 1338, 1672.5 and 2230.
            paralaxLayers[0].Y = offset;
            paralaxLayers[1].Y = offset*1.2f;
            paralaxLayers[2].Y = offset*1.5f;
            paralaxLayers[3].Y = offset*2f;
            
        }

        public void PanDown(float time)
        {
            // Same 0→1 tween, fed 1 - p so the offset runs from panMaxYOffset back to 0; unlike
            // PanUp it does not restart the fire.
            panTween.Init((float p) => { PanUpPercent(1f - p); }, SimpleTween.EaseLinear, 0f, 1f, time);
            panTween.OnFinish = PanComplete;
        }

    }
}
