/*
 * Draws full-screen rain: two layers of falling drops, a dark gradient, a looping ambient sound
 * and optional lightning flashes. The distant layer is slow and dense; each drop in the near, fast
 * layer spawns a splash when it expires. StartEffect fades the effect in, starts self-repeating
 * tweens that drift the wind and the spawn rate, and activates the emitters. StopEffect fades out
 * and deactivates them, and Stopped raises OnDone only after the fade and the three particle
 * systems report finished. Lightning comes in bursts driven by one timer, where each flash lowers
 * the chance of another, and the static instance lets SetLightning and the flashing-effects option
 * reach the last constructed effect.
 */
using System;
using CrusadersGame.GameScreen.Background;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Display.LiveEffects;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.VisualEffects
{
    public class RainEffect : FullScreenEffect
    {
        /// <summary>
        /// Dark gradient box behind the rain, sized in Resize.
        /// </summary>
        private readonly Drawable darkBackground = new Drawable();

        /// <summary>
        /// Distant layer: slow (700 px/s), small, long-lived drops whose spawn rate UpdateRate
        /// keeps at twice rain's.
        /// </summary>
        private readonly ParticleSystem bgRain = new ParticleSystem();
        private readonly ParticleSystem rain = new ParticleSystem();
        /// <summary>
        /// Spawned from each expiring rain drop through AddParticleFinishSpawner in the
        /// constructor.
        /// </summary>
        private readonly ParticleSystem splash = new ParticleSystem();

        private readonly LightningEffect lightning = new LightningEffect();
        private AudioSource ambientSound;

        private readonly SimpleTween fadeTween = new SimpleTween();
        /// <summary>
        /// Collects the fade and particle-system completions during StopEffect, then calls Stopped.
        /// </summary>
        private readonly CountWaiter waitForFinish = new CountWaiter();

        private readonly SimpleTimer lightningTimer = new SimpleTimer();
        private readonly SimpleTween windTween = new SimpleTween();
        private readonly SimpleTween rateTween = new SimpleTween();
        private readonly SimpleTween lightningEffectTween = new SimpleTween();

        private bool useLightning;
        /// <summary>
        /// Last constructed effect; the static lightning entry points act on it and do nothing
        /// before one exists.
        /// </summary>
        private static RainEffect instance;

        private float wind;
        /// <summary>
        /// Threshold for the next flash in a burst; 2 is above any unit-range roll of RandomDouble,
        /// so the first flash of a burst is certain.
        /// </summary>
        private float lightningChance = 2;
        /// <summary>
        /// Whether the running burst reschedules timed lightning when it ends: true from a timed
        /// burst, false from DoLightningNow, null when unclaimed; reset to null when a burst ends.
        /// </summary>
        private bool? restartLightning;

        public bool UseLightning { get { return useLightning; } }

        public RainEffect()
        {
            instance = this;

            addChild(darkBackground);

            bgRain.SortDepthIncludesYJitter = true;
            bgRain.SortFromPosition = true;
            addChild(bgRain.ParticleLayer);
            addChild(bgRain);
            bgRain.OnFinished += (ps) => { waitForFinish.WaitDone(); };
            bgRain.SetParticleGraphic("Effect_Rain");
            bgRain.RemoveDrawablesWhenDone = false;
            bgRain.TimeToLive = 10;
            bgRain.SpawnRate = 300;
            bgRain.InitialVelocity = new Vector2(0, 700);
            bgRain.VelocityJitter = new Vector2(0, 180);
            bgRain.BaseScaleX = 0.2f;
            bgRain.BaseScaleY = 0.4f;
            bgRain.ScaleJitter = 0.15f;
            bgRain.TintLerp.Add(new Color(0.7f, 0.7f, 0.7f));

            rain.SortDepthIncludesYJitter = true;
            rain.SortFromPosition = true;
            addChild(rain.ParticleLayer);
            addChild(rain);
            rain.OnFinished = (ps) => { waitForFinish.WaitDone(); };
            rain.SetParticleGraphic("Effect_Rain");
            rain.RemoveDrawablesWhenDone = false;
            rain.TimeToLive = 0.5f;
            rain.SpawnRate = 150;
            rain.InitialVelocity = new Vector2(0, 1200);
            rain.VelocityJitter = new Vector2(0, 280);
            rain.BaseScaleX = 0.5f;
            rain.BaseScaleY = 1.4f;
            rain.ScaleJitter = 0.5f;
            rain.TintLerp.Add(new Color(0.7f, 0.7f, 0.7f));

            addChild(splash.ParticleLayer);
            addChild(splash);
            splash.OnFinished = (ps) => { waitForFinish.WaitDone(); };
            splash.SetParticleGraphic("Effect_Rain_Splash");
            splash.RemoveDrawablesWhenDone = false;
            splash.TimeToLive = -1;
            splash.DoneOnFinishAnimation = true;
            splash.BaseScale = 1.4f;
            splash.ScaleJitter = 0.5f;

            addChild(splash);
            rain.AddParticleFinishSpawner(splash);

            // Starts invisible; StartEffect fades Alpha up to 1.
            Alpha = 0;
        }

        public static void SetLightning(bool useLightning)
        {
            if (instance == null)
            {
                return;
            }

            instance.useLightning = useLightning;

            // Lightning runs only when requested and flashing effects are allowed; otherwise the
            // pending timer, the flash tween and any applied flash are cleared.
            if (useLightning && !UserOptions.DisableFlashingEffects)
            {
                instance.WaitToStartLightning();
            }
            else
            {
                instance.lightningTimer.Stop();
                instance.lightningEffectTween.Stop();
                instance.RemoveLightning();
            }

            // Re-roll the rate target with the random part of its duration scaled by 0.3 (3 to 4.2
            // s instead of 3 to 7 s), so the rate soon reflects the new setting.
            instance.StartRateTween(0.3f);
        }

        /// <summary>
        /// Re-applies the stored setting so toggling the option takes effect at once, stopping or
        /// restarting lightning.
        /// </summary>
        public static void DisableFlashingEffectsChanged()
        {
            if (instance != null)
            {
                SetLightning(instance.useLightning);
            }
        }

        public override void Resize(int width, int height)
        {
            darkBackground.GetSprite().SetAsBox(
                width, (int)(height * 0.8),
                new Color(0.25f, 0.25f, 0.25f, 0),
                new Color(0.25f, 0.25f, 0.25f, 0.85f));

            // Drops spawn in a strip above the screen that reaches 450 px past the right edge,
            // where leftward wind (targets run from -250 to 100) carries them into view.
            rain.SpawnShape = ParticleSystem.GetBoxSpawnShape(new Rect(-100, -300, width + 450, 200));
            rain.LiveArea = new Rect(-400, -100, width + 800, height + 200);
            // Drops live just long enough to fall height-140 px at base speed: for a 1080 px
            // screen, 940 / 1200 ≈ 0.78 s.
            rain.TimeToLive = ((height - 140) / rain.InitialVelocity.y);

            bgRain.SpawnShape = ParticleSystem.GetBoxSpawnShape(new Rect(-100, -300, width + 200, 200));
            // Distant drops are confined to the top 30% of the screen.
            bgRain.LiveArea = new Rect(-400, 0, width + 800, height * 0.3f);
        }

        protected override void StartEffect()
        {
            // Fade from the current alpha to 1 at one unit per second: from 0.4 it takes 0.6 s, so
            // restarting during a fade-out continues from there.
            fadeTween.Init(UpdateFade, SimpleTween.EaseLinear, Alpha, 1, 1 - Alpha);
            fadeTween.OnFinish = null;

            // Wind and rate tweens chain themselves and are stopped only in Stopped; if a stop is
            // still fading, they are still active and keep running instead of being reset.
            if (!windTween.Active)
            {
                StartWindTween();
            }
            if (!rateTween.Active)
            {
                StartRateTween();
            }

            if (useLightning && !UserOptions.DisableFlashingEffects)
            {
                WaitToStartLightning();
            }

            rain.Activate();
            bgRain.Activate();

            // Looping is set only when PlaySound returns a source.
            ambientSound = SoundPlayer.Instance.PlaySound("LightRainwithThunder", 0.5f, false, 1.0f);
            if (ambientSound != null)
                ambientSound.loop = true;
        }

        private void UpdateFade(float val)
        {
            Alpha = val;
        }

        private void WaitToStartLightning()
        {
            lightningChance = 2;
            // Waits 5 seconds, then starts a burst that asks to be rescheduled when it ends.
            lightningTimer.Start(5.0f + (float)Utils.RandomDouble() * 0.0f, () => DoLightning(true));
        }

        /// <summary>
        /// One step of a burst: a passing roll flashes, multiplies the chance by 0.25 to 0.65 and
        /// rolls again after a short gap; a failing roll ends the burst. Example: 2 passes and
        /// becomes 2 × 0.5 = 1, which still passes and becomes 0.5, then any roll above 0.5 ends
        /// it.
        /// </summary>
        private void DoLightning(bool? restartAfter)
        {
            if (restartAfter != null)
            {
                // True always wins; false is recorded only when nothing is set, so DoLightningNow
                // during a timed burst keeps its restart.
                if (restartAfter.Value)
                {
                    restartLightning = true;
                }
                else if (restartLightning == null)
                {
                    restartLightning = false;
                }
            }

            if ((float)Utils.RandomDouble() <= lightningChance)
            {
                ApplyLightning();

                lightningChance *= Math.Min(0.85f, 0.25f + (float)Utils.RandomDouble() * 0.4f);
                // The first pause grows as the chance falls, by (1 - chance) / 4 + 0.1: at chance
                // 1 it is 10 to 15 ms, at 0.25 it is 0.2875 × that base, about 29 to 43 ms.
                lightningTimer.Start((0.1f + (float)Utils.RandomDouble() * 0.05f) * ((1f - lightningChance) / 4f + 0.1f), WaitForNextFlash);
            }
            else
            {
                bool restart = (restartLightning != null && restartLightning.Value);
                restartLightning = null;

                if (restart) WaitToStartLightning();
            }
        }

        /// <summary>
        /// A lone flash that starts no burst and schedules nothing; ignored when flashing effects
        /// are disabled.
        /// </summary>
        public void DoSingleLightningStrike()
        {
            if (UserOptions.DisableFlashingEffects)
                return;

            ApplyLightning();
        }

        public void DoLightningNow()
        {
            if (UserOptions.DisableFlashingEffects)
                return;

            // Resetting the chance makes the first flash certain; false starts a burst that does
            // not schedule timed lightning unless a timed burst already asked for it.
            lightningChance = 2;
            DoLightning(false);
        }

        private void ApplyLightning()
        {
            controller.GameScreen.GameWorldLayer.AddLiveEffect(lightning);
            // Restarting the tween makes an overlapping flash fade again from full strength, and
            // the direct UpdateLightningEffect(0) applies full strength at once instead of on the
            // first tween tick.
            lightningEffectTween.Stop();
            lightningEffectTween.Init(UpdateLightningEffect, SimpleTween.EaseLinear, 0, 1, 0.45f);
            lightningEffectTween.OnFinish = RemoveLightning;
            UpdateLightningEffect(0);
        }

        private void RemoveLightning()
        {
            controller.GameScreen.GameWorldLayer.RemoveLiveEffect(lightning);
        }

        /// <summary>
        /// Flash curve over t from 0 to 1 (0.45 s): full strength for the first 5%, then a power
        /// falloff rescaled so t = 0.3 gives 0.6 and t = 1 gives 0.
        /// </summary>
        private void UpdateLightningEffect(float t)
        {
            if (t < 0.05f)
            {
                lightning.ApplyPercent.Value = 1;
            }
            else
            {
                t = (t - 0.3f) / 0.7f;
                lightning.ApplyPercent.Value = (float)Math.Pow(1f - t, 3.7) * 0.6f;
            }
        }

        private void WaitForNextFlash()
        {
            // Gap of 80 to 230 ms, then the burst continues without touching its restart flag.
            lightningTimer.Start(0.08f + (float)Utils.RandomDouble() * 0.15f, () => DoLightning(null));
        }

        private void StartWindTween()
        {
            // Each tween runs 2 to 5 s from the current wind to a new target, so wind changes
            // without jumps.
            windTween.Init(UpdateWind, SimpleTween.QuadEaseInOut, wind, (float)Utils.RandomDouble() * -350 + 100, 2.0f + (float)Utils.RandomDouble() * 3);
            windTween.OnFinish = StartWindTween;
        }

        private void UpdateWind(float val)
        {
            wind = val;

            // The background's scroll speed adds drift: a speed of 20 subtracts 200 px/s.
            float worldSpeed = controller.Area.Active ? controller.Area.ScrollingBackground.Speed : 0;
            float fWind = wind + worldSpeed * -10;

            rain.ExtraVelocityLerp.SetOverride(new Vector2(fWind, 0));
            // Drops tilt along their drift against a nominal fall of 1600: fWind 0 gives atan2 of
            // 90° and rotation 0, fWind 1600 gives 45° and rotation 45.
            rain.RotationLerp.SetOverride(-(float)Math.Atan2(1600, fWind) * 180 / (float)Math.PI + 90);
            bgRain.ExtraVelocityLerp.SetOverride(new Vector2(fWind * 0.5f, 0));
            bgRain.RotationLerp.SetOverride(-(float)Math.Atan2(1600, fWind) * 180 / (float)Math.PI + 90);
        }

        private void StartRateTween()
        {
            StartRateTween(1f);
        }

        /// <summary>
        /// Targets a spawn rate of 40 to 260 (26 to 169 without lightning) from the current rate;
        /// OnFinish uses the one-argument overload, so chained tweens take the full 3 to 7 s.
        /// </summary>
        private void StartRateTween(float timeMult)
        {
            // SetLightning can call this while a tween is running, so the old one is stopped
            // first.
            rateTween.Stop();

            float endRate = (float)Utils.RandomDouble() * 220 + 40;

            if (!UseLightning)
            {
                endRate *= 0.65f;
            }

            rateTween.Init(UpdateRate, SimpleTween.QuadEaseInOut, rain.SpawnRate, endRate, 3.0f + (float)Utils.RandomDouble() * 4 * timeMult);
            rateTween.OnFinish = StartRateTween;
        }

        private void UpdateRate(float val)
        {
            rain.SpawnRate = val;
            // The distant layer always spawns twice as fast as the near one.
            bgRain.SpawnRate = val * 2;
        }

        protected override void StopEffect()
        {
            // Four completions are awaited: OnFinished from rain, bgRain and splash, plus the
            // fade's OnFinish; Go comes only after everything is wired and deactivated.
            waitForFinish.Init(Stopped, CountWaiter.CountWaiterMode.WaitForGo);
            waitForFinish.WaitMany(4);

            // Fades to 0 in Alpha seconds, keeping the one-unit-per-second rate.
            fadeTween.Init(UpdateFade, SimpleTween.EaseLinear, Alpha, 0, Alpha);
            fadeTween.OnFinish = waitForFinish.WaitDone;

            lightningTimer.Stop();

            controller.GameScreen.GameWorldLayer.RemoveLiveEffect(lightning);

            rain.Deactivate();
            bgRain.Deactivate();

            waitForFinish.Go();

            if (ambientSound != null)
                ambientSound.Stop();
        }

        /// <summary>
        /// Runs after fade-out and all particles finish; ends the endless wind and rate chains and
        /// reports through OnDone.
        /// </summary>
        private void Stopped()
        {
            windTween.Stop();
            rateTween.Stop();

            if (OnDone is not null)
            {
                OnDone(this);
            }
        }
    }
}
