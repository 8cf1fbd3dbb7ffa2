/*
 * Marks one monster for a limited time. While marked, the monster takes an increase_monster_damage
 * effect owned by the source hero and shows a hit-counter overlay, and it is stunned once it has
 * taken the configured number of hits. A static dictionary keyed by monster keeps one active
 * handler per monster, so a second mark on the same monster starts nothing. The mark ends when its
 * timer expires or the monster deactivates. Hits from the attack that is the effect's source reset
 * the timer. Remove undoes the effect, unsubscribes the events, drops the dictionary entry and
 * clears the references.
 */
using System;
using System.Collections.Generic;

using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

using UnityEngine;
using UnityGameEngine.Display;

using CrusadersGame.GameScreen;
using CrusadersGame.Effects;
using CrusadersGame.GameUtils;
using CrusadersGame.Defs;

namespace CrusadersGame.Actions
{
    public class CattiBrieMarkForDeathHandler : GameAction
    {
        private Monster target;
        private Effect effect;
        private EffectKeyHandler sourceEffectKey;
        private Hero source;
        private AttackDef sourceAttack;
        private int stunHits;
        private int overlayGraphic;
        private float stunTime;
        private int? stunGraphic;

        private CrusadersGameController controller;
        private Effect damageBonus;
        private Monster.MonsterOverlay overlay;
        private int numHits;
        private bool stunned;


        private SimpleTimer timer = new SimpleTimer();

        public CattiBrieMarkForDeathHandler(Monster target, EffectKeyHandler sourceEffectKey)
        {
            this.target = target;
            this.sourceEffectKey = sourceEffectKey;
            this.effect = sourceEffectKey.Parent;
            source = effect.Source.GetThisAs<Hero>();
            sourceAttack = effect.Source.GetThisAs<AttackDef>();
        }

        public bool Execute(CrusadersGameController controller)
        {
            this.controller = controller;

            // Later handlers for an already marked monster still return true, but they apply
            // nothing, so marks never stack.
            if (!handlersByMonster.ContainsKey(target))
            {
                handlersByMonster.Add(target, this);

                StartEffects();
            }
           
            return true;
        }

        private void StartEffects()
        {
            // The bonus amount is formatted with the invariant culture so the effect string always
            // uses a dot as the decimal separator.
            var damageBonusDef = EffectDef.GetEffectDefFromString("increase_monster_damage," + sourceEffectKey.GetSampleEffectAmount().ToString(System.Globalization.CultureInfo.InvariantCulture));
            damageBonus = new Effect(controller, source, damageBonusDef, target);
            damageBonus.Owner = source;
            damageBonus.CheckRequirementsAndApply();

            timer.Start((float)sourceEffectKey.EffectData.Double("seconds"), TimeUp);
            target.OnDeactivate += TargetDeactivated;
            target.OnMonsterHit += TargetHit;

            // These effect-data keys give the hit count needed to stun, the overlay graphic, the
            // stun graphic and the stun duration.
            stunHits = sourceEffectKey.EffectData.Int("hits");
            overlayGraphic = sourceEffectKey.EffectData.Int("graphic");
            stunGraphic = sourceEffectKey.EffectData.Int("stun_graphic");
            stunTime = (float)sourceEffectKey.EffectData.Double("stun_time");

            overlay = target.FindOverlay(GraphicFactory.Instance.GetGraphicDefByID(overlayGraphic), false, 1f, true, 0f, -70f);
            overlay.Count++;
            UpdateHitsDisplay();
        }

        private void UpdateHitsDisplay()
        {
            if (overlay != null)
            {
                // The frame index is capped at stunHits - 1. With stunHits 3, hit counts 0, 1 and
                // 2 show frames 0, 1 and 2, and any higher count stays on frame 2.
                overlay.Overlay.gotoAndStop(Math.Min(stunHits - 1, numHits));
            }
        }

        private void TimeUp()
        {
            Remove();
        }

        private void TargetDeactivated(Monster t)
        {
            Remove();
        }

        /// <summary>
        /// Remove is shared by the timeout and deactivation paths; clearing the dictionary entry
        /// lets the same monster be marked again later.
        /// </summary>
        private void Remove()
        {
            timer.Stop();
            if (damageBonus != null)
            {
                damageBonus.UnApply();
                damageBonus = null;
            }
            target.OnDeactivate -= TargetDeactivated;
            target.OnMonsterHit -= TargetHit;
            handlersByMonster.Remove(target);

            if (overlay != null)
                target.RemoveOverlayGraphic(overlay);


            target = null;
            overlay = null;
            effect = null;
            source = null;
            sourceAttack = null;
            sourceEffectKey = null;
            damageBonus = null;
        }

        private void TargetHit(IEffectSource source)
        {
            AttackDef attackHit = source.GetThisAs<AttackDef>();
            if (!stunned)
            {
                numHits++;
                // The stun fires once, when the count reaches stunHits. With hits 3, the third hit
                // stuns the monster and removes the overlay. After that, further hits are no
                // longer counted, because stunned stays true.
                if (numHits >= stunHits)
                {
                    stunned = true;
                    target.Stun(stunTime, stunGraphic);
                    target.RemoveOverlayGraphic(overlay);
                    overlay = null;
                }
                else
                    UpdateHitsDisplay();
            }

            // Only hits from the marking attack, and only while the timer is still running,
            // restart the full "seconds" duration.
            if (this.sourceAttack == attackHit && timer.Active)
            {
                timer.SetTime((float)sourceEffectKey.EffectData.Double("seconds"));
            }
        }

        /// <summary>
        /// This map is shared by every handler and is what lets Execute detect an existing mark on
        /// a monster.
        /// </summary>
        private static Dictionary<Monster, CattiBrieMarkForDeathHandler> handlersByMonster = new Dictionary<Monster, CattiBrieMarkForDeathHandler>();
    }
}
