/*
 * Runs one of three hard-coded ultimate variants for a hero. Each variant carries an alternate
 * graphic id and may apply a fixed effect, run a duration timer, count attacks, grant an effect
 * per attack, or bring the hero's companion leaping in. GetRandomVariant picks an index, and Init
 * reads it back from the data's "index" entry. AddEffect starts whatever the variant enables. The
 * ultimate ends through FinishAttack, called on timer expiry or after the last counted attack,
 * which unapplies the ultimate effect. RemoveEffect undoes the applied effects and sends the
 * companion away. It then waits as needed, plays the hero's ultimate frames backwards around
 * clearing the override graphic, and fires OnReturnedFromUltimate once.
 */
using UnityEngine;
using System.Collections.Generic;
using CrusadersGame.Defs;
using UnityGameEngine.Display;
using System;
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen.Formations.Character;
using UnityGameEngine.Core;

namespace CrusadersGame.Effects
{
    public class StrixUltimateHandler : ActiveEffectKeyHandler
    {
        /// <summary>
        /// Returned to callers so they can show the variant's graphic and pass Index back through
        /// Init's "index" data.
        /// </summary>
        public struct RandomUltimateVariant
        {
            public int AlternateCharacterGraphic;
            public int Index;
        }

        /// <summary>
        /// Fields left unset stay null or false, which turns that feature off. Variants 0 and 2
        /// apply an effect and end on a 30-second timer. Variant 1 ends after 5 non-ultimate
        /// attacks, applies AttackEffect on each one, and spawns the companion.
        /// </summary>
        private static List<UltimateOption> options = new List<UltimateOption>
        {
            new UltimateOption
            {
                AlternateCharacterGraphic = 2612,
                ApplyEffectId = 116,
                Duration = 30f
            },
            new UltimateOption
            {
                AlternateCharacterGraphic = 2611,
                NumAttacks = 5,
                AttackEffect = "hero_dps_multiplier_mult,100",
                SpawnWaffles = true,
                ApplyEffectId = 117
            },
            new UltimateOption
            {
                AlternateCharacterGraphic = 2610,
                Duration = 30f,
                ApplyEffectId = 118
            }
        };

        public static RandomUltimateVariant GetRandomVariant()
        {
            // Scales the random value by the option count and floors it; for example, 0.7 × 3 =
            // 2.1 gives index 2.
            int v = (int)Math.Floor(Utils.RandomDouble() * options.Count);
            return new RandomUltimateVariant
            {
                AlternateCharacterGraphic = options[v].AlternateCharacterGraphic,
                Index = v
            };
        }

        /// <summary>
        /// Invoked once at the end of the backward transition and then cleared, so a listener must
        /// be attached again for each ultimate.
        /// </summary>
        public Action OnReturnedFromUltimate;

        private struct UltimateOption
        {
            public int AlternateCharacterGraphic;
            public int? ApplyEffectId;
            public float? Duration;
            public bool SpawnWaffles;
            public int? NumAttacks;
            /// <summary>
            /// Passed to EffectDef.GetEffectDefFromJSONObject on each attack; the variant that sets
            /// it uses a comma-separated effect string.
            /// </summary>
            public object AttackEffect;
        }

        private UltimateOption option;
        private Hero hero;
        private Effect ultimateEffect;
        /// <summary>
        /// Once this is true, new start callbacks run immediately instead of being queued.
        /// </summary>
        private bool isStartAnimationFinished = false;
        private Action startAnimationFinished;

        private List<Effect> attackEffects = new List<Effect>();
        private Effect activeEffect;
        private SimpleTimer ultimateTimer = new SimpleTimer();
        private int attacksLeft = 0;

        private bool wafflesWasVisible = false;
        private FormationCharacter waffles = null;

