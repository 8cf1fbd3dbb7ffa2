/*
 * Flashes a filtered copy of a drawable. Init renders the drawable through a blur and a white
 * colorize filter into a cached graphic and loads it into two additive children, one of them
 * tinted. Go then runs three chained tweens, each OnFinish starting the next. Together they move
 * both children's alpha from 0 to 1, then to 0.38, then to 0, and the last one calls OnFinish.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display.Filters;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Display
{
	public class EffectGenericFlash : Drawable
	{
        public Action OnFinish;
        private List<Filter> filters = new List<Filter>();
        private FilterBlur blurFilter = new FilterBlur();
        private FilterColorize colorizeFilter = new FilterColorize();
        private Drawable flashGraphic = new Drawable();
        private Drawable flashColorGraphic = new Drawable();
        private SimpleTween tween = new SimpleTween();
        private List<float> alphaTargets = new List<float>() { 0.0f, 1.0f, 0.38f, 0f };
        private float speedMult;
        private int currentIndex;

        public EffectGenericFlash()
        {
            flashGraphic.GetSprite().Additive = true;
            flashColorGraphic.GetSprite().Additive = true;
            addChild(flashGraphic);
            addChild(flashColorGraphic);

            blurFilter.Init(15, 1);
            colorizeFilter.Init(Color.white);

            filters.Add(blurFilter);
            filters.Add(colorizeFilter);
        }

        public void Init(Drawable drawable, float flashTime, Color color)
        {
            // The stage durations 0.2, 0.2 and 0.3 add up to 0.7, so this scale makes the whole
            // flash last flashTime; 1.4 gives 0.4, 0.4 and 0.6 seconds. Init has to run before Go,
            // since speedMult otherwise stays 0.
            speedMult = flashTime / 0.7f;

            string filteredName = Filter.ApplyFiltersAndCache(drawable, filters);

            flashGraphic.LoadFromGraphicName(filteredName);
            flashColorGraphic.LoadFromGraphicName(filteredName);
            flashColorGraphic.Tint = color;
        }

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
            // currentIndex selects a pair of neighbouring targets; at 2 with value 0.5, alpha is 1
            // + 0.5 * (0.38 - 1) = 0.69.
            float start = alphaTargets[currentIndex - 1];
            float end = alphaTargets[currentIndex];
            flashGraphic.Alpha = start + value * (end - start);
            flashColorGraphic.Alpha = start + value * (end - start);
        }
    }
}
