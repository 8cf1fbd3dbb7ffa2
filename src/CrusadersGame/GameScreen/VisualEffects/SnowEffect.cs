/*
 * Draws full-screen snowfall from a near and a distant flake layer, with periodic wind gusts and a
 * drifting spawn rate. While it runs, it also bakes snow and tinting into the scrolling
 * background. StartEffect fades in, starts the self-repeating rate tween and the gust timer,
 * activates both emitters and registers preprocessors on the center, mid and far layers.
 * StopEffect unregisters them, undoes the ground snow on tracked drawables, deactivates the
 * emitters and fades out; Stopped raises OnDone once the fade and both particle systems report
 * finished.
 */
using CrusadersGame.GameScreen.Background;
using UnityEngine;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using System;
using UnityGameEngine.Display.LiveEffects;
using System.Collections.Generic;

namespace CrusadersGame.GameScreen.VisualEffects
{
    public class SnowEffect : FullScreenEffect
    {
        private readonly ParticleSystem bgSnow = new ParticleSystem();
        private readonly ParticleSystem snow = new ParticleSystem();

        private readonly SimpleTween fadeTween = new SimpleTween();
        private readonly CountWaiter waitForFinish = new CountWaiter();

        private readonly SimpleTween windAccelTween = new SimpleTween();
        private readonly SimpleTimer windGustTimer = new SimpleTimer();
        private readonly SimpleTween rateTween = new SimpleTween();

        /// <summary>
        /// Peak gust acceleration, re-rolled per gust and scaled from 0 to 1 by the gust tween.
        /// </summary>
        private Vector2 windAccel = new Vector2(100, 0);
        private GroundSnowEffect groundSnow = new GroundSnowEffect();
        /// <summary>
        /// One tint shared by both preprocessors; each sets its own colors right before baking.
        /// </summary>
        private BasicTintEffect bgTint = new BasicTintEffect();
        /// <summary>
        /// Center-layer drawables that received baked snow, kept so StopEffect can undo them.
        /// </summary>
        private HashSet<Drawable> groundSnowDrawables = new HashSet<Drawable>();

        public SnowEffect()
        {
            bgSnow.SortDepthIncludesYJitter = true;
            bgSnow.SortFromPosition = true;

            addChild(bgSnow.ParticleLayer);
            addChild(bgSnow);

            bgSnow.OnFinished += (ps) => { waitForFinish.WaitDone(); };
            bgSnow.SetParticleGraphics("Effect_Snowflake1", "Effect_Snowflake2");
            bgSnow.RemoveDrawablesWhenDone = false;

            bgSnow.TimeToLive = 10;
            bgSnow.SpawnRate = 200;
            bgSnow.InitialVelocity = new Vector2(0, 100);
            bgSnow.VelocityJitter = new Vector2(150, 30);
            bgSnow.AlphaLerp.SetOverride(0.55f);

            bgSnow.BaseScale = 0.5f;
            bgSnow.ScaleJitter = 0.15f;

            snow.SortDepthIncludesYJitter = true;
            snow.SortFromPosition = true;

            addChild(snow.ParticleLayer);
            addChild(snow);

            snow.OnFinished = (ps) => { waitForFinish.WaitDone(); };
            snow.SetParticleGraphics("Effect_Snowflake1", "Effect_Snowflake2");
            snow.RemoveDrawablesWhenDone = false;

            snow.TimeToLive = 10;

            snow.SpawnRate = 50;
            snow.InitialVelocity = new Vector2(0, 175);
            snow.VelocityJitter = new Vector2(250, 60);
            snow.AlphaLerp.SetOverride(0.7f);

            // Four repeats of an x-scale swing from 0.9 through 0 to -1 and back to 1, so flakes
            // flip side to side while y stays 1.
            for (int i = 0; i < 4; i++)
            {
                snow.ScaleLerp.Add(new Vector2(0.9f, 1));
                snow.ScaleLerp.Add(new Vector2(0, 1));
                snow.ScaleLerp.Add(new Vector2(-0.9f, 1));
                snow.ScaleLerp.Add(new Vector2(-1, 1));
                snow.ScaleLerp.Add(new Vector2(-0.9f, 1));
                snow.ScaleLerp.Add(new Vector2(0, 1));
                snow.ScaleLerp.Add(new Vector2(0.9f, 1));
                snow.ScaleLerp.Add(new Vector2(1.0f, 1));
            }
            
            snow.ScaleJitter = 0.35f;

            Alpha = 0;
        }

        public override void Resize(int width, int height)
        {
            // Flakes spawn 300 to 500 px above the top, higher than rain, since they fall slowly.
            snow.SpawnShape = ParticleSystem.GetBoxSpawnShape(new Rect(-100, -500, width + 450, 200));
            snow.LiveArea = new Rect(-400, -100, width + 800, height + 200);

            bgSnow.SpawnShape = ParticleSystem.GetBoxSpawnShape(new Rect(-100, -500, width + 200, 200));
            // Distant flakes live only in the top 30% of the screen.
            bgSnow.LiveArea = new Rect(-400, 0, width + 800, height * 0.3f);
        }