        /// <summary>
        /// Setting removeWithAnimation to false means a removal that does not go through
        /// FinishAttack skips the backward animations. The "index" value must be a valid position
        /// in options.
        /// </summary>
        public void Init(Hero hero, Dictionary<string, object> data, Effect ultimateEffect)
        {
            removeWithAnimation = false;

            ultimateTimer.PlayCondition = controller.ShouldGameTimersRun;

            this.hero = hero;
            this.ultimateEffect = ultimateEffect;
            this.option = options[SafeRead.Int(data, "index")];

            isStartAnimationFinished = false;
            startAnimationFinished = null;

            waffles = null;
        }

        /// <summary>
        /// A callback added before the start animation ends is queued; one added after it ends runs
        /// at once.
        /// </summary>
        public void AddAnimationCallback(Action startAnimationFinished)
        {
            if (startAnimationFinished == null)
            {
                return;
            }

            if (isStartAnimationFinished)
            {
                startAnimationFinished();
            }
            else
            {
                this.startAnimationFinished += startAnimationFinished;
            }
        }

        /// <summary>
        /// The delegate is cleared before it is invoked, so each queued callback runs once, and a
        /// callback that registers again runs immediately because the flag is already set.
        /// </summary>
        private void SetStartAnimationFinished()
        {
            isStartAnimationFinished = true;

            var sf = startAnimationFinished;
            startAnimationFinished = null;

            if (sf != null)
            {
                sf();
            }
        }

        protected override void AddEffect()
        {
            // Stops any delayed ContinueRemoveEffect left from a previous removal, so it does not
            // run after the ultimate is applied again.
            removeTimer.Stop();

            if (option.ApplyEffectId != null)
            {
                var effectDef = CrusadersGameDataSet.Instance.GetEffectDefByID((int)option.ApplyEffectId);
                activeEffect = new Effect(controller, hero, effectDef, hero);
                activeEffect.Owner = hero;
                activeEffect.CheckRequirementsAndApply();
            }

            if (option.Duration != null)
            {
                // The timer runs under the PlayCondition set in Init; when it fires, FinishAttack
                // ends the ultimate.
                ultimateTimer.Start((float)option.Duration, FinishAttack, false);
            }

            // If the companion leaps in, the start callbacks wait for WafflesSpawned; otherwise
            // they fire now.
            if (option.SpawnWaffles && SpawnWaffles())
            {
                // Wait for the animation to finish.
            }
            else
            {
                SetStartAnimationFinished();
            }
            
            // The attack listener is needed if either attack counting or per-attack effects are
            // used.
            bool attackTracking = false;

            if (option.NumAttacks != null)
            {
                attacksLeft = (int)option.NumAttacks;
                attackTracking = true;
            }

            if (option.AttackEffect != null)
            {
                attackTracking = true;
            }

            if (attackTracking)
            {
                hero.OnAttackEnded += AttackDone;
            }
        }

        /// <summary>
        /// Ultimate attacks are skipped, so the ultimate never counts toward NumAttacks and never
        /// earns AttackEffect. Each effect applied here is kept in attackEffects so RemoveEffect
        /// can unapply it.
        /// </summary>
        private void AttackDone(HeroAttackInstance attack)
        {
            if (attack.AttackDef.IsUltimate)
            {
                return;
            }

            if (option.AttackEffect != null)
            {
                var effectDef = EffectDef.GetEffectDefFromJSONObject(option.AttackEffect);
                var effect = new Effect(controller, hero, effectDef, hero);
                effect.Owner = hero;
                effect.CheckRequirementsAndApply();

                attackEffects.Add(effect);
            }

            // Example: with 5 attacks left, the fifth ordinary attack takes the count to 0 and
            // calls FinishAttack; the attacksLeft > 0 guard keeps later attacks from calling it
            // again.
            if (option.NumAttacks != null && attacksLeft > 0)
            {
                attacksLeft--;

                if (attacksLeft == 0) FinishAttack();
            }
        }

