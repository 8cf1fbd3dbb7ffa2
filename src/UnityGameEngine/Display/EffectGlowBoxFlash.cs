/*
 * Flashes a nine-sliced glow box around a rectangle. A white and a colored additive copy of the
 * corner graphic are sized to the rectangle plus feathering and start at alpha 0. Go then runs the
 * same three-stage alpha tween as the generic flash, 0 to 1, 1 to 0.38 and 0.38 to 0, and the last
 * stage calls OnFinish.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display
{
	public class EffectGlowBoxFlash : Drawable
	{
        int width, height;
        float totalTime;
        public Action OnFinish;
        public EffectGlowBoxFlash()
        {
            // The glow box drawables are field initializers, so they exist before this constructor
            // body runs even though they are declared later.
            glowBoxWhite.GetSprite().Additive = true;
            glowBoxColor.GetSprite().Additive = true;
            addChild(glowBoxWhite);
            addChild(glowBoxColor);
            // Blue stays the glow color until Init with a color or SetGlowColor sets another.
            glowBoxColor.Tint = Color.blue;
        }
        
        Drawable glowBoxWhite = new Drawable("GlowBox_Corner");
        Drawable glowBoxColor = new Drawable("GlowBox_Corner");
        Rect nineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);
        public void Init(float time, int width, int height, Color? c = null, int xFeathering = 30, int yFeathering = 33)
        {
            // Rectangles narrower than 75 use the smaller corner graphic.
            if (width < 75)
            {
                glowBoxWhite.LoadFromGraphicName("GlowBox_CornerSmall");
                glowBoxColor.LoadFromGraphicName("GlowBox_CornerSmall");
            }
            else
            {
                glowBoxWhite.LoadFromGraphicName("GlowBox_Corner");
                glowBoxColor.LoadFromGraphicName("GlowBox_Corner");
            }
            
            glowBoxWhite.NineRect = nineRect;
            glowBoxColor.NineRect = nineRect;

            // The box grows by the feathering on every side; width 100, height 50 and the defaults
            // give X -30, Y -33 and a size of 160 by 116.
            glowBoxWhite.X = -xFeathering;
            glowBoxWhite.Y = -yFeathering;
            glowBoxWhite.Width = width + xFeathering * 2;
            glowBoxWhite.Height = height + yFeathering * 2;

            glowBoxColor.X = glowBoxWhite.X;
            glowBoxColor.Y = glowBoxWhite.Y;
            glowBoxColor.Width = glowBoxWhite.Width;
            glowBoxColor.Height = glowBoxWhite.Height;

            // Stage durations sum to 0.7, so the whole flash lasts time; without Init, speedMult
            // stays 1 and the flash lasts 0.7.
            speedMult = time / 0.7f;
            
            // Starting at alpha 0 keeps the box invisible until Go runs.
            glowBoxWhite.Alpha = alphaTargets[0];
            glowBoxColor.Alpha = alphaTargets[0];

            if (c != null) SetGlowColor(c.Value);
        }
        public void SetGlowColor(Color c)
        {
            glowBoxColor.Tint = c;
        }

        int currentIndex;
        SimpleTween tween = new SimpleTween();
        List<float> alphaTargets = new List<float>() { 0.0f, 1.0f, 0.38f, 0f };//Our animations are: glow box from 0 alpha to 1 alpha, glow box from 1 alpha to 0.38 alpha, glow box from 0.38 alpha to 0 alpha

        float speedMult = 1f;
        public void Go()
        {
            currentIndex = 1;
            tween.Init(AnimateFilterUpdate, SimpleTween.QuadEaseIn, 0, 1, 0.2f * speedMult);
            tween.OnFinish = FlashFadeInMid;
        }

        public void FlashFadeInMid()
        {
            currentIndex = 2;
            tween.Init(AnimateFilterUpdate, SimpleTween.QuadEaseIn, 0, 1, 0.2f * speedMult);
            tween.OnFinish = ReturnFilterToNormal;
        }

        public void ReturnFilterToNormal()
        {
            currentIndex = 3;
            tween.Init(AnimateFilterUpdate, SimpleTween.QuadEaseIn, 0, 1, 0.3f * speedMult);
            tween.OnFinish = Finished;
        }

        public void Finished()
        {
            if (OnFinish != null) OnFinish();
        }

        void AnimateFilterUpdate(float value)
        {
            float start = alphaTargets[currentIndex - 1];
            float end = alphaTargets[currentIndex];
            // Linear blend between the stage's two targets, driven by the eased 0 to 1 value from
            // the tween.
            float adjustedValue = start + value * (end - start);

            glowBoxWhite.Alpha = adjustedValue;
            glowBoxColor.Alpha = adjustedValue;
        }
    }
}
