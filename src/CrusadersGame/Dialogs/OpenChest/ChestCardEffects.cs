/*
 * Drives the smoke, glow and particle effects around one chest card through its reveal. Init
 * detaches from any earlier card and clears CanStart, so a caller must set CanStart after Init
 * before BackgroundSmokeOn or PullInParticlesOn will do anything. SetParticleLayerToCardsParent
 * moves the particle system and glow into the card's parent and builds the effectors. After that,
 * each effect method swaps which single effector acts on the shared particle system: push for
 * smoke, pull for the pull-in burst, wind for flipping. FadeOutEffectsOff ends the sequence by
 * fading the glow and calling Dismiss, which detaches everything.
 */
using System;
using CrusadersGame.GameScreen.VisualEffects;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.OpenChest
{
    public class ChestCardEffects : Drawable
    {
        /// <summary>
        /// Gate checked by BackgroundSmokeOn and PullInParticlesOn. Dismiss clears it, and this
        /// class never sets it.
        /// </summary>
        public bool CanStart;
        private GameScreen.Loot.ChestCard parentCard;
        private ParticleSystem particleSystem = new ParticleSystem();
        private Drawable cardGlow = new Drawable("CardGlow");
        private ParticleEffectorForceFromPosition pushEffector = new ParticleEffectorForceFromPosition(Vector2.zero);
        private ParticleEffectorForceFromPosition pullEffector = new ParticleEffectorForceFromPosition(Vector2.zero);
        private ParticleEffector windEffector = new ParticleEffector();
        /// <summary>
        /// Base wind force, scaled per particle in WindUpdate.
        /// </summary>
        private Vector2 wind = new Vector2(600, 0);
        private UnityGameEngine.Utilities.SimpleTween alphaTween = new UnityGameEngine.Utilities.SimpleTween();
        /// <summary>
        /// Keeps BackgroundSmokeOn and BackgroundSmokeOff from repeating themselves.
        /// </summary>
        private bool smokeOn;

        public ChestCardEffects()
        {
            cardGlow.MouseEnabled = false;
            cardGlow.Additive = true;
            particleSystem.ParticleLayer.MouseEnabled = false;
            particleSystem.ParticleLayer.MouseChildren = false;
            addChild(particleSystem);
            addChild(particleSystem.ParticleLayer);
            particleSystem.RemoveDrawablesWhenDone = false;
        }

        /// <summary>
        /// Dismiss runs first, so an instance reused for another card starts detached, with no
        /// effectors and CanStart false.
        /// </summary>
        public void Init(GameScreen.Loot.ChestCard parentCard)
        {
            Dismiss();
            this.parentCard = parentCard;
            parentCard.addChild(this);
            SetupParticleSystem();
        }

        private void SetupParticleSystem()
        {
            particleSystem.SetParticleGraphic("SmokeEffect");
            particleSystem.ParticleLayer.Additive = true;
            // Particles spawn in the 20-unit band between a rectangle inset 20 from the card edges
            // and one inset 40. For a 200 by 300 card that is between (20,20,160,260) and
            // (40,40,120,220).
            var boundBox = new Rect(20, 20, parentCard.CardWidth - 40, parentCard.CardHeight - 40);
            var innerBox = new Rect(40, 40, parentCard.CardWidth - 80, parentCard.CardHeight - 80);
            particleSystem.SpawnShape = ParticleSystem.GetBoxSpawnShape(boundBox, innerBox);
            particleSystem.SpawnRate = 100;
            particleSystem.AlphaLerp = new UnityGameEngine.Utilities.FloatLerpSet();
            // Alpha starts at 0, jumps to 0.75 by 5% of life, then fades to 0.
            particleSystem.AlphaLerp.Add(0);
            particleSystem.AlphaLerp.Add(.75f, .05f);
            particleSystem.AlphaLerp.Add(0, 1);
            particleSystem.ScaleLerp = new UnityGameEngine.Utilities.Vector2LerpSet();
            particleSystem.ScaleLerp.Add(new Vector2(1, 1));
            particleSystem.ScaleLerp.Add(new Vector2(2, 2));
            particleSystem.VelocityJitter = new Vector2(60, 60);
            particleSystem.RotationJitter = 30;
            particleSystem.ScaleJitter = .1f;
            particleSystem.TimeToLive = 2;
            particleSystem.ParticleEffectors.Clear();
        }


        /// <summary>
        /// Does nothing until Init has bound a card. Card X and Y are treated as the centre, so the
        /// particle system and glow are placed at the card's top-left corner. A failure while
        /// re-parenting is logged and swallowed, and the effectors are still set up afterwards.
        /// </summary>
        public void SetParticleLayerToCardsParent(int layer)
        {
            if (parentCard == null)
            {
                return;
            }

            try
            {
                parentCard.Parent.addChildAt(particleSystem, layer);
                parentCard.Parent.addChildAt(particleSystem.ParticleLayer, layer);
                particleSystem.X = parentCard.X - parentCard.CardWidth / 2;
                particleSystem.Y = parentCard.Y - parentCard.CardHeight / 2;
                parentCard.Parent.addChildAt(cardGlow, layer);
                cardGlow.Alpha = 0;
                cardGlow.X = parentCard.X - parentCard.CardWidth / 2;
                cardGlow.Y = parentCard.Y - parentCard.CardHeight / 2;
            }
            catch (Exception)
            {
                Debug.Log("Error setting card layer");
            }

            // Runs even if re-parenting failed, and must run after each Init because Dismiss
            // clears the wind callback.
            SetUpParticleEffectors();
        }

        private void SetUpParticleEffectors()
        {
            // The negative force pulls toward the card centre. It scales linearly inside 100
            // units, for example 0.5 of full strength at 50, and is at full strength beyond that.
            pullEffector.Position = new Vector2(parentCard.X, parentCard.Y);
            pullEffector.ForceAtCenter = -120;
            pullEffector.ForceDistanceModifier = dist => dist > 100 ? 1 : (dist / 100);
            pullEffector.DisappearBoundary = 21;

            pushEffector.Position = new Vector2(parentCard.X, parentCard.Y);
            pushEffector.ForceAtCenter = 6000;

            windEffector.ParticleUpdate = WindUpdate;
        }

        /// <summary>
        /// The push falls off across the card's width: for a 200-wide card, a particle at the
        /// card's X gets the full 600 * time, one 100 to the right gets half, one at +200 gets
        /// none, and beyond that the push reverses.
        /// </summary>
        public void WindUpdate(float time, Particle p)
        {
            p.Velocity += time * wind * (1 - ((p.X - parentCard.X) / parentCard.CardWidth));
        }

        /// <summary>
        /// The glow fades in over 0.1, and the smoke takes the given tint with only the push
        /// effector acting.
        /// </summary>
        public void BackgroundSmokeOn(Color tint)
        {
            if (smokeOn)
            {
                return;
            }

            if (!CanStart)
            {
                return;
            }

            smokeOn = true;
            cardGlow.Tint = tint;
            cardGlow.Alpha = 0;
            alphaTween.Stop();
            alphaTween.Init((a) => { cardGlow.Alpha = a; }, UnityGameEngine.Utilities.SimpleTween.EaseLinear, 0, 1, .1f);
            particleSystem.TintLerp = new UnityGameEngine.Utilities.ColorLerpSet();
            particleSystem.TintLerp.Add(tint);
            particleSystem.ParticleEffectors.Clear();
            particleSystem.ParticleEffectors.Add(pushEffector);

            particleSystem.Activate();
        }

        public void BackgroundSmokeOff()
        {
            if (!smokeOn)
            {
                return;
            }

            smokeOn = false;
            alphaTween.Stop();
            // Fades from the current alpha, so switching off mid fade-in does not make the glow
            // jump.
            alphaTween.Init((a) => { cardGlow.Alpha = a; }, UnityGameEngine.Utilities.SimpleTween.EaseLinear, cardGlow.Alpha, 0, .1f);
            particleSystem.Deactivate();
        }

        /// <summary>
        /// Spawns the requested burst at once. If the system was idle, it is activated with a
        /// near-zero active time, so only that burst is emitted. The finish handler then clears the
        /// pull effector.
        /// </summary>
        public void PullInParticlesOn(int numberOfParticlesSpawned)
        {
            if (!CanStart)
            {
                return;
            }

            for (int i = 0; i < numberOfParticlesSpawned; ++i)
            {
                particleSystem.SpawnNewParticle();
            }

            if (!particleSystem.Active)
            {
                particleSystem.Activate();
                particleSystem.ActiveTimeLimit = .0000001f;
            }

            particleSystem.ParticleEffectors.Clear();
            particleSystem.ParticleEffectors.Add(pullEffector);
            particleSystem.OnFinished = (s) => { PullInParticlesOff(); };
        }

        public void PullInParticlesOff()
        {
            particleSystem.OnFinished = null;
            particleSystem.ParticleEffectors.Clear();
        }

        /// <summary>
        /// Wind becomes the only effector, replacing push or pull.
        /// </summary>
        public void FlippingEffectsOn()
        {
            particleSystem.ParticleEffectors.Clear();
            particleSystem.ParticleEffectors.Add(windEffector);
        }

        public void FlippingEffectsOff()
        {
            particleSystem.ParticleEffectors.Clear();
        }

        /// <summary>
        /// Re-parents the glow from the card's parent into this drawable at its origin, then eases
        /// it in from 0 to 1 over 0.7.
        /// </summary>
        public void FadeOutEffectsOn(Color glowTint)
        {
            //We add it here so that it shows up on the chest soft cover card
            addChild(cardGlow);
            cardGlow.X = 0;
            cardGlow.Y = 0;
            cardGlow.Tint = glowTint;
            cardGlow.Alpha = 0;
            alphaTween.Stop();
            alphaTween.Init((a) => { cardGlow.Alpha = a; }, UnityGameEngine.Utilities.SimpleTween.QuadEaseIn, 0, 1, .7f);
        }

        /// <summary>
        /// Snaps the glow to full alpha, fades it out over 0.3, and then dismisses, which ends this
        /// card's effects.
        /// </summary>
        public void FadeOutEffectsOff()
        {
            cardGlow.Alpha = 1;
            alphaTween.Stop();
            alphaTween.Init((a) => { cardGlow.Alpha = a; }, UnityGameEngine.Utilities.SimpleTween.EaseLinear, 1, 0, .3f);
            alphaTween.OnFinish = () => { Dismiss(); };
        }

        /// <summary>
        /// Stops the tween before clearing parentCard and detaching all the pieces. The particle
        /// system and glow may live in the card's parent, so they are detached separately.
        /// </summary>
        private void Dismiss()
        {
            alphaTween.Stop();
            parentCard = null;
            RemoveFromParent();
            cardGlow.RemoveFromParent();
            particleSystem.RemoveFromParent();
            particleSystem.ParticleLayer.RemoveFromParent();
            windEffector.ParticleUpdate = null;
            particleSystem.ParticleEffectors.Clear();
            CanStart = false;
        }
    }
}
