/*
 * Plays a hero's attack animation in the formation and ties its frames to damage, shots, effects
 * and sounds. Start stores the attack instance, damage and targets, and can also make the slot's
 * other character play its attack. Subclasses then call DoAnimationSequence or
 * DoShootAnimationSequence, which pick a sprite sequence, clamp the frame range and register frame
 * events on the hero graphic. Reaching the end frame reports the sequence finished to the attack
 * instance and runs the caller's callback, or restarts the sequence when looping. Per-target
 * unique-hit counts and last-hit times are cleared on Start, Stop and Deactivate. Frame entries
 * named like "hit" are queued on OnMeleeHit, which DoDamage fires once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen.VisualEffects;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Formations.Character {

    public abstract class FormationCharacterAnimationAttack : FormationCharacterAnimation{
        /// <summary>
        /// Pairs a monster with the token of damage queued against it and a damage multiplier. AOE
        /// entries carry the area's base modifier times the effect's modifier.
        /// </summary>
        public class TargetInfo
        {
            public MonsterTarget Target;
            public QueuedDamageToken QueuedDamage;
            public double DamageModifier = 1;

            public TargetInfo(MonsterTarget target, double damageModifier=1)
            {
                Target = target;
                DamageModifier = damageModifier;
            }

            /// <summary>
            /// Returns true only if a token was queued and the target reported it removed. The
            /// token is cleared either way, so a second call does nothing and returns false.
            /// </summary>
            public bool Unqueue()
            {
                bool res = false;
                if (QueuedDamage != null)
                {
                    res = Target.UnqueueDamage(QueuedDamage);
                }
                QueuedDamage = null;
                return res;
            }
        }
        

        protected AttackDef attackDef;
        protected HeroAttackInstance attackInstance;
        protected AnimationSequencesDef sequencesDef;
        protected double dmg;
        protected MonsterTargetSource targetSource;
        /// <summary>
        /// Start replaces this with the target source's list. Deactivate unqueues damage on every
        /// entry.
        /// </summary>
        protected List<TargetInfo> targets = new List<TargetInfo>();

        /// <summary>
        /// Handlers are added by AddFrameEvent for "hit" frame entries. DoDamage invokes and clears
        /// them, so each registration runs at most once.
        /// </summary>
        public Action OnMeleeHit;
        protected AttackDef.AttackFrameSequence runningAttackSequence;
        /// <summary>
        /// Callback of the running sequence. The end handler and InterruptSequence take it and null
        /// it before invoking, so it fires only once.
        /// </summary>
        private Action<AttackDef.AttackFrameSequence> lastAnimationSequenceCallback;
        /// <summary>
        /// Shared by all instances; it supplies the drawables for "animated_clip" visual effects.
        /// </summary>
        static ObjectPool<Drawable> simpleAnimationsPool = new ObjectPool<Drawable>();

        /// <summary>
        /// Matches "hit" with an optional "+seconds" suffix; for "hit+0.25", group 2 is "0.25". The
        /// pattern is unanchored, so any frame name containing "hit" matches.
        /// </summary>
        static Regex hitFrameRegex = new Regex(@"hit(\+([0-9.]+))?");

        public FormationCharacterAnimationAttack(FormationCharacter parentChar) : base(parentChar) { }

        /// <summary>
        /// One blur line, reused by every jump of this animation.
        /// </summary>
        private BlurLine blur = new BlurLine();
        
        /// <summary>
        /// Clearing the hit dictionaries makes unique-hit limits and cooldowns count per attack.
        /// </summary>
        public virtual void Start(AnimationSequencesDef sequencesDef, HeroAttackInstance attackInstance, MonsterTargetSource targetSource, double dmg, Action<bool> doneCallback)
        {
            base.Start();
            lastTargetHitTime.Clear();
            targetHitCount.Clear();

            this.sequencesDef = sequencesDef;
            this.attackInstance = attackInstance;
            attackDef = attackInstance.AttackDef;
            this.targetSource = targetSource;
            // Without a target source, the attack runs with an empty target list.
            if (targetSource != null)
            {
                targets = targetSource.Targets;
            }
            else
            {
                targets = new List<TargetInfo>();
            }
            this.dmg = dmg;

            this.doneCallback = doneCallback;

            // The key is checked before reading. When the flag is set, the slot's other character
            // plays its Attack sequence once: the companion if this is the hero graphic, otherwise
            // the hero graphic.
            if (attackDef.AnimationInfo.AllData.ContainsKey("both_characters_animate") && SafeRead.Bool(attackDef.AnimationInfo.AllData, "both_characters_animate"))
            {
                FormationCharacter ext = character.ParentSlot.HeroGraphic;
                if (ext == character)
                {
                    ext = character.ParentSlot.Companion;
                }

                if (ext.HasGraphic)
                {
                    Drawable d = ext.HeroGraphic;
                    d.ClearFrameEvents();
                    d.StopAtEnd = true;
                    // Assigning rather than adding replaces any earlier completion handler;
                    // OtherCharAnimationComplete restores the normal graphic state.
                    d.AnimationCompleted = OtherCharAnimationComplete;
                    d.SetSequence(ext.AniFrames.Attack);
                    d.gotoAndPlay();
                }
            }
        }

        /// <summary>
        /// Releases damage still queued on each target before base deactivation, so none of it
        /// stays queued on monsters after the attack ends.
        /// </summary>
        protected override void Deactivate(bool finished)
        {
            lastTargetHitTime.Clear();
            targetHitCount.Clear();
            foreach (TargetInfo target in targets)
            {
                target.Unqueue();
            }
            base.Deactivate(finished);
        }

        public override void Stop()
        {
            base.Stop();
            lastTargetHitTime.Clear();
            targetHitCount.Clear();
        }

        /// <summary>
        /// The base version only fires the melee-hit handlers. The delegate is copied and nulled
        /// before the call, so handlers added during it wait for the next DoDamage.
        /// </summary>
        protected virtual void DoDamage(List<TargetInfo> targets)
        {
            if (OnMeleeHit != null)
            {
                var hitCallback = OnMeleeHit;
                OnMeleeHit = null;
                hitCallback();
            }
        }

        /// <summary>
        /// Hook run at the shoot frame; empty here, for subclasses to override.
        /// </summary>
        protected virtual void Shoot(List<TargetInfo> targets)
        {

        }
        
        private void OtherCharAnimationComplete(Drawable d)
        {
            d.AnimationCompleted -= OtherCharAnimationComplete;
            // Finds the slot character that owns the finished drawable by comparing it with the
            // hero graphic's drawable; any other drawable is taken as the companion's.
            FormationCharacter ext = d == character.ParentSlot.HeroGraphic.HeroGraphic ? character.ParentSlot.HeroGraphic : character.ParentSlot.Companion;
            ext.SetNormalGraphicState();



        }

        /// <summary>
        /// Tweens the character along an arc to the target and returns the duration. The blur is
        /// placed and faded even when showBlur is false; it is just not added to the layer.
        /// </summary>
        protected float JumpTo(Vector2 target, float speed, float height = 0, bool showBlur = true, Action callback = null, bool matchDirection = false, bool speedIn2D = false)
        {

            Vector2 startLoc = new Vector2(character.X, character.Y);
            blur.Init(35, .45f, -1);
            if (showBlur)
            {

                character.CharacterLayer.addChild(blur);
            }
            blur.X = character.X;
            blur.Y = character.Y - 100;
            blur.Fade();

            // The duration uses horizontal distance only, e.g. 500 px at speed 10000 gives 0.05.
            // speedIn2D uses straight-line distance instead.
            float time = Math.Abs(startLoc.x - target.x) / speed;
            if (speedIn2D)
            {
                time = (startLoc - target).magnitude / speed;
            }

            if (matchDirection)
            {
                // Faces left (ScaleX -1) when the target lies left of the character.
                character.HeroGraphic.ScaleX = target.x < character.X ? -1 : 1;
            }
            SoundPlayer.Instance.PlaySound(attackDef.AnimationInfo.JumpSound, .5f);
            jumpTween.Init(
                (percent) =>
                {
                    JumpUpdate(startLoc, target, height, percent);
                },
                SimpleTween.EaseLinear,
                0, 1,
                time,
                false
            );
            // The tween is shared, so OnFinish is reset; otherwise a previous jump's callback
            // would fire again.
            jumpTween.OnFinish = null;
            if (callback != null)
            {
                jumpTween.OnFinish = () =>
                {
                    callback();
                };
            }

            AddDustPuff();

            return time;
        }

        SimpleTween jumpTween = new SimpleTween();
        protected void JumpUpdate(Vector2 start, Vector2 end, float jumpHeight, float percent)
        {
            // Linear interpolation plus a sine arc. At percent 0.5 with height 100, y is reduced
            // by the full 100. Sin is 0 at both ends, so the jump starts and ends exactly on the
            // two points.
            Vector2 at = start * (1 - percent) + end * percent;
            at.y += (float)Math.Sin(percent * Math.PI) * -jumpHeight;

            character.SetHeroPos(at);
            // The blur spans from the start to the current point, both offset by 100 in y to match
            // the blur's starting Y.
            blur.SetLine(at - new Vector2(0, 100), start - new Vector2(0, 100));
            blur.Z = character.Z - 1;
        }

        public void JumpToDefault(Action callback)
        {
            // Returns home at speed 10000 with an arc height of 100 and no blur.
            JumpTo(character.DefaultPosition, 10000, 100, false, callback);
        }

        private  void PlaySound(int sound_id)
        {
            SoundPlayer.Instance.PlaySound(sound_id, .5f);
        }

        /// <summary>
        /// Gathers targets around fromTarget. One pass uses the attack's own radius at modifier 1.
        /// Then one pass runs per applicable "add_aoe_targets_mod" effect, with modifier = computed
        /// amount / 100 (50 gives 0.5) and its radius taken from the effect's data. A target's
        /// first entry wins.
        /// </summary>
        protected void UpdateAOETargets(List<TargetInfo> fillTargets, TargetInfo fromTarget)
        {
            if (attackDef.AOERadius > 0)
            {
                AddAOETargetInfo(fillTargets, targetSource, fromTarget, attackDef.AOERadius, 1);
            }

            if (attackInstance != null && attackInstance.Hero != null)
            {
                IEnumerable<EffectKey> aoeRadiusMods = attackInstance.Hero.EffectKeys.GetEffectsForOutput("add_aoe_targets_mod",
                    EffectKeyCollection.ParentMode.IncludeParents,
                    new EffectKeyQueryParams(character.GameController, false, true, true, false, true));
                foreach (EffectKey em in aoeRadiusMods)
                {
                    if (attackInstance.CheckShouldApplyEffect(em))
                    {
                        double damageModifier = em.GetDefaultComputedAmount() / 100;
                        double radius = SafeRead.Double(em.Data, "radius");
                        AddAOETargetInfo(fillTargets, targetSource, fromTarget, (float)radius, damageModifier);
                    }
                }
            }

        }

        private void AddAOETargetInfo(List<TargetInfo> fillTargets, MonsterTargetSource targetSource, TargetInfo fromTarget, float radius, double damageModifier)
        {
            if (attackInstance != null && attackInstance.Hero != null)
            {
                // Adds the summed "increase_aoe_radius" values, filtered to this attack's ids, to
                // every radius.
                radius = radius + (float)attackInstance.Hero.EffectKeys.GetEffectKeyValue("increase_aoe_radius", null, 0, EffectKeyCombineMode.ADD, new EffectKeyQueryParams(character.GameController, false, true, true, false, true, AttackDef.GetOptionalAttackIdsFilterFunc(attackInstance.AttackDef)));
            }

            targetSource.GetAOETargets(fromTarget.Target.X, fromTarget.Target.Y, radius, (t, baseDamageMod) => {
                // A monster already listed, such as fromTarget itself, keeps its existing entry
                // and modifier.
                if (!fillTargets.Any(other => other.Target == t))
                {
                    fillTargets.Add(new TargetInfo(t, baseDamageMod * damageModifier));
                }
            });
        }

        protected virtual void AttackAnimationSequenceComplete(AttackDef.AttackFrameSequence attackSequence)
        {

        }


        /// <summary>
        /// Overwrites the frame sequence's Sequence with Shoot or UltimateShoot, which then
        /// overrides any choice made inside DoAnimationSequence. No targets are passed there, so
        /// hit events are added afterwards, once the frame events have been cleared.
        /// </summary>
        protected virtual void DoShootAnimationSequence(List<TargetInfo> targets, AttackDef.AttackFrameSequence attackFrameSequence)
        {
            int seq = attackDef.IsUltimate ? sequencesDef.UltimateShoot : sequencesDef.Shoot;
            attackFrameSequence.Sequence = seq;

            Drawable d = character.HeroGraphic;
            DoAnimationSequence(attackFrameSequence, AttackAnimationSequenceComplete);
            AddHitFrameEvents(targets, d.GetSequence(), attackFrameSequence.HitFrames);
            // The shoot frame is clamped to the last frame of the sequence.
            d.SetFrameEvent(d.GetSequence(), Math.Min(attackFrameSequence.ShootFrame, d.TotalFrames - 1), (Drawable d1) =>
            {
                Shoot(targets);
            });

            // When the shoot frame is 0 or the sequence has only one frame, Shoot is also called
            // directly.
            if (attackFrameSequence.ShootFrame == 0 || d.TotalFrames == 1)
            {
                Shoot(targets);
            }
        }

        public AttackDef.AttackFrameSequence RunningAttackSequence
        {
            get { return runningAttackSequence; }
        }
        protected virtual void DoAnimationSequence(AttackDef.AttackFrameSequence frameSequence, Action<AttackDef.AttackFrameSequence> callback, bool loop = false)
        {
            DoAnimationSequenceInternal(frameSequence, callback, null, loop);
        }

        protected virtual void DoAnimationSequence(AttackDef.AttackFrameSequence frameSequence, Action<AttackDef.AttackFrameSequence> callback, TargetInfo attackTarget, bool loop = false)
        {
            DoAnimationSequenceInternal(frameSequence, callback, new List<TargetInfo> { attackTarget }, loop);
        }

        protected virtual void DoAnimationSequence(AttackDef.AttackFrameSequence frameSequence, Action<AttackDef.AttackFrameSequence> callback, List<TargetInfo> attackTargets, bool loop = false)
        {
            DoAnimationSequenceInternal(frameSequence, callback, attackTargets, loop);
        }

        /// <summary>
        /// Picks the sequence in this order: Attack by default; for a non-companion, Ultimate for
        /// ultimate attacks, otherwise the first applicable animation changer's
        /// "alternate_attack_sequence". An explicit frameSequence.Sequence other than -1 overrides
        /// all of these.
        /// </summary>
        private void DoAnimationSequenceInternal(AttackDef.AttackFrameSequence frameSequence, Action<AttackDef.AttackFrameSequence> callback, List<TargetInfo> attackTargets, bool loop = false)
        {
            Drawable d = character.HeroGraphic;
            d.ClearFrameEvents();
            int seq = sequencesDef.Attack; //For when we set the sequence explicitly, belonging to the HeroGraphic - will get overridden if ultimate
            if (character != character.ParentSlot.Companion)
            {
                if (attackDef.IsUltimate)
                {
                    seq = sequencesDef.Ultimate;
                }
                else if (attackInstance != null && attackInstance.Hero != null)
                {
                    IEnumerable<EffectKey> customUltimates = attackInstance.Hero.AttackAnimationChangers;
                    foreach (EffectKey em in customUltimates)
                    {
                        if (attackInstance.CheckShouldApplyEffect(em))
                        {
                            seq = sequencesDef.GetAnimation(SafeRead.GetString(em.Data, "alternate_attack_sequence"));
                            break;
                        }
                    }
                }
            }

            if (frameSequence.Sequence != -1)
                seq = frameSequence.Sequence;
            d.SetSequence(seq);
            d.ScaleX = frameSequence.ScaleX;
            d.ScaleY = frameSequence.ScaleY;
            // Clamps the range. With 20 frames, StartFrame 5 and EndFrame 0 give end 19, because
            // an end not after the start means the last frame. EndFrame 30 also becomes 19.
            int startFrame = Math.Min(d.TotalFrames - 1, frameSequence.StartFrame);
            int endFrame = frameSequence.EndFrame > frameSequence.StartFrame ? Math.Min(d.TotalFrames - 1, frameSequence.EndFrame) : d.TotalFrames - 1;
            d.gotoAndPlay(startFrame);
            d.StopAtEnd = !loop;

            // Add frame events
            if (attackTargets != null)
            {
                AddHitFrameEvents(attackTargets, seq, frameSequence.HitFrames);
            }

            AddFrameEvents(seq, frameSequence.EffectFrames, ApplyEffect);
            AddFrameEvents(seq, frameSequence.VisualEffectFrames, ApplyVisualEffect);
            AddFrameEvents(seq, frameSequence.SoundFrames, (sound) =>
            {
                SoundPlayer.Instance.PlaySound(sound, .5f);
            });

            if (attackTargets != null)
            {
                // Here frame 0 means no shoot event; the same holds for the damage frame below.
                if (frameSequence.ShootFrame != 0)
                {
                    d.SetFrameEvent(seq, frameSequence.ShootFrame, (Drawable d1) =>
                    {
                        Shoot(attackTargets);
                    });
                }

                // Damage
                if (frameSequence.DamageFrame != 0)
                {
                    d.SetFrameEvent(seq, frameSequence.DamageFrame, (Drawable d1) =>
                    {
                        DoDamage(attackTargets);
                    });
                }
            }

            // End is detected by a frame event on endFrame, so the completion handler is cleared.
            d.AnimationCompleted = null;
            if (endFrame - startFrame > 0)
            {
                runningAttackSequence = frameSequence;
                lastAnimationSequenceCallback = callback;

                Action<Drawable> endHandler = null;

                endHandler = (Drawable d1) =>
                {
                    // When looping, only the end handler is registered again after clearing, so
                    // hit, effect, sound, shoot and damage events fire on the first pass only.
                    if (loop)
                    {
                        d.ClearFrameEvents();
                        d.SetFrameEvent(seq, endFrame, endHandler);
                        d.gotoAndPlay(startFrame);
                    }
                    else
                    {
                        attackInstance.AnimationSequenceFinished(frameSequence);
                        var tempCallback = lastAnimationSequenceCallback;
                        lastAnimationSequenceCallback = null;
                        AnimationSequenceComplete(frameSequence, tempCallback);
                    }
                };
                d.SetFrameEvent(seq, endFrame, endHandler);

                // With no damage frame, damage is dealt as the sequence starts.
                if (attackTargets != null && frameSequence.DamageFrame == 0)
                {
                    DoDamage(attackTargets);
                }
            }
            else
            {
                //Complete immediately.  Used for instant attacks.
                if (attackTargets != null)
                {
                    DoDamage(attackTargets);
                }

                // A zero-length range deals damage at once. A non-looping one reports finish and
                // calls the callback synchronously, without setting runningAttackSequence.
                if (!loop)
                {
                    attackInstance.AnimationSequenceFinished(frameSequence);
                    if (callback != null)
                        callback(frameSequence);
                }
            }
        }

        /// <summary>
        /// Ends the running sequence early: it reports the sequence finished and runs the stored
        /// callback. State is cleared first, so a second call does nothing.
        /// </summary>
        public void InterruptSequence()
        {
            if (runningAttackSequence != null)
            {
                var tempRunningSeq = runningAttackSequence;
                runningAttackSequence = null;
                var tempCallback = lastAnimationSequenceCallback;
                lastAnimationSequenceCallback = null;
                attackInstance.AnimationSequenceFinished(tempRunningSeq);
                if (tempCallback != null)
                {
                    tempCallback(tempRunningSeq);
                }
            }
        }

        /// <summary>
        /// Stops the graphic where it is before handing control back to the callback.
        /// </summary>
        protected virtual void AnimationSequenceComplete(AttackDef.AttackFrameSequence frameSequence, Action<AttackDef.AttackFrameSequence> callback)
        {
            runningAttackSequence = null;
            character.HeroGraphic.stop();
            if (callback != null)
                callback(frameSequence);
        }

        /// <summary>
        /// Every listed frame hits all the given targets.
        /// </summary>
        protected virtual void AddHitFrameEvents(List<TargetInfo> targets, int seq, List<int> hitFrames)
        {
            for (int i = 0; i < hitFrames.Count; i++)
            {
                character.HeroGraphic.SetFrameEvent(seq, hitFrames[i], (d) =>
                {
                    DoHits(targets);
                });
            }
        }

        /// <summary>
        /// The unique-hit multiplier applies only off the damage frame, when unique hits are not
        /// limited to the damage frame, and when ShouldDoTargetUniqueHit allows; otherwise 0 is
        /// passed. Short-circuiting means the limit counters advance only once the first two
        /// conditions pass.
        /// </summary>
        protected virtual void DoHits(List<TargetInfo> targets)
        {

            if (attackDef.AnimationInfo.ShakeOnHit > 0)
            {
                ShakeScreen(10, attackDef.AnimationInfo.ShakeOnHit);
            }

            foreach (TargetInfo currTarget in targets)
            {
                var useUniqueHit = character.HeroGraphic.CurrentFrame != attackDef.AnimationInfo.DamageFrame && !attackDef.AnimationInfo.UniqueHitOnDamageOnly && ShouldDoTargetUniqueHit(currTarget.Target);
                attackInstance.DamageMonsterTarget(currTarget, null, useUniqueHit ? attackDef.AnimationInfo.UniqueHitMultiplier : 0);
            }

        }

        /// <summary>
        /// Single-target form of DoHits, with the same shake and unique-hit rule.
        /// </summary>
        protected virtual void DoHit(TargetInfo target)
        {
            if (attackDef.AnimationInfo.ShakeOnHit > 0)
            {
                ShakeScreen(10, attackDef.AnimationInfo.ShakeOnHit);
            }
            var useUniqueHit = character.HeroGraphic.CurrentFrame != attackDef.AnimationInfo.DamageFrame && !attackDef.AnimationInfo.UniqueHitOnDamageOnly && ShouldDoTargetUniqueHit(target.Target);
            attackInstance.DamageMonsterTarget(target, null, useUniqueHit ? attackDef.AnimationInfo.UniqueHitMultiplier : 0);
        }

        /// <summary>
        /// Both dictionaries are keyed by monster and reset per attack: last hit times for the
        /// cooldown and unique-hit counts for the limits.
        /// </summary>
        Dictionary<MonsterTarget, long> lastTargetHitTime = new Dictionary<MonsterTarget, long>();
        Dictionary<MonsterTarget, int> targetHitCount = new Dictionary<MonsterTarget, int>();

        /// <summary>
        /// Applies optional limits. With MaxTargetUniqueHits 2, a third call for the same monster
        /// returns false; MaxUniqueHits caps the sum over all monsters. The count rises before the
        /// cooldown check, so a hit refused by cooldown still uses up a count.
        /// </summary>
        public bool ShouldDoTargetUniqueHit(MonsterTarget monsterTarget)
        {
            bool useMaxTargetHits = attackDef.AnimationInfo.MaxTargetUniqueHits != null;
            bool useMaxHits = attackDef.AnimationInfo.MaxUniqueHits != null;
            if (useMaxTargetHits || useMaxHits)
            {
                if (useMaxHits)
                {
                    int totalHits = targetHitCount.Values.Sum();
                    if (totalHits >= attackDef.AnimationInfo.MaxUniqueHits)
                    {
                        return false;
                    }
                }
                if (useMaxTargetHits)
                {
                    int currHits;
                    if (targetHitCount.ContainsKey(monsterTarget))
                    {
                        currHits = targetHitCount[monsterTarget];
                        if (currHits >= attackDef.AnimationInfo.MaxTargetUniqueHits)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        targetHitCount[monsterTarget] = 0;
                    }
                }
                // The monster needs an entry when only the total limit is set, since the
                // per-target branch did not create one.
                if (!targetHitCount.ContainsKey(monsterTarget))
                {
                    targetHitCount[monsterTarget] = 0;
                }
                targetHitCount[monsterTarget]++;
            }

            // A monster's first hit records the time and passes. Later hits pass only when the
            // elapsed time reaches the cooldown, and only passing hits update the time.
            if (attackDef.AnimationInfo.UniqueHitCooldownTime != null)
            {
                var currTime = Utils.GetTimer();
                if (lastTargetHitTime.ContainsKey(monsterTarget))
                {
                    var timeSinceLastHit = currTime - lastTargetHitTime[monsterTarget];
                    if (timeSinceLastHit < attackDef.AnimationInfo.UniqueHitCooldownTime)
                    {
                        return false;
                    }
                    lastTargetHitTime[monsterTarget] = currTime;
                }
                else
                {
                    lastTargetHitTime.Add(monsterTarget, currTime);
                }
            }
            return true;

        }

        /// <summary>
        /// The effect's owner is the active campaign data unless "apply_to_hero" is true, in which
        /// case it is the hero. The Owner property is still set to the hero, and the effect is
        /// removed once finished.
        /// </summary>
        void ApplyEffect(EffectDef effectDef)
        {
            IEffectOwner effectOwner = character.GameController.ActiveCampaignData;
            if (effectDef.BaseEffectKeyParams.Data.ContainsKey("apply_to_hero") && SafeRead.Bool(effectDef.BaseEffectKeyParams.Data, "apply_to_hero"))
            {
                effectOwner = attackInstance?.Hero;
            }

            Effect newEffect = new Effect(character.GameController, attackInstance.Source, effectDef, effectOwner);
            newEffect.Owner = attackInstance?.Hero;
            newEffect.RemoveOnFinish();
            newEffect.CheckRequirementsAndApply();
        }

        /// <summary>
        /// Entries without an "effect" key are ignored.
        /// </summary>
        void ApplyVisualEffect(Dictionary<string, object> visualEffectDetails)
        {
            if (visualEffectDetails.ContainsKey("effect"))
            {
                string effectName = SafeRead.GetString(visualEffectDetails, "effect");
                ApplyVisualEffect(effectName, visualEffectDetails);
            }
        }

        /// <summary>
        /// Unknown names do nothing; subclasses can add cases.
        /// </summary>
        protected virtual void ApplyVisualEffect(string effectName, Dictionary<string, object> visualEffectDetails)
        {
            switch (effectName)
            {
                case "formation_heal_glow":
                    new FormationHealGlow(character.GameController).Go();
                    break;
                // Takes a pooled drawable and places it relative to the character's current
                // position. Offsets default to 0 and the sort offset to 1. It plays only after its
                // graphic loads, then removes itself on completion. Both handlers unsubscribe
                // themselves.
                case "animated_clip":
                    Drawable d = simpleAnimationsPool.GetNextObject();
                    int sequence = visualEffectDetails.ContainsKey("sequence") ? SafeRead.Int(visualEffectDetails, "sequence") : 0;
                    d.X = character.X + (visualEffectDetails.ContainsKey("offset_x") ? (float)SafeRead.Double(visualEffectDetails, "offset_x") : 0);
                    d.Y = character.Y + (visualEffectDetails.ContainsKey("offset_y") ? (float)SafeRead.Double(visualEffectDetails, "offset_y") : 0);
                    d.Z = character.Z + (visualEffectDetails.ContainsKey("sort_offset") ? (float)SafeRead.Double(visualEffectDetails, "sort_offset") : 1);
                    Action<Drawable> onLoad = null;
                    Action<Drawable> onComplete = null;
                    onComplete = (Drawable d1) =>
                    {
                        d.AnimationCompleted -= onComplete;
                        d.stop();
                        d.RemoveFromParent();
                    };
                    onLoad = (Drawable d1) =>
                    {
                        d.OnGraphicLoaded -= onLoad;
                        d.SetSequence(sequence);
                        d.StopAtEnd = true;
                        d.AnimationCompleted = onComplete;
                        d.gotoAndPlay();
                        character.CharacterLayer.addChild(d);
                    };
                    d.OnGraphicLoaded += onLoad;
                    d.LoadFromGraphicID(SafeRead.Int(visualEffectDetails, "graphic_id"));
                    break;
            }
        }

        /// <summary>
        /// Frame names matching the hit pattern are not bound to a frame. Their callback runs on
        /// the next melee hit, after the suffix delay if one is given: "hit+0.5" passes 0.5 to
        /// SimpleTimer. Other names go to the base class.
        /// </summary>
        protected override void AddFrameEvent<T>(int sequence, string frame, T value, Action<T> callback)
        {
            Match match = hitFrameRegex.Match(frame);
            if (match != null && match.Success)
            {
                double delay = 0;
                if (match.Groups.Count >= 3)
                {
                    // Invariant culture makes "0.5" parse the same way under any locale.
                    delay = match.Groups[2].Success ? double.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
                }
                if(delay > 0)
                {
                    OnMeleeHit += () =>
                    {
                        SimpleTimer t = new SimpleTimer((float)delay, () =>
                        {
                            callback(value);
                        });
                    };
                }
                else
                {
                    OnMeleeHit += () =>
                    {
                        callback(value);
                    };
                }                
            }
            else
            {
                base.AddFrameEvent(sequence, frame, value, callback);
            }
        }

        /// <summary>
        /// Applies the optional completion effect before the base completion.
        /// </summary>
        public override void Complete()
        {
            if (attackDef.AnimationInfo.CompleteEffect != null)
            {
                ApplyEffect(attackDef.AnimationInfo.CompleteEffect);
            }
            base.Complete();
        }
    }
}