        protected override void StartEffect()
        {
            // Fade in at one unit per second from the current alpha.
            fadeTween.Init(UpdateFade, SimpleTween.EaseLinear, Alpha, 1, 1 - Alpha);
            fadeTween.OnFinish = null;

            if (!rateTween.Active)
            {
                StartRateTween();
            }

            snow.Activate();
            bgSnow.Activate();

            // The first gust comes 4 s after start.
            StartWindGustTimer();

            // The center layer gets ground snow plus tint; mid and far get only a bluish tint.
            controller.Area.ScrollingBackground.CenterLayer.AddBackgroundPreprocessor(AddGroundSnow);
            controller.Area.ScrollingBackground.MidLayer.AddBackgroundPreprocessor(AddBGTint);
            controller.Area.ScrollingBackground.FarLayer.AddBackgroundPreprocessor(AddBGTint);
        }

        private void AddGroundSnow(ScrollingBackgroundLayer layer, Drawable d)
        {
            bgTint.Tint = new Color(0.7882353f, 0.83137256f, 1, 1);
            bgTint.HSVPreMultProperty.Value = new Vector3(1, 0.59f, 1.12f);
            bgTint.HSVPostMultProperty.Value = new Vector3(1, 1, 1.22f);
            groundSnow.SnowPercent.Value = 1f;

            d.AddLiveEffect(groundSnow);
            d.AddLiveEffect(bgTint);

            // Bounds read before baking become the mouse rect, so hit testing keeps the pre-bake
            // area.
            Rect defaultBounds = d.GetBounds();

            d.BakeLiveEffects();
            d.AdditionalMouseRect = defaultBounds;

            groundSnowDrawables.Add(d);

            layer.BackgroundClipsNeedReload();
        }
        private void AddBGTint(ScrollingBackgroundLayer layer, Drawable d)
        {
            bgTint.Tint = new Color(134f / 255, 152f / 255, 218f / 255, 1);
            bgTint.HSVPreMultProperty.Value = new Vector3(1, 0.18f, 1.21f);
            bgTint.HSVPostMultProperty.Value = new Vector3(1, 0.61f, 1.24f);

            d.AddLiveEffect(bgTint);
            d.BakeLiveEffects();
        }

        private void WindGust()
        {
            // x lies in -250 to 250; y lies in -100 to 0, and squaring the roll biases it toward
            // weak upward pushes (a roll of 0.5 gives -25).
            windAccel.x = (float)Utils.RandomDouble() * 500 - 250;
            windAccel.y = (float)Math.Pow(Utils.RandomDouble(), 2) * -100;

            // Ramps up over 1.2 s; FinishedGustFirstHalf ramps down over 1.2 s and restarts the 4
            // s wait, so gusts recur about every 6.4 s.
            windAccelTween.Init(UpdateWindAccel, SimpleTween.QuadEaseIn, 0, 1, 1.2f);
            windAccelTween.OnFinish = FinishedGustFirstHalf;
        }

        private void FinishedGustFirstHalf()
        {
            windAccelTween.Init(UpdateWindAccel, SimpleTween.QuadEaseOut, 1, 0, 1.2f);
            windAccelTween.OnFinish = StartWindGustTimer;
        }

        private void StartWindGustTimer()
        {
            windGustTimer.Start(4, WindGust);
        }

        private void UpdateWindAccel(float val)
        {
            snow.AccelerationLerp.SetOverride(windAccel * val);
            bgSnow.AccelerationLerp.SetOverride(windAccel * val);
        }

        private void UpdateFade(float val)
        {
            Alpha = val;
        }

        private void StartRateTween()
        {
            // Targets a near-layer rate of 10 to 50 over 3 to 7 s; bgSnow follows at 2.7 times, 27
            // to 135.
            rateTween.Init(UpdateRate, SimpleTween.QuadEaseInOut, snow.SpawnRate, (float)Utils.RandomDouble() * 40 + 10, 3.0f + (float)Utils.RandomDouble() * 4);
            rateTween.OnFinish = StartRateTween;
        }

        private void UpdateRate(float val)
        {
            snow.SpawnRate = val;
            bgSnow.SpawnRate = val * 2.7f;
        }

        protected override void StopEffect()
        {
            waitForFinish.Init(Stopped, CountWaiter.CountWaiterMode.WaitForGo);
            // Three completions: OnFinished from snow and bgSnow, plus the fade.
            waitForFinish.WaitMany(3);

            fadeTween.Stop();
            fadeTween.Init(UpdateFade, SimpleTween.EaseLinear, Alpha, 0, Alpha);
            fadeTween.OnFinish = waitForFinish.WaitDone;

            windGustTimer.Stop();
            windAccelTween.Stop();

            snow.Deactivate();
            bgSnow.Deactivate();

            waitForFinish.Go();

            controller.Area.ScrollingBackground.CenterLayer.RemoveBackgroundPreprocessor(AddGroundSnow);
            controller.Area.ScrollingBackground.MidLayer.RemoveBackgroundPreprocessor(AddBGTint);
            controller.Area.ScrollingBackground.FarLayer.RemoveBackgroundPreprocessor(AddBGTint);

            // Ground-snow drawables lose their baked frame and mouse rect, and the set is emptied
            // so the next start tracks only new ones.
            foreach (var d in groundSnowDrawables)
            {
                d.RemoveBakedFrame();
                d.AdditionalMouseRect = null;
            }
            groundSnowDrawables.Clear();
        }

        private void Stopped()
        {
            rateTween.Stop();

            if (OnDone is not null)
            {
                OnDone(this);
            }
        }
    }
}