        // Return false to skip waiting for the animation to finish.
        private bool SpawnWaffles()
        {
            // The slot-change listener is attached even when no companion is found; RemoveEffect
            // detaches it either way.
            controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged += ChangeWafflesSlot;

            waffles = hero.Slot == null ? null : hero.Slot.Companion;

            if (waffles != null && waffles.HasGraphic)
            {
                // Stores the current visibility so it can be restored when the companion leaves or
                // the hero changes slot.
                wafflesWasVisible = waffles.ShouldBeVisible;
                // Places the companion off to the left and above the slot; the leap below lands it
                // near the hero's slot base, at (x + 50, y + 70).
                waffles.X = -150;
                waffles.Y = hero.Slot.SlotBasePosition.y - 250;
                waffles.DefaultVisible = true;
                waffles.ShouldBeVisible = true;

                var animation = waffles.GetAnimation<FormationCharacterAnimationLeap>(true);
                waffles.SetAnimation(animation);
                var gameScreen = waffles.ParentSlot.ParentFormation.GameController.GameScreen;

                animation.Start(new Vector2(hero.Slot.SlotBasePosition.x + 50, hero.Slot.SlotBasePosition.y + 70),
                    3000, 0, WafflesSpawned, false, 2, .5f);

                return true;
            }

            return false;
        }

        /// <summary>
        /// The start callbacks fire whether or not the leap completed; the normal graphic state is
        /// restored only when it completed.
        /// </summary>
        private void WafflesSpawned(bool animationFinished)
        {
            if (animationFinished)
            {
                waffles.SetNormalGraphicState();
            }

            SetStartAnimationFinished();
        }

        // Return false to skip waiting for Waffles to be unspawned.
        private bool UnspawnWaffles()
        {
            // Leaps the companion back to the same off-screen point it started from. The true
            // result makes RemoveEffect delay the rest of the removal.
            if (waffles != null && waffles.HasGraphic)
            {
                var animation = waffles.GetAnimation<FormationCharacterAnimationLeap>(true);
                waffles.SetAnimation(animation);
                var gameScreen = waffles.ParentSlot.ParentFormation.GameController.GameScreen;

                animation.Start(new Vector2(-150, waffles.ParentSlot.SlotBasePosition.y - 250), 3000, 0, WafflesUnspawned, false, 2, .5f);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Restores the stored visibility whether or not the leap finished.
        /// </summary>
        private void WafflesUnspawned(bool animationFinished)
        {
            waffles.ShouldBeVisible = wafflesWasVisible;
            waffles = null;
        }

        /// <summary>
        /// When this hero changes slot, restores the old companion's visibility and shows the new
        /// slot's companion directly, without a leap.
        /// </summary>
        private void ChangeWafflesSlot(ActiveCampaignData e, Hero hero)
        {
            if (this.hero == hero && option.SpawnWaffles)
            {
                if (waffles != null)
                {
                    waffles.ShouldBeVisible = wafflesWasVisible;
                }
                waffles = hero.Slot == null ? null : hero.Slot.Companion;

                if (waffles != null)
                {
                    waffles.DefaultVisible = true;
                    waffles.ShouldBeVisible = true;
                }
            }
        }

        /// <summary>
        /// Sets removeWithAnimation so that the removal which follows plays the backward ultimate
        /// animation.
        /// </summary>
        public void FinishAttack()
        {
            removeWithAnimation = true;
            ultimateEffect.UnApply();
        }

        /// <summary>
        /// Unapplies the fixed effect and stops the listener and timer. It then starts the graphic
        /// return, either at once or after 0.7 seconds while the companion leaves. Finally it
        /// detaches the attack listener and unapplies every per-attack effect. When there is no
        /// delay, ContinueRemoveEffect runs before that last cleanup.
        /// </summary>
        protected override void RemoveEffect()
        {
            if (activeEffect != null)
            {
                activeEffect.UnApply();
                activeEffect = null;
            }

            controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged -= ChangeWafflesSlot;

            ultimateTimer.Stop();

            if (UnspawnWaffles())
            {
                removeTimer.Start(0.7f, ContinueRemoveEffect, false);
            }
            else
            {
                ContinueRemoveEffect();
            }

            hero.OnAttackEnded -= AttackDone;

            foreach (var att in attackEffects)
            {
                att.UnApply();
            }
            attackEffects.Clear();
        }

        private UnityGameEngine.Utilities.SimpleTimer removeTimer = new UnityGameEngine.Utilities.SimpleTimer();

        /// <summary>
        /// The hero graphic whose OnAnimationChanged is being waited on; it is kept so the handler
        /// can be detached.
        /// </summary>
        FormationCharacter listenerSlot;
        bool removeWithAnimation;

        /// <summary>
        /// Returns without doing anything once the controller is no longer initialised.
        /// </summary>
        private void ContinueRemoveEffect()
        {
            if (!controller.IsInited)
            {
                return;
            }

            listenerSlot = null;
            var characterGraphic = hero.Slot == null ? null : hero.Slot.HeroGraphic;

            // Waits only when the hero graphic has an active animation that is neither a hop nor a
            // Strix ultimate animation already waiting for completion. The wait applies only to an
            // animated removal.
            bool shouldWait = characterGraphic != null && characterGraphic.ActiveAnimation != null
                && !(characterGraphic.ActiveAnimation is FormationCharacterAnimationHop);

            if (shouldWait
                && characterGraphic.ActiveAnimation is FormationCharacterAnimationStrixUltimate
                && ((FormationCharacterAnimationStrixUltimate)characterGraphic.ActiveAnimation).WaitingForCompletion)
            {
                shouldWait = false;
            }

            if (removeWithAnimation && shouldWait)
            {
                listenerSlot = characterGraphic;
                listenerSlot.OnAnimationChanged += ReturnToBaseGraphicInternal;
            }
            else
            {
                ReturnToBaseGraphicInternal();
            }
        }

        private void ReturnToBaseGraphicInternal()
        {
            // Detaches first so this step runs once even if the animation changes again.
            if (listenerSlot != null)
            {
                listenerSlot.OnAnimationChanged -= ReturnToBaseGraphicInternal;
                listenerSlot = null;
            }

            var characterGraphic = hero.Slot == null ? null : hero.Slot.HeroGraphic;

            // When the removal is animated and a graphic exists, plays the ultimate frames
            // backwards before continuing; otherwise continues at once.
            if (removeWithAnimation && characterGraphic != null)
            {
                PlayWithCallback.Play(characterGraphic.HeroGraphic, hero.Def.AnimationFrames.Ultimate, CompleteBackTransitionStart, Drawable.PlayMode.Backwards);
            }
            else
            {
                CompleteBackTransitionStart(false);
            }
        }

        private void CompleteBackTransitionStart(bool animationFinished)
        {
            var characterGraphic = hero.Slot == null ? null : hero.Slot.HeroGraphic;

            // An override of 0 is treated as already restored: the method logs and stops, so
            // OnReturnedFromUltimate does not fire.
            if (hero.OverrideHeroGraphic == 0)
            {
                Debug.Log("Error transitioning back to an already transitioned back state!");
                return;
            }
            else
            {
                hero.SetOverrideHeroGraphic(null);
            }

            // After the override is cleared, an animated removal plays the ultimate frames
            // backwards a second time before finishing.
            if (removeWithAnimation && characterGraphic != null)
            {
                PlayWithCallback.Play(characterGraphic.HeroGraphic, hero.Def.AnimationFrames.Ultimate, CompleteBackTransitionEnd, Drawable.PlayMode.Backwards);
            }
            else
            {
                CompleteBackTransitionEnd(false);
            }

        }

        private void CompleteBackTransitionEnd(bool animationFinished)
        {
            var characterGraphic = hero.Slot == null ? null : hero.Slot.HeroGraphic;
            if (characterGraphic != null)
            {
                characterGraphic.SetNormalGraphicState();
            }

            // Clears the delegate before invoking it, so a handler can register a new callback for
            // the next ultimate.
            var action = OnReturnedFromUltimate;
            OnReturnedFromUltimate = null;

            if (action != null)
            {
                action();
            }
        }
    }
}
